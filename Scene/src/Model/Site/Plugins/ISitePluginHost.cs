/*
 * Services a site plugin gets from its host: immediate or delayed work by name and priority,
 * accessors by device id, saving pixnail images, scan requests and a check that a caption is in
 * use.
 */
using System;
using System.IO;
using Zalritia.Common;
using Scene.Model.Values;

namespace Scene.Model.Site.Plugins {
    public interface ISitePluginHost {
        IRxAsyncOperation<T> Dispatch<T>(Func<T> task, string name, TaskPriority priority);
        IRxAsyncOperation<T> Schedule<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis);
        ISiteAccessor GetAccessorByDeviceId(string deviceId);
        IRxAsyncOperation SavePixnailAs(IOutputFileRef outFile, Stream image, byte orientation, PhotoImageLevel level, TaskPriority priority);
        void RequestScan(string deviceId, bool fullScan, TaskPriority priority);
        bool IsCaptionUsed(string caption);
    }
}
