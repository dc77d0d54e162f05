/*
 * A site folder node with relative and device paths, local and server property maps, and child
 * folders. A child can be found by name, and properties can be updated asynchronously. Unlike the
 * import source's update, this one takes no priority.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common;

namespace Scene.Model.Core.Site {
    public interface ISiteModelSourceFolder {
        String RelativePath { get; }
        String DevicePath { get; }
        IDictionary<String, String> LocalProperties { get; }
        IDictionary<String, String> ServerProperties { get; }
        IList<ISiteModelSourceFolder> Children { get; }

        ISiteModelSourceFolder GetChildByName(String name);
        IRxAsyncOperation UpdateProperties(IDictionary<String, String> local, IDictionary<String, String> server);
    }
}
