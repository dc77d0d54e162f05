/*
 * Settings container view that only swaps its DataContext. Attach casts the incoming view model to
 * SettingsViewModel and throws InvalidCastException for any other type; Detach sets the
 * DataContext back to null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using Scene.Mvvm;
using Scene.Mvvm.View;
using Scene.ViewModels.Settings;

namespace Scene.Views.Settings {
	/// <summary>
	/// SettingsView.xaml 的交互逻辑
	/// </summary>
	public partial class SettingsView:UserControl, IFlowView {
		private IViewHost _host;

		public SettingsView() {
		}

		public SettingsView(IViewHost host) {
			if(!this.IsInDesignMode() && host==null) { throw new ArgumentNullException("host"); }
			_host=host;
			this.InitializeComponent();
		}

		public void Attach(IViewModel viewModel) {
			var manager=(SettingsViewModel)viewModel;
			this.DataContext=manager;
		}
		public void Detach() {
			this.DataContext=null;
		}
	}
}
