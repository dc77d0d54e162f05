using System;
using Zalritia.Common;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Site;
using Scene.Model.Values;

namespace Scene.Model.Site {
    /// <summary>
    /// Folder access utility.
    /// Multiple instances might be created to one same folder;
    /// on such case, every instance must behave exactly the same way.
    /// </summary>
    public interface ISiteAccessorImpl : ISiteAccessor, IDisposable {
        string Caption { get; }
        /// <summary>
        /// Check its reachability(local disk = has enough space; remote = has contact with remote server; etc...),
        /// exitstence(some sort of ID file / remote folder ID matches), etc...
        /// </summary>
        SiteErrorDetail ErrorDetail { get; }
        /// <summary>
        /// Update
        /// </summary>
        IRxAsyncOperation Update(ISiteModelImportSource model);
        /// <summary>
        /// Update, Start and Create return operations instead of blocking the caller.
        /// </summary>
        IRxAsyncOperation Start();
        IRxAsyncOperation Create();
    }
}
