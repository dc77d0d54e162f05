/*
 * Code-behind for the progress popup content; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;
using Scene.Mvvm.View;
using Scene.Util;

namespace Scene.Views.Popup {
	/// <summary>
	/// ProgressControl.xaml 的相互作用逻辑
	/// </summary>
	public partial class ProgressControl:UserControl {
		public ProgressControl() {
			InitializeComponent();
		}
	}
}
