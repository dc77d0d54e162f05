/*
 * Reauthentication view that exposes the PasswordBox text to ReauthViewModel through its IView
 * interface. Once ValidatePasswordOnChanged(true) is called, each password edit is validated by
 * the view model. The resulting error is shown on the box and recorded on the view model. Attach
 * binds the reauth and forgot-password commands to the host's progress display.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Scene.Util;
using Scene.Mvvm;
using Scene.Mvvm.Commands;
using Scene.Mvvm.View;
using Scene.ViewModels.Reauth;

namespace Scene.Views.Reauth {
	public partial class ReauthControl:UserControl, IFlowView, ReauthViewModel.IView {
		public interface IHost : IViewHost
		{
		}

		private IHost _host;

		public ReauthControl() {
		}

		public ReauthControl(IHost host) {
			if(!this.IsInDesignMode() && host==null) { throw new ArgumentNullException("host"); }
			_host=host;
			this.InitializeComponent();
			this.inPassword.PasswordChanged+= onPasswordChanged;
		}
		
		public ReauthViewModel ViewModel {
			get { return (ReauthViewModel)this.DataContext; }
		}		

		/// <summary>
		/// Stays false until ValidatePasswordOnChanged(true) is called, so typing before then
		/// raises no errors.
		/// </summary>
		private bool _validatePasswordOnChanged;
		private void onPasswordChanged(object sender, RoutedEventArgs e) {
			if(!_validatePasswordOnChanged) { return; }
			var vm=this.ViewModel;
			if(vm!=null) {
				// A null result means the password is valid. In that case both the visual error
				// and the view model's "Password" entry are cleared, so a stale error does not
				// linger.
				var error=vm.ValidatePassword(this.Password);
				if(error!=null) {
					UIUtil.SetError(inPassword, error);
					vm.SetError("Password", error);
				} else {
					UIUtil.ResetError(inPassword);
					vm.SetError("Password", null);
				}
			}
		}

		public void Attach(IViewModel viewModel) {
			var viewM=(ReauthViewModel)viewModel;
			this.DataContext=viewM;
			this.BindProgress((IAsyncCommand)viewM.Reauth, _host.ViewService);
			this.BindProgress((IAsyncCommand)viewM.ForgetPassword, _host.ViewService);
		}
		public void Detach() {
			this.DataContext=null;
		}


		#region ReauthViewModel.IView Implementation

		public string Password {
			get { return this.inPassword.Password; }
			set { this.inPassword.Password=value; }
		}

		public void ValidatePasswordOnChanged(bool value) {
			_validatePasswordOnChanged=value;
		}
		#endregion //ReauthViewModel.IView Implementation
	}
}
