/*
 * Describes a new import source: site type, server type, device id, path and name, a settable
 * default-scan flag and caption, local and server property maps, a read-only flag, and the root
 * folder request.
 */
using System.Collections.Generic;
using Scene.Model.Site;

namespace Scene.Model.Values.Requests
{

    public interface IImportSourceCreateRequest
    {

        SiteType SiteType { get; }

        string ServerType { get; }

        string DeviceId { get; }

        string Path { get; }

        string Name { get; }

        bool IsDefaultScan { get; set; }

        string Caption { get; set; }

        IDictionary<string, string> LocalProperties { get; }

        IDictionary<string, string> ServerProperties { get; }

        ISourceFolderCreateRequest Root { get; }

        bool IsReadOnly { get; }

    }
}
