/*
 * Code-behind for the import-source-settings popup. Attach makes the view model the DataContext
 * and binds its Ok command to the host's ViewService, and Detach clears the DataContext.
 */
using Scene.Mvvm.View;
using System;
using System.Windows.Controls;
using Scene.Mvvm;
using Scene.ViewModels.Main.ImportSourceSettings;

namespace Scene.Views.Main.ImportSourceSettings
{
    /// <summary>
    /// ImportSourceSettingsPopup.xaml の相互作用ロジック
    /// </summary>
    public partial class ImportSourceSettingsPopup : UserControl, IFlowView
    {
        /// <summary>
        /// Declares nothing beyond IViewHost.
        /// </summary>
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
        public ImportSourceSettingsPopup()
        { }

        /// <summary>
        /// Only this constructor sets _host and calls InitializeComponent; the parameterless one
        /// does neither. Attach therefore needs an instance built here, and outside the designer
        /// the host must not be null.
        /// </summary>
        public ImportSourceSettingsPopup(IHost host)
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
            // Throws InvalidCastException unless given an ImportSourceSettingsViewModel.
            var r = (ImportSourceSettingsViewModel)viewModel;
            this.DataContext = r;
            r.Ok.BindProgress(_host.ViewService);
        }

        public void Detach()
        {
            this.DataContext = null;
        }
    }
}
