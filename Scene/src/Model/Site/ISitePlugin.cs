/*
 * A site plugin creates the accessor for the site described by an import source model.
 */
using Zalritia.Common;
using Scene.Model.Core;
using SiteType = Scene.Model.Site.SiteType;
using Scene.Model.Core.Entities;
using Scene.Model.Values;
using Scene.Model.Core.Site;

namespace Scene.Model.Site {
    public interface ISitePlugin {
        ISiteAccessorImpl CreateAccessor(ISiteModelImportSource source);
    }
}
