/*
 * Overlay control that swallows keyboard and mouse input. Each preview handler marks its event
 * handled, so the tunneling event stops here and the ordinary handlers below never see the keys,
 * clicks or wheel turns.
 */
using System.Windows;
using System.Windows.Controls;
using Scene.Mvvm;

namespace Scene.Views.Popup {
	/// <summary>
	/// InputBlockLayer.xaml 的相互作用逻辑
	/// </summary>
	public partial class InputBlockLayer:UserControl {
		public InputBlockLayer() {
			this.InitializeComponent();
		}

		/// <summary>
		/// Key-up and key-down are both consumed, so neither half of a keystroke reaches the
		/// controls this layer covers.
		/// </summary>
		protected override void OnPreviewKeyUp(System.Windows.Input.KeyEventArgs e) {
			e.Handled=true;
		}
		protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e) {
			e.Handled=true;
		}

		/// <summary>
		/// The general mouse previews and the button-specific ones are all overridden, so no press
		/// or release of either button gets through in any routed form.
		/// </summary>
		protected override void OnPreviewMouseDown(System.Windows.Input.MouseButtonEventArgs e) {
			e.Handled=true;
		}
		protected override void OnPreviewMouseUp(System.Windows.Input.MouseButtonEventArgs e) {
			e.Handled=true;
		}
		protected override void OnPreviewMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e) {
			e.Handled=true;
		}
		protected override void OnPreviewMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e) {
			e.Handled=true;
		}
		protected override void OnPreviewMouseRightButtonDown(System.Windows.Input.MouseButtonEventArgs e) {
			e.Handled=true;
		}
		protected override void OnPreviewMouseRightButtonUp(System.Windows.Input.MouseButtonEventArgs e) {
			e.Handled=true;
		}
		protected override void OnPreviewMouseWheel(System.Windows.Input.MouseWheelEventArgs e) {
			e.Handled=true;
		}
	}
}
