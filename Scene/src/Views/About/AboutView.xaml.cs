/*
 * Code-behind for the About view. It needs a host for its view service. On Attach it sets the view
 * model as the data context and binds the ShowLegal command's progress display to that service.
 */
using Scene.Mvvm.View;
using System;
using System.Windows.Controls;
using Scene.Mvvm;
using Scene.ViewModels.About;

namespace Scene.Views.About {

    /// <summary>
    /// AboutView.xaml の相互作用ロジック
    /// </summary>
    public partial class AboutView : UserControl, IFlowView {
        public interface IHost : IViewHost
        {
        }


        private IHost _host;

        /// <summary>
        /// Leaves the host unset, so Attach, which reads _host, needs an instance built with the
        /// host constructor.
        /// </summary>
        public AboutView() {
            InitializeComponent();
        }

        public AboutView(IHost host) {
            // A null host is allowed only in design mode.
            if (!this.IsInDesignMode() && host == null) {
                throw new ArgumentNullException("host");
            }
            this._host = host;

            InitializeComponent();
        }

        public void Attach(IViewModel viewModel) {
            // The cast throws if the view model is anything other than an AboutViewModel.
            var vm = (AboutViewModel)viewModel;
            DataContext = vm;
            vm.ShowLegal.BindProgress(_host.ViewService);
        }

        public void Detach() {
            DataContext = null;
        }
    }
}
