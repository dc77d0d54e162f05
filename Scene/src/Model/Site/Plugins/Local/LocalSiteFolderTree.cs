/*
 * Builds an in-memory tree of a local folder's subdirectories and turns it into a nested
 * folder-create request. PopulateChildren walks the disk recursively, skipping hidden,
 * dot-prefixed, unreadable and invalidly named folders, and sorts each level by name.
 * CreateRequest only sees children that were populated first, so PopulateChildren must run before
 * it. Only a root node converts low-level failures into site exceptions; in nested nodes the
 * exceptions propagate to the parent's loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Zalritia.Common.Logging;
using Scene.Model.Core.Site;
using Scene.Model.Site.Plugins.Util;
using Scene.Model.Util;
using Scene.Model.Validations;
using Scene.Model.Values.Requests;

namespace Scene.Model.Site.Plugins.Local {
	public class LocalSiteFolderTree : LocalSiteFolderBase, ISiteFolderTree {
		private static ILogger _log;
		/// <summary>
		/// Same list that Children exposes; it stays empty until PopulateChildren runs.
		/// </summary>
		private readonly List<ISiteFolderTree> _children = new List<ISiteFolderTree>();

		// Native folders
		internal LocalSiteFolderTree(LocalSiteFolderBase parent, string name)
			: base(parent, name) {
		}

		// SiteLocalFolder Instance
		public LocalSiteFolderTree(LocalSiteAccessor owner, string rootPath)
			: base(owner, rootPath, true) {
		}

		// Create temporary instance
		internal LocalSiteFolderTree(string rootPath)
			: base((LocalSiteAccessor)null, rootPath, false) {
		}

		// For root directory not used from SiteLocalFolder
		internal LocalSiteFolderTree(LocalSiteAccessor owner, string fullPath, string devicePath)
			: base(owner, fullPath, devicePath, true) {
		}

		#region ISiteFolderTree members

		public void PopulateChildren() {
			if (IsRoot) {
				try {
					populateChildrenImpl();
				} catch (SiteException) {
					throw;
				} catch (DirectoryNotFoundException ex) {
					throw new SiteUnavailableException(ex);
				} catch (Exception ex) {
					// Device-not-ready failures count as an unavailable site and are logged at
					// Info; any other failure becomes a generic SiteException logged at Warn.
					if (SiteUtil.IsDeviceNotReady(ex)) {
						LogUtil.Info(Log, ex, "Unknown error in populate directory. path={0}", FullPath);
						throw new SiteUnavailableException(ex);
					} else {
						LogUtil.Warn(Log, ex, "Unknown error in populate directory. path={0}", FullPath);
						throw new SiteException(ex);
					}
				}
			} else {
				populateChildrenImpl();
			}
		}

		private void populateChildrenImpl() {
			// Clearing first makes repeated calls rebuild the list rather than append duplicates.
			Children.Clear();
			foreach (DirectoryInfo info in new DirectoryInfo(FullPath).GetDirectories()) {
				try {
					if (info.Attributes.HasFlag(FileAttributes.Hidden)) continue;
					if (info.Name.StartsWith(".", StringComparison.Ordinal)) continue;
					// An excluded folder aborts the whole population rather than just skipping
					// this entry; only an exact match counts here, because startsWith is false.
					if (LocalSitePlugin.IsDirectoryExcluded(info.FullName, false)) {
						throw new SiteException(Resources.ModelNet40Texts.Site_Create_SystemFolder);
					}

					try {
						// Any exception from the name validation skips the folder with a warning.
						SourceFolderValidation.Model.ServerName.Validate(info.Name);
					} catch {
						Log.Warn("Directory name is too long. {0}", info.Name);
						continue;
					}
					var tree = new LocalSiteFolderTree(this, info.Name);
					// Recursion builds the full subtree; access errors raised by a child's own
					// directory listing are caught by this loop, so only that child is skipped.
					tree.PopulateChildren();
					Children.Add(tree);
				} catch (System.Security.SecurityException sqex) {
					Log.Debug("{0} skipped. cause={1}.", info.FullName, sqex.Message);
					continue;
				} catch (UnauthorizedAccessException uex) {
					Log.Debug("{0} skipped. cause={1}.", info.FullName, uex.Message);
					continue;
				}
			}
			// Sorted once after all additions; the comparison is culture-invariant, not ordinal.
			_children.Sort((l, r) => string.Compare(l.Name, r.Name, StringComparison.InvariantCulture));
		}

		public ISourceFolderCreateRequest CreateRequest(bool recursive) {
			var ret = new SourceFolderCreateRequest();
			ret.Scan = global::Scene.Model.Values.Requests.SourceFolderScanType.Enabled;
			ret.ServerType = "Standard";
			ret.RelativePath = RelativePath;
			ret.DevicePath = DevicePath;
			ret.Name = Name;
			if (recursive) {
				foreach (var child in Children) {
					// Recursion mirrors the populated tree, so each child request gets its own
					// nested children.
					ret.Children.Add(child.CreateRequest(recursive));
				}
			}
			return ret;
		}

		public IList<ISiteFolderTree> Children { get { return _children; } }

		public ISiteFolder Create(Scene.Model.Core.Site.ISiteModelSourceFolder model) {
			// Uses the accessor passed at construction, which is null for temporary instances.
			return new LocalSiteFolder(_owner, this, model);
		}
		#endregion

		public override string ToString() {
			return DevicePath + " [" + FullPath + "]";
		}

		#region local members

		internal static ILogger Log {
			get {
				if (_log == null) {
					// If two threads race, both may call the factory, but CompareExchange stores
					// only the first logger.
					Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(LocalSiteFolderTree)), null);
				}
				return _log;
			}
		}
		#endregion
	}
}
