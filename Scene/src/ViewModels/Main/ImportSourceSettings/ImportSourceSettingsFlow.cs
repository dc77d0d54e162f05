/*
 * Single-scene flow whose scene is an ImportSourceSettingsController, created in the constructor
 * for the given source. It exposes the local client from the shared Model and passes finishing on
 * to its host.
 */
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.UI;
using Scene.Mvvm.Flow;
using Scene.Runtime;
using System.Diagnostics.Contracts;
using System.Windows;

namespace Scene.ViewModels.Main.ImportSourceSettings
{
    public class ImportSourceSettingsFlow : SingleSceneFlowBase<ImportSourceSettingsFlow.IHost, ImportSourceSettingsController>,
        ImportSourceSettingsController.IHost
    {
        public ImportSourceSettingsFlow(IHost host, IUIImportSource source)
            : base(host)
        {
            Current = new ImportSourceSettingsController(this, source);
        }

        public interface IHost : IFlowHost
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
