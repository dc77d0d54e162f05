/*
 * Code-behind for the new-account popup flow view. The constructor stores a host, and Attach uses
 * that host's ViewService to bind the view model's ShowDetail command after making the view model
 * the DataContext. Detach clears the DataContext, so the two are called as a pair.
 */
using Scene.Mvvm.View;
using System;
using System.Windows.Controls;
using Scene.Mvvm;
using Scene.Util;
using Scene.ViewModels.Initial.Login.AboutNewAccount;

namespace Scene.Views.Initial.Login.AboutNewAccount
{
    /// <summary>
    /// AboutNewAccountPopup.xaml の相互作用ロジック
    /// </summary>
    public partial class AboutNewAccountPopup : UserControl, IFlowView
    {
        public interface IHost : IViewHost
        {
        }

        //============================================================
        //	Host
        //============================================================
        private IHost _host;

        //============================================================
        //	Constructor
        //============================================================
        public AboutNewAccountPopup()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Rejects a null host except in the designer. The parameterless constructor leaves _host
        /// null, so Attach works only after this constructor.
        /// </summary>
        public AboutNewAccountPopup(IHost host)
        {
            if (this.IsInDesignMode() == false && (host == null))
                throw new ArgumentNullException("host");

            _host = host;

            InitializeComponent();
        }

        //============================================================
        //	Attach/Detach
        //============================================================
        public void Attach(IViewModel viewModel)
        {
            // A view model of any other type throws InvalidCastException.
            var r = (AboutNewAccountViewModel)viewModel;
            this.DataContext = r;
            r.ShowDetail.BindProgress(_host.ViewService);
        }

        public void Detach()
        {
            this.DataContext = null;
        }
    }
}
