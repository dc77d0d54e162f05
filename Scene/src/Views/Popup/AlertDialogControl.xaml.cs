/*
 * Hosts an alert dialog view bound to an AlertDialogViewModel through its DataContext. In the
 * designer it builds a sample view model from resource texts so the layout previews with content.
 * Outside the designer the caller supplies the view model through Attach.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Scene.Mvvm;
using Scene.Mvvm.View;
using Scene.Util;

using ViewModel=Scene.ViewModels.Popup.AlertDialogViewModel;

namespace Scene.Views.Popup {
	public partial class AlertDialogControl:UserControl {
		private AlertDialogResult _initialFocus;
		/// <summary>
		/// Defaults the initial focus to the Canceled result.
		/// </summary>
		public AlertDialogControl() : this(AlertDialogResult.Canceled) { }
		public AlertDialogControl(AlertDialogResult initialFocus) {
			if(this.IsInDesignMode()) {
				var viewModel=new ViewModel(null
					, Scene.Resources.UITexts.DeleteSource_MessageFormat
					, Scene.Resources.UITexts.Caption_Error
					, Scene.Resources.UITexts.Common_Ok
					, Scene.Resources.UITexts.Common_Cancel
					, null, AlertDialogIcon.Info
				);
				this.Attach(viewModel);
			}

			this.InitializeComponent();
			_initialFocus=initialFocus;
			this.Loaded+=AlertDialogControl_Loaded;
		}

		private void AlertDialogControl_Loaded(object sender, RoutedEventArgs e) {
		}

		public void Attach(ViewModel vm) {
			this.DataContext=vm;
		}
	}
}
