/*
 * A folder tree node that raises change notifications. Its check state uses a nullable bool for a
 * mixed state, and it reports expansion and whether its children have been populated.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Scene.ViewModels.Common.Folder
{
     public interface IUIFolderModel : INotifyPropertyChanged
     {
          string Name { get; }
          bool IsChecked { get; set; }
          bool? IsCheckedOrMixed { get; }
          bool IsExpanded { get; }
          bool IsChildrenPopulated { get; }
          IList<IUIFolderModel> Children { get; }
     }
}
