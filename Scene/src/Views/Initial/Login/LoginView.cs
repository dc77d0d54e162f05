/*
 * Code-behind for the login flow view, which also serves as the LoginViewModel.IView. The password
 * box is not data-bound, so the view model reads and writes it through the Password property. Once
 * the view model turns on ValidatePasswordOnChanged, each edit runs ValidatePassword and reports
 * the result both on the box and in the view model. Attach binds the Login and ForgetPassword
 * commands to the host's ViewService.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Scene.Mvvm;
using Scene.Mvvm.View;
using Scene.Util;
using Scene.ViewModels.Initial.Login;

namespace Scene.Views.Initial.Login
{
    public partial class LoginView : UserControl, IFlowView, LoginViewModel.IView
    {
        //============================================================
        //	Host
        //============================================================
        private IViewHost _host;

        //============================================================
        //	Constructor
        //============================================================
        public LoginView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Stays false until ValidatePasswordOnChanged(true) is called, so password edits are not
        /// validated before then.
        /// </summary>
        private bool _validatePasswordOnChanged;
        public LoginView(IViewHost host)
        {
            if (this.IsInDesignMode() == false && (host == null))
                throw new ArgumentNullException("host");

            _host = host;

            InitializeComponent();

            // Only this constructor subscribes to PasswordChanged. A view built with the
            // parameterless constructor never validates while the user types.
            inPassword.PasswordChanged += this.onPasswordChanged;
        }

        void onPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_validatePasswordOnChanged == false)
                return;
            var vm = this.ViewModel;
            if (vm != null)
            {
                // A null result means the password is valid. Otherwise the same message is shown
                // on the box and stored under the "Password" key in the view model, and a later
                // valid entry clears both.
                var error = vm.ValidatePassword(this.Password);
                if (error != null)
                {
                    inPassword.SetError(error, true);
                    vm.SetError("Password", error);
                }
                else
                {
                    inPassword.ResetError(true);
                    vm.SetError("Password", null);
                }
            }
        }

        public LoginViewModel ViewModel
        {
            get
            {
                // This is null after Detach, which is why onPasswordChanged checks for it.
                return (LoginViewModel)this.DataContext;
            }
        }

        //============================================================
        //	Attach/Detach
        //============================================================
        public void Attach(IViewModel viewModel)
        {
            var r = (LoginViewModel)viewModel;
            this.DataContext = r;
            r.Login.BindProgress(_host.ViewService);
            r.ForgetPassword.BindProgress(_host.ViewService);
        }

        public void Detach()
        {
            this.DataContext = null;
        }


        //============================================================
        //	LoginViewModel.IView
        //============================================================
        public string Password
        {
            get
            {
                return inPassword.Password;
            }
            set
            {
                inPassword.Password = value;
            }
        }

        public void ValidatePasswordOnChanged(bool value)
        {
            _validatePasswordOnChanged = value;
        }
    }
}
