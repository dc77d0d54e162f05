/*
 * Code-behind for the request-install flow view. The host-taking constructor stores the host, and
 * Attach makes the view model the DataContext and binds its Next command to the host's
 * ViewService. Detach clears the DataContext.
 */
using Scene.Mvvm.View;
using System;
using System.Windows.Controls;
using Scene.Mvvm;
using Scene.ViewModels.Initial.RequestInstall;

namespace Scene.Views.Initial.RequestInstall
{
    /// <summary>
    /// RequestInstallView.xaml の相互作用ロジック
    /// </summary>
    public partial class RequestInstallView : UserControl, IFlowView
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
        public RequestInstallView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// A null host throws outside the designer. The parameterless constructor leaves _host
        /// null, and Attach would dereference it.
        /// </summary>
        public RequestInstallView(IHost host)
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
            // Throws InvalidCastException for any view model other than RequestInstallViewModel.
            var r = (RequestInstallViewModel)viewModel;
            this.DataContext = r;
            r.Next.BindProgress(_host.ViewService);
        }

        public void Detach()
        {
            this.DataContext = null;
        }
    }
}
