/*
 * Code-behind for the set-folder-path control. Attach makes the SetFolderPathViewModel the
 * DataContext and binds its SetPath command to the host's ViewService, and Detach clears the
 * DataContext.
 */
using Scene.Mvvm.View;
using System;
using System.Windows.Controls;
using Scene.Mvvm;
using Scene.ViewModels.Main.SetFolderPath;

namespace Scene.Views.Main.SetFolderPath
{
    public partial class SetFolderPathControl : UserControl, IFlowView
    {
        /// <summary>
        /// Declares nothing beyond IViewHost.
        /// </summary>
        public interface IHost : IViewHost
        {
        }

        //============================================================
        //	Field
        //============================================================
        private IHost _host;

        //============================================================
        //	Constructor
        //============================================================
        public SetFolderPathControl()
        { }

        /// <summary>
        /// Rejects a null host outside the designer. The parameterless constructor sets no host and
        /// skips InitializeComponent, so Attach needs an instance built here.
        /// </summary>
        public SetFolderPathControl(IHost host)
        {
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
            var r = (SetFolderPathViewModel) viewModel;
            this.DataContext = r;
            r.SetPath.BindProgress(_host.ViewService);
        }

        public void Detach()
        {
            this.DataContext = null;
        }
    }
}
