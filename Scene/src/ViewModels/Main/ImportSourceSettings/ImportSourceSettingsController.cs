/*
 * Controller for the settings popup of one import source. It builds the popup and
 * ImportSourceSettingsViewModel for that source and acts as host of both. It gives them the local
 * client from the shared Model and forwards finishing to its host.
 */
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.UI;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Mvvm.ViewModel;
using Scene.Runtime;
using Scene.Views.Main.ImportSourceSettings;
using System.Diagnostics.Contracts;
using System.Windows;
using System.Windows.Interop;

namespace Scene.ViewModels.Main.ImportSourceSettings
{
    public class ImportSourceSettingsController : ViewController<ImportSourceSettingsViewModel, ImportSourceSettingsController.IHost>,
        ImportSourceSettingsPopup.IHost,
        ImportSourceSettingsViewModel.IHost
    {
        public ImportSourceSettingsController(IHost host, IUIImportSource source)
            : base(host)
        {
            var view = new ImportSourceSettingsPopup(this);
            var vm = new ImportSourceSettingsViewModel(this, source);
            Initialize(view, vm);
        }

        public interface IHost : IViewControllerHost
        {
            void OnFinished();
        }

        public IUILocalClient ThisClient
        {
            get { return Model.ThisClient; }
        }

        public void OnFinished()
        {
            Host.OnFinished();
        }
    }
}
