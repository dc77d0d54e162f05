/*
 * Code-behind for the update-confirmation screen, created by the controller that hosts it. Attach
 * makes the view model the data context. It also binds the progress display of the download,
 * release-notes and update commands to the host's view service. Detach clears the data context.
 */
using System;
using System.Windows.Controls;
using Scene.Mvvm;
using Scene.Mvvm.View;
using Scene.ViewModels.ConfirmUpdate;

namespace Scene.Views.ConfirmUpdate {

    /// <summary>
    /// ConfirmUpdateControl.xaml の相互作用ロジック
    /// </summary>
    public partial class ConfirmUpdateControl : UserControl, IFlowView {
        public interface IHost : IViewHost
        {
        }


        private IViewHost _host;

        /// <summary>
        /// Unlike the host constructor, this one does not call InitializeComponent.
        /// </summary>
        public ConfirmUpdateControl() {
        }

        public ConfirmUpdateControl(IViewHost host) {
            // A null host is accepted only in design mode.
            if (!this.IsInDesignMode() && host == null) {
                throw new ArgumentNullException("host");
            }
            this._host = host;

            InitializeComponent();
        }

        public void Attach(IViewModel viewModel) {
            var vm = (ConfirmUpdateViewModel)viewModel;
            DataContext = vm;
            vm.OpenDownload.BindProgress(_host.ViewService);
            vm.OpenReleaseNotes.BindProgress(_host.ViewService);
            vm.Update.BindProgress(_host.ViewService);
        }

        public void Detach() {
            this.DataContext = null;
        }
    }
}
