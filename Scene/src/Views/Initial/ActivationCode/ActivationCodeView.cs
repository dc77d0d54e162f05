/*
 * Code-behind for the activation-code flow view. The constructor stores a host whose ViewService
 * is used by Attach, which makes the view model the DataContext and binds its ShowActivationCode
 * and RegisterActivationCode commands to that service. Detach clears the DataContext, so the two
 * are called as a pair.
 */
using Scene.Mvvm.View;
using System;
using System.Windows;
using System.Windows.Controls;
using Scene.Mvvm;
using Scene.ViewModels.Initial.ActivationCode;

namespace Scene.Views.Initial.ActivationCode
{
    /// <summary>
    /// ActivationCodeView.xaml の相互作用ロジック
    /// </summary>
    public partial class ActivationCodeView : UserControl, IFlowView
    {
        /// <summary>
        /// Declares nothing beyond IViewHost.
        /// </summary>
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
        public ActivationCodeView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Outside the designer a null host throws, because Attach reads _host.ViewService. The
        /// parameterless constructor leaves _host null, so Attach needs an instance built here.
        /// </summary>
        public ActivationCodeView(IHost host)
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
            // Any view model other than ActivationCodeViewModel throws InvalidCastException here.
            var r = (ActivationCodeViewModel)viewModel;
            this.DataContext = r;
            r.ShowActivationCode.BindProgress(_host.ViewService);
            r.RegisterActivationCode.BindProgress(_host.ViewService);
        }

        public void Detach()
        {
            this.DataContext = null;
        }
    }
}
