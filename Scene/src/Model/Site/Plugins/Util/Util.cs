/*
 * Mutable request objects describing an import source and its tree of folders to create. An
 * ImportSourceCreateRequest holds site, server and device settings and points through Root to a
 * folder request, which nests further folder requests in Children. Constructors pre-create every
 * dictionary and child list, so callers add entries directly.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Scene.Model.Values;
using Scene.Model.Values.Requests;

namespace Scene.Model.Site.Plugins.Util
{
    public class ImportSourceCreateRequest : IImportSourceCreateRequest
    {
        public ImportSourceCreateRequest()
        {
            // A new request asks for the default scan until a caller clears this.
            IsDefaultScan = true;

            LocalProperties = new Dictionary<string, string>();
            ServerProperties = new Dictionary<string, string>();
        }

        public SiteType SiteType { get; set; }

        public string ServerType { get; set; }

        public string DeviceId { get; set; }

        public bool IsDefaultScan { get; set; }

        public string Path { get; set; }

        public string Caption { get; set; }
        
        public string Name { get; set; }
        /// <summary>
        /// The private setter fixes the dictionary instance, so callers fill it rather than replace
        /// it.
        /// </summary>
        public IDictionary<string, string> LocalProperties { get; private set; }
        public IDictionary<string, string> ServerProperties { get; private set; }

        /// <summary>
        /// The constructor leaves this null, so a caller must assign the root folder.
        /// </summary>
        public ISourceFolderCreateRequest Root { get; set; }
        public bool IsReadOnly { get; set; }
    }


    public class SourceFolderCreateRequest : ISourceFolderCreateRequest
    {
        public SourceFolderCreateRequest() {
            LocalProperties = new Dictionary<string, string>();
            ServerProperties = new Dictionary<string, string>();
            Children = new List<ISourceFolderCreateRequest>();
        }

        public SourceFolderScanType Scan { get; set; }

        public string ServerType { get; set; }

        public string RelativePath { get; set; }

        public string DevicePath { get; set; }

        public string Name { get; set; }

        public string Caption { get; set; }

        public IDictionary<string, string> LocalProperties { get; private set; }

        public IDictionary<string, string> ServerProperties { get; private set; }

        /// <summary>
        /// Sub-folder requests, which build the folder tree recursively.
        /// </summary>
        public IList<ISourceFolderCreateRequest> Children { get; private set; }
    }
}
