/*
 * Popup view for developer support. Its Init binds the progress display of the logging toggle and
 * log-sending commands to the given view service, along with a success message after sending.
 */
using System.Windows.Controls;
using Scene.ViewModels.Dev;
using Scene.Views.Popup;

namespace Scene.Views.Dev {

    /// <summary>
    /// DevSupportView.xaml の相互作用ロジック
    /// </summary>
    public partial class DevSupportView : UserControl, IPopupWindowView {

        public DevSupportView() {
            InitializeComponent();
        }

        public void Init(Mvvm.View.IViewService viewService) {
            var vm = DataContext as DevSupportViewModel;
            // Nothing is bound unless a DevSupportViewModel is already the data context, so Init
            // must run after the data context is set.
            if (vm == null) {
                return;
            }
            vm.UpdateLogginEnabled.BindProgress(viewService);
            vm.SendLog.BindProgress(viewService);
            vm.SendLog.BindSucceeded(viewService, Scene.Resources.UITexts.DevSupport_Logging_Send_Succeeded);
        }
    }
}
