/*
 * Code-behind for the main flow view, which also accepts a folder dropped from the file system.
 * During a drag, PreviewDragOver shows the copy cursor only when IsDroppbleObject finds a
 * directory among the dragged paths. On drop, a single existing directory goes to the view model's
 * SelectFolder, and anything else triggers AlertDragAndDrop. Attach binds six view model commands
 * to the host's ViewService.
 */
using Scene.Mvvm.View;
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Zalritia.Common.Logging;
using Scene.Mvvm;
using Scene.ViewModels.Main;

namespace Scene.Views.Main
{
    public partial class MainView : UserControl, IFlowView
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
        public MainView()
        { }

        /// <summary>
        /// Outside the designer a null host throws. The parameterless constructor neither sets
        /// _host nor calls InitializeComponent.
        /// </summary>
        public MainView(IHost host)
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
            var r = (MainViewModel) viewModel;
            this.DataContext = r;
            r.AddFolder.BindProgress(_host.ViewService);
            r.SelectFolder.BindProgress(_host.ViewService);
            r.CommitDeleteSource.BindProgress(_host.ViewService);
            // Resume is bound with BindError, while the other five commands use BindProgress.
            r.Resume.BindError(_host.ViewService);
            r.SetFolderPath.BindProgress(_host.ViewService);
            r.AddImportSourceToModel.BindProgress(_host.ViewService);
        }

        public void Detach()
        {
            this.DataContext = null;
        }

        //============================================================
        //	EventHandler
        //============================================================
        private bool IsDroppbleObject(DragEventArgs e)
        {
            try
            {
                // Data that is not a file list gives null here. Exceptions from reading the data
                // or probing the paths are logged at debug level and count as not droppable.
                var files = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
                if (files != null)
                {
                    foreach (var file in files)
                    {
                        // One existing directory anywhere in the list is enough, even alongside
                        // plain files; files alone are rejected.
                        if (new System.IO.DirectoryInfo(file).Exists)
                            return true;
                    }
                }
            }
            catch (System.Exception exp)
            {
                Log.Debug("Invalid drop source.{0}", exp.Message);
            }
            return false;
        }

        private System.IO.DirectoryInfo GetSelectableObject(DragEventArgs e)
        {
            try
            {
                var files = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
                // This is stricter than IsDroppbleObject: there must be exactly one path, and it
                // must be an existing directory. So dragging two folders shows the copy cursor,
                // but the drop raises the alert.
                if (files != null && files.Length == 1)
                {
                    var info = new System.IO.DirectoryInfo(files[0]);
                    if (info.Exists)
                        return info;
                }
            }
            catch (System.Exception exp)
            {
                Log.Debug("Invalid directory.{0}", exp.Message);
            }
            return null;
        }

        private void MainView_Drop(object sender, DragEventArgs e)
        {
            var vm = (MainViewModel) this.DataContext;
            var info= this.GetSelectableObject(e);
            if(info == null)
            {
                vm.AlertDragAndDrop.Execute(null);
                return;
            }
            // The folder reaches the command through SelectedFolder, not through the Execute
            // parameter, which is null.
            vm.SelectedFolder = info.FullName;
            vm.SelectFolder.Execute(null);
        }

        private void MainView_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Effects = IsDroppbleObject(e) ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
            // Marking the event handled stops it from reaching inner elements, so they cannot
            // replace the effect chosen here.
            e.Handled = true;
        }
        //============================================================
        //	Logger
        //============================================================
        protected ILogger Log
        {
            get
            {
                // The logger is created lazily. If two threads race, each may build a logger, but
                // CompareExchange stores only the first, so every caller gets the same instance.
                if (_log == null)
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(this.GetType()), null);
                return _log;
            }
        }
        private ILogger _log;
    }
}
