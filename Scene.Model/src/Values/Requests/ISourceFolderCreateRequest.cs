/*
 * Request tree for creating source folders. Each node holds a settable scan mode, a server type,
 * paths, a name, a caption, local and server property maps, and child requests.
 */
using System.Collections.Generic;

namespace Scene.Model.Values.Requests
{

    public enum SourceFolderScanType
    {

        Unspecified = 0,
        Scan,
        Excluded,
        /// <summary>
        /// ByDefault and Enabled are aliases of Unspecified (0) and Scan (1).
        /// </summary>
        ByDefault = Unspecified,
        Enabled = Scan

    }

    public interface ISourceFolderCreateRequest
    {

        SourceFolderScanType Scan { get; set; }

        string ServerType { get; }

        string RelativePath { get; }

        string DevicePath { get; }

        string Name { get; }

        string Caption { get; }

        IDictionary<string, string> LocalProperties { get; }

        IDictionary<string, string> ServerProperties { get; }

        IList<ISourceFolderCreateRequest> Children { get; }

    }
}
