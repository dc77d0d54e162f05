/*
 * A user control implementing IPopupWindowView; its Init ignores the view service it receives and
 * does nothing.
 */
using System.Windows.Controls;
using Scene.Mvvm.View;
using Scene.ViewModels.Dev;
using Scene.Views.Popup;

namespace Scene.Views.Dev
{
    public partial class DebugUIView : UserControl, IPopupWindowView
    {
        public DebugUIView()
        {
            InitializeComponent();
        }

        public void Init(IViewService viewService)
        {
        }
    }
}
