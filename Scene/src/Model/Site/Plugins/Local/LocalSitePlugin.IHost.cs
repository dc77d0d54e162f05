namespace Scene.Model.Site.Plugins.Local {
	public partial class LocalSitePlugin {
		/// <summary>
		/// What the local plugin needs from its owner: dispatching onto the site queue, looking up
		/// accessors by device id and checking captions, all from ISitePluginHost.
		/// </summary>
		public interface IHost : ISitePluginHost {
		}
	}
}
