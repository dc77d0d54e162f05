/*
 * A node of a site's folder tree with its child nodes. It can become a live ISiteFolder for a
 * source-folder model, or a folder create request, built recursively or not.
 */
using System.Collections.Generic;
using Zalritia.Common.Util;
using Scene.Model.Core.Site;
using Scene.Model.Values.Requests;

namespace Scene.Model.Site
{

    public interface ISiteFolderTree
    {

        string RelativePath { get; }

        string DevicePath { get; }

        string Name { get; }

        IList<ISiteFolderTree> Children { get; }

        ISiteFolder Create(ISiteModelSourceFolder model);

        ISourceFolderCreateRequest CreateRequest(bool recursive);

    }
}
