/*
 * Task dialog view that takes a TaskDialogViewModelBase as its DataContext. It ties each of its
 * three button commands to the host's view service for progress display. Detach clears the
 * binding.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Scene.Mvvm;
using Scene.Mvvm.Commands;
using Scene.Mvvm.View;
using Scene.ViewModels.Popup;

namespace Scene.Views.Popup {
	/// <summary>
	/// TaskDialogPopup.xaml 的相互作用逻辑
	/// </summary>
	public partial class TaskDialogPopup:UserControl, IFlowView {
		public interface IHost : IViewHost
		{
		}

		private IHost _host;

		public TaskDialogPopup() {
			InitializeComponent();
		}
		public TaskDialogPopup(IHost host) {
			// The host is required outside the designer because Attach reads its ViewService.
			if(!this.IsInDesignMode() && host==null) { throw new ArgumentNullException("host"); }
			_host=host;
			InitializeComponent();
		}


		public void Attach(IViewModel viewModel) {
			// Throws InvalidCastException if the view model, or any button command, is of another
			// type.
			var vm=(TaskDialogViewModelBase)viewModel;
			this.DataContext=vm;
			this.BindProgress((IAsyncCommand)vm.Button1Execute, _host.ViewService);
			this.BindProgress((IAsyncCommand)vm.Button2Execute, _host.ViewService);
			this.BindProgress((IAsyncCommand)vm.Button3Execute, _host.ViewService);
		}
		public void Detach() {
			this.DataContext=null;
		}
	}
}
