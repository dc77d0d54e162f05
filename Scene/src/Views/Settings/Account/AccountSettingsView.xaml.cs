/*
 * Account settings view. Attach binds progress for the CommitDisconnect command to the host's view
 * service and then sets the view model as DataContext; Detach clears it. The host must not be null
 * outside the designer, since Attach uses it.
 */
#pragma warning disable 1591

namespace Scene.Views.Settings.Account {
	using System;
	using System.Windows.Controls;
	using Mvvm;
	using Mvvm.Commands;
	using Mvvm.View;
	using ViewModels;
	using ViewModels.Settings.Account;

	public partial class AccountSettingsView:UserControl, IFlowView {
		private IViewHost _host;

		public AccountSettingsView() {
		}

		public AccountSettingsView(IViewHost host) {
			if(!this.IsInDesignMode() && host==null) { throw new ArgumentNullException("host"); }
			_host=host;
			this.InitializeComponent();
		}

		public void Attach(IViewModel viewModel) {
			var manager=(AccountSettingsViewModel)viewModel;
			this.BindProgress((IAsyncCommand)manager.CommitDisconnect, _host.ViewService);

			this.DataContext=manager;
		}


		public void Detach() {
			this.DataContext=null;
		}

	}
}
