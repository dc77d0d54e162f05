/*
 * Code-behind for the add-folder popup, which can only be constructed with a host. Attach makes
 * the AddFolderViewModel the DataContext and binds its Ok command to the host's ViewService, and
 * Detach clears the DataContext.
 */
using Scene.Mvvm.View;
using System;
using System.Windows.Controls;
using Scene.Mvvm;
using Scene.Util;
using Scene.ViewModels.Main.AddFolder;

namespace Scene.Views.Main.AddFolder
{
    public partial class AddFolderPopup : UserControl, IFlowView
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
        public AddFolderPopup(IHost host)
        {
            // There is no parameterless constructor here, so outside the designer _host is always
            // set when Attach runs.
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
            // Any other view model type throws InvalidCastException.
            var r = (AddFolderViewModel)viewModel;
            this.DataContext = r;
            r.Ok.BindProgress(_host.ViewService);
        }

        public void Detach()
        {
            this.DataContext = null;
        }
    }
}
