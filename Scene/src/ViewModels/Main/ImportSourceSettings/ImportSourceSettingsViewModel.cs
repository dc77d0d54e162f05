/*
 * Edits one import source's name, default scan flag and folder selection, then commits the changes
 * as a chain of asynchronous steps. The constructor copies the current caption and default scan
 * flag and starts loading the folder tree; until that succeeds, Folders is empty and IsLoading is
 * true. Ok runs ExecuteOk, which builds one operation in _commitOp and walks processName,
 * processDefaultScan and processFolders. Each step starts only after the previous one succeeds.
 * processFolders works through the scan requests collected from the checked tree, updates a
 * progress message, and finally makes _commitOp succeed, which closes the popup.
 */
using Microsoft.Win32;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.UI;
using Scene.Model.Validations;
using Scene.Model.Values;
using Scene.Mvvm.Commands;
using Scene.Mvvm.ViewModel;
using Scene.Resources;
using Scene.Util;
using Scene.ViewModels.Common.Folder;
using Scene.ViewModels.Main.AddFolder;
using Scene.Views.Main.ImportSourceSettings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Scene.ViewModels.Main.ImportSourceSettings
{
    public class ImportSourceSettingsViewModel : ViewModelBase
    {
        #region Public interfaces

        public interface IHost
        {
            IUILocalClient ThisClient { get; }

            void OnFinished();
        }

        #endregion

        #region Self

        private readonly IHost _host;

        #endregion

        #region Model

        private IUIImportSource _importSource;

        /// <summary>
        /// Loaded on the first read of Icon through LoadIcon, and released in Dispose.
        /// </summary>
        private readonly SyncLazy<object> _icon;
        /// <summary>
        /// The edited name. It starts as the source's caption and is compared with it on commit.
        /// </summary>
        private string _name;
        private IList<IUIFolderModel> _folders;
        private IUISourceFolder _rootFolder;
        /// <summary>
        /// The commit operation in progress. Every step of the chain attaches to it, and a new Ok
        /// cancels the previous one.
        /// </summary>
        private DelegatingAsyncOperation<object> _commitOp;
        private IList<IUIFolderModel> _initialSelections;

        /// <summary>
        /// Folder changes still to run; processFolders pops them from the end.
        /// </summary>
        private List<ScanRequest> _scanRequests = new List<ScanRequest>();
        private SupportStatusMessage _statusMessage;
        /// <summary>
        /// The count at collection time, used with the remaining count to build the progress text.
        /// </summary>
        private int _totalScanRequests;

        #endregion

        #region View

        private bool _loading;
        private bool _isDefaultScan;

        #endregion

        public ImportSourceSettingsViewModel(IHost host, IUIImportSource source)
        {
            _host = host;
            _importSource = source;

            _icon = new SyncLazy<object>(LoadIcon);
            _name = _importSource.Caption;
            IsDefaultScan = _importSource.IsDefaultScan;

            _loading = true;
            _folders = EmptyArrays<IUIFolderModel>.Instance;

            // The tree is requested only here. If the call fails, the popup keeps an empty folder
            // list and stays in the loading state.
            var op = _importSource.GetFolderTree(false);
            op.Completed += () =>
            {
                if (op.Status == AsyncOperationStatus.Succeeded)
                {
                    _folders = new List<IUIFolderModel>();
                    _rootFolder = op.Result;
                    var model = new UISourceFolderModel(_rootFolder);
                    // The root node shows the source's Name, not the Caption that the edited name
                    // starts from.
                    model.Name = _importSource.Name;
                    _folders.Add(model);

                    IsLoading = false;

                    NotifyPropertyChanged(() => Folders);

                    // When the root has children, the root and its first child are offered as
                    // initial selections. When it has none, InitialSelections stays null.
                    if (model.Children.Count > 0)
                    {
                        _initialSelections = new List<IUIFolderModel>();
                        _initialSelections.Add(model);
                        _initialSelections.Add(model.Children[0]);
                        NotifyPropertyChanged(() => InitialSelections);
                    }

                }
            };
        }

        protected override void Dispose(bool disposing)
        {
            RxTypeUtil.SafeDispose(_rootFolder);
            // Reset hands back the loaded icon, if any, and it is disposed only when it implements
            // IDisposable.
            RxTypeUtil.SafeDispose(_icon.Reset() as IDisposable);
            base.Dispose(disposing);
        }

        public IList<IUIFolderModel> Folders
        {
            get { return _folders; }
        }

        public IList<IUIFolderModel> InitialSelections
        {
            get { return _initialSelections; }
        }

        public bool IsLoading
        {
            get { return _loading; }
            set { Set(() => IsLoading, ref _loading, value); }
        }

        #region Locatioin

        [PropertyMapping("ServerType")]
        public object Icon
        {
            get { return _icon.Value; }
        }

        protected virtual object LoadIcon()
        {
            return UIIcons.IS_DefaultL;
        }

        #endregion

        #region Name

        public string DefaultName
        {
            get { return _importSource.Caption; }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                // The caption rule is applied through Set, and NameLength is notified only when
                // Set returns true.
                if (Set(() => Name, ref _name, value, ImportSourceValidation.CaptionNullable))
                    NotifyPropertyChanged("NameLength");
            }
        }

        public int NameLength
        {
            get { return _name == null ? 0 : _name.Length; }
        }

        public int NameLengthLimit
        {
            get { return 32; }
        }

        #endregion

        #region RootFolderPath

        public string RootFolderPath
        {
            get { return _importSource.Path; }
        }

        #endregion

        #region Default scan

        public bool IsDefaultScan
        {
            get { return _isDefaultScan; }
            set { Set(() => IsDefaultScan, ref _isDefaultScan, value); }
        }

        #endregion

        #region Ok

        private RelayAsyncCommand _ok;
        public RelayAsyncCommand Ok
        {
            get
            {
                return _ok = _ok ?? new RelayAsyncCommand(
                    () => ExecuteOk(),
                    () => CanOk
                    );
            }
        }

        protected bool IsNameValid
        {
            get
            {
                try
                {
                    // The name is valid only when validating leaves it unchanged. A null name, or
                    // any exception from the rule, counts as invalid, so Ok stays disabled.
                    return Name.Equals((string)ImportSourceValidation.CaptionNullable.Validate(Name));
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        protected virtual bool CanOk
        {
            get { return IsNameValid; }
        }

        private void processFolders()
        {
            // With no requests left, the chain is done and the commit operation succeeds.
            if (_scanRequests.Count == 0)
            {
                _commitOp.Succeeded(null);
                return;
            }

            // Pops from the end. Because populateScanRequests reversed the list, folders still run
            // in tree order, parents before children.
            var req = _scanRequests[_scanRequests.Count - 1];
            _scanRequests.RemoveAt(_scanRequests.Count - 1);

            if (_statusMessage != null)
            {
                // Progress counts the popped requests. With 3 in total, 2 remain after the first
                // pop, so the text gets 1 and 3.
                _statusMessage.StatusMessage = RxStringUtil.SafeFormat(UITexts.ImportSourceSettings_FolderUpdateStatus, _totalScanRequests - _scanRequests.Count, _totalScanRequests);
            }

            // The next request starts only after this one succeeds, by calling this method again.
            _commitOp.AttachSucceededVoid(req.Execute(), processFolders);
        }

        private void processDefaultScan()
        {
            // Skips the update when the flag was not changed.
            if (_importSource.IsDefaultScan == IsDefaultScan)
            {
                processFolders();
            }
            else
            {
                _commitOp.AttachSucceededVoid(_importSource.UpdateDefaultScan(IsDefaultScan), processFolders);
            }
        }

        private void processName()
        {
            // An empty or unchanged name is not sent, so the caption update runs only for a real
            // change.
            if (string.IsNullOrEmpty(Name) || Name.Equals(_importSource.Caption))
            {
                processDefaultScan();
            }
            else
            {
                _commitOp.AttachSucceededVoid(_importSource.UpdateCaption(Name), processDefaultScan);
            }
        }

        /// <summary>
        /// One folder change: Scan true includes the folder, and false excludes it.
        /// </summary>
        private class ScanRequest 
        {
            public readonly IUISourceFolder Folder;
            public readonly bool Scan;

            public ScanRequest(IUISourceFolder folder, bool scan)
            {
                Folder = folder;
                Scan = scan;
            }

            public IRxAsyncOperation Execute()
            {
                if (Scan) return Folder.Include(false);
                return Folder.Exclude();
            }
        }

        private void populateScanRequests()
        {
            _scanRequests.Clear();

            // Only the first top-level model, the root built after loading, is walked. Before the
            // tree has loaded there is none, and nothing is queued.
            var source = (UISourceFolderModel)_folders.FirstOrDefault();
            if (source == null) return;
            
            addScanRequest(source);
            // Collection is depth first, parent before children, and reversing lets processFolders
            // pop from the end while keeping that order. For example, [root, A, B] becomes [B, A,
            // root], and root is popped first.
            _scanRequests.Reverse();

            _totalScanRequests = _scanRequests.Count;
        }

        private void addScanRequest(UISourceFolderModel folder)
        {
            // Queues a change only where the checkbox differs from the stored state, treating any
            // scan type other than Exclude as included. A checked folder with Exclude gets an
            // include request, and an unchecked folder with any other type gets an exclude
            // request.
            if ((folder.Model.ScanType != FolderScanType.Exclude) != folder.IsChecked)
                _scanRequests.Add(new ScanRequest(folder.Model, folder.IsChecked));

            // The children of an unchecked folder are not visited, so no requests are queued below
            // it.
            if (!folder.IsChecked) return;

            // Children that were never populated are left as they are.
            if (folder.IsChildrenPopulated)
            {
                foreach (UISourceFolderModel child in folder.Children)
                    addScanRequest(child);
            }
        }

        protected virtual IRxAsyncOperation ExecuteOk()
        {
            // A commit that is still running is canceled before a new one begins.
            if (_commitOp != null)
                _commitOp.Canceled();

            _statusMessage = new SupportStatusMessage();


            var op = _commitOp = UIUtil.CreateAsyncOperation<object>();
            // The status message is added to the operation, so its progress text travels with the
            // operation.
            op.AddService(_statusMessage);

            populateScanRequests();
            // Starts the chain: name first, then the default scan flag, then folders, with each
            // step attaching to _commitOp.
            processName();

            op.Completed += () =>
            {
                // The popup closes only on success; failure or cancellation leaves it open for
                // another try.
                if (op.Status == AsyncOperationStatus.Succeeded)
                    _host.OnFinished();
            };

            return op;
        }

        #endregion

        #region Cancel

        private RelayCommand _cancel;
        public RelayCommand Cancel
        {
            get
            {
                return _cancel = _cancel ?? new RelayCommand(
                    _host.OnFinished
                    );
            }
        }

        #endregion

    }
}
