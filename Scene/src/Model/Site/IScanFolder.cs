/*
 * A browsable folder tree: each folder lists its subfolders, and a collection gives the roots and
 * looks folders up by path.
 */
using System.Collections.Generic;

namespace Scene.Model.Site {
	public interface IScanFolder : IProvidesFolderIcon {
		string Name { get; }
		string Path { get; }
		string Caption { get; }
		IList<IScanFolder> GetSubFolders();
	}

    public interface IScanFolderCollection {
        IList<IScanFolder> Root { get; }
        bool TryGetFolderTreeByPath(string path, out IList<IScanFolder> folders);
    }
}
