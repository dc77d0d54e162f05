/*
 * Code-behind for the upgrade-in-progress view; it only sets and clears the data context with
 * whatever view model it is given.
 */
using System.Windows.Controls;
using Scene.Mvvm;

namespace Scene.Views.Boot {

    /// <summary>
    /// UpgradingView.xaml の相互作用ロジック
    /// </summary>
    public partial class UpgradingView : UserControl, IFlowView {

        public UpgradingView() {
            InitializeComponent();
        }

        public void Attach(IViewModel viewModel) {
            DataContext = viewModel;
        }

        public void Detach() {
            DataContext = null;
        }
    }
}
