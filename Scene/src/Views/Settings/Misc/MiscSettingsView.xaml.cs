/*
 * Misc settings view. Attach sets the view model as DataContext and binds progress display to the
 * Update command. It also routes errors from the update check, startup registration and language
 * commands to the host's view service.
 */
#pragma warning disable 1591

namespace Scene.Views.Settings.Misc {
	using System;
	using System.Windows.Controls;
	using Mvvm;
	using Mvvm.Commands;
	using Mvvm.View;
	using ViewModels;
	using ViewModels.Settings.Misc;

	public partial class MiscSettingsView:UserControl, IFlowView {
		private IViewHost _host;

		public MiscSettingsView() {
		}

		public MiscSettingsView(IViewHost host) {
			// The host is required outside the designer because Attach reads its ViewService.
			if(!this.IsInDesignMode() && host==null) { throw new ArgumentNullException("host"); }
			_host=host;
			this.InitializeComponent();
		}

		public void Attach(IViewModel viewModel) {
			var viewA=(MiscSettingsViewModel)viewModel;
			this.DataContext=viewA;
			this.BindProgress((IAsyncCommand)viewA.Update, _host.ViewService);
			this.BindError(viewA.CheckUpdate, _host.ViewService);
			this.BindError(viewA.RegisterSceneAsStartup, _host.ViewService);
			this.BindError(viewA.SetLanguage, _host.ViewService);
		}
		public void Detach() {
			this.DataContext=null;
		}

	}
}
