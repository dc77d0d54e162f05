/*
 * Backs a dialog that asks the user whether to apply an update. The host constructor takes the
 * current version from the client. It fills the other state from the client's cached check result,
 * or uses the client's latest version with both flags off. It then starts a fresh check, and that
 * check's result overwrites the state through update. IsAutoUpdate and IsReleaseNotesAvailable
 * gate the Update and OpenReleaseNotes commands, which are created lazily and re-queried when
 * those flags change. A successfully applied update, or Cancel, ends the dialog through the host's
 * OnFinished.
 */
using Zalritia.Common;
using Zalritia.Common.Async;
using Scene.Model.UI;
using Scene.Model.Values;
using Scene.Mvvm.Commands;
using Scene.Mvvm.ViewModel;

namespace Scene.ViewModels.ConfirmUpdate
{
    public class ConfirmUpdateViewModel : ViewModelBase
    {
        #region Composition

        public interface IHost
        {
            IUILocalClient Client
            {
                get;
            }

            IRxAsyncOperation OpenUpdateUrl();

            IRxAsyncOperation OpenUrl(string url);

            void OnFinished();
        }

        #endregion


        #region Construction

        /// <summary>
        /// Sets only the two flags so a designer preview shows the enabled state; _host stays null,
        /// so this instance has no client or host to call.
        /// </summary>
        public ConfirmUpdateViewModel()
        {
            #region Design-Time Data

            _autoUpdate = true;
            _releaseNotesAvailable = true;

            #endregion
        }

        public ConfirmUpdateViewModel(IHost host)
        {
            #region Initial checking

            _host = host;
            var client = host.Client;
            _currentVersion = client.CurrentVersion;

            // With no earlier result, nothing is known about a package, so Update stays disabled
            // until the check below reports one.
            if (client.LastCheckUpdateResult == null)
            {
                _autoUpdate = false;
                _releaseNotesAvailable = false;
                _latestVersion = client.LatestVersion;
            }
            else
                update(client.LastCheckUpdateResult);

            // A new check runs even when a cached result exists; it replaces the cached state only
            // if it completed with a non-null result.
            var op = client.CheckUpdate();
            ((IRxAsyncOperation)op).Completed += () =>
            {
                // The check can finish after the dialog is gone, so a disposed view model ignores
                // it rather than raising property changes.
                if (IsDisposed)
                    return;

                if (op.Status == AsyncOperationStatus.Completed && op.Result != null)
                    update(op.Result);
            };

            #endregion
        }

        private void update(ClientCheckUpdateResult result)
        {
            // Auto-update needs a package URL, and release notes count only alongside it: a notes
            // URL without a package URL leaves both flags false.
            IsAutoUpdate = result.PackageUrl != null;
            IsReleaseNotesAvailable = IsAutoUpdate && result.ReleaseNotesUrl != null;
            LatestVersion = result.LatestVersion;
            // Kept so ExecuteOpenReleaseNotes can read the notes URL of the newest result.
            _lastResult = result;
        }

        #endregion


        #region Public properties

        protected IUILocalClient Client
        {
            get
            {
                return _host.Client;
            }
        }

        public string CurrentVersion
        {
            get
            {
                return _currentVersion;
            }

            set
            {
                Set(() => CurrentVersion, ref _currentVersion, value);
            }

        }

        public string LatestVersion
        {
            get
            {
                return _latestVersion;
            }

            set
            {
                Set(() => LatestVersion, ref _latestVersion, value);
            }
        }

        public bool IsAutoUpdate
        {
            get
            {
                return _autoUpdate;
            }

            set
            {
                // When the value changes and the command already exists, it is told to re-query
                // CanUpdate; before first access there is nothing to notify.
                if (Set(() => IsAutoUpdate, ref _autoUpdate, value))
                    if (_update != null)
                        _update.RaiseCanExecuteChanged();
            }
        }

        public bool IsReleaseNotesAvailable
        {
            get
            {
                return _releaseNotesAvailable;
            }

            set
            {
                if (Set(() => IsReleaseNotesAvailable, ref _releaseNotesAvailable, value))
                    if (_openReleaseNotes != null)
                        _openReleaseNotes.RaiseCanExecuteChanged();
            }
        }

        #endregion


        #region Public commands

        public RelayAsyncCommand Update
        {
            get
            {
                // Built on first access and cached; the can-execute delegate reads the virtual
                // CanUpdate on every query, so overrides take effect.
                return _update ?? (_update = new RelayAsyncCommand(
                    () => ExecuteUpdate(),
                    () => CanUpdate
                ));
            }
        }

        protected virtual bool CanUpdate
        {
            get
            {
                return IsAutoUpdate;
            }
        }

        protected virtual IRxAsyncOperation ExecuteUpdate()
        {
            // The dialog closes only when applying completed; a failed or canceled apply leaves it
            // open. The operation is returned so the command can track it.
            var op = Client.ApplyUpdate();
            op.Completed += () =>
            {
                if (op.Status == AsyncOperationStatus.Completed)
                    _host.OnFinished();
            };
            return op;
        }

        public RelayAsyncCommand OpenReleaseNotes
        {
            get
            {
                return _openReleaseNotes ?? (_openReleaseNotes = new RelayAsyncCommand(
                    () => ExecuteOpenReleaseNotes(),
                    () => CanOpenReleaseNotes
                ));
            }
        }

        protected virtual bool CanOpenReleaseNotes
        {
            get
            {
                return IsReleaseNotesAvailable;
            }
        }

        protected virtual IRxAsyncOperation ExecuteOpenReleaseNotes()
        {
            // With no result or no notes URL, e.g. on the design-time instance, a canceled
            // operation is returned instead of opening anything.
            if (_lastResult == null || _lastResult.ReleaseNotesUrl == null)
                return CompletedOperation<object>.Canceled();

            return _host.OpenUrl(_lastResult.ReleaseNotesUrl);
        }

        public RelayAsyncCommand OpenDownload
        {
            get
            {
                return _openDownload ?? (_openDownload = new RelayAsyncCommand(
                    () => ExecuteOpenDownload(),
                    () => CanOpenDownload
                ));
            }
        }

        protected virtual bool CanOpenDownload
        {
            get
            {
                // Opening the download page does not depend on the check result, so this command
                // is always enabled.
                return true;
            }
        }

        protected virtual IRxAsyncOperation ExecuteOpenDownload()
        {
            return _host.OpenUpdateUrl();
        }

        public RelayCommand Cancel
        {
            get
            {
                return _cancel ?? (_cancel = new RelayCommand(
                    () => ExecuteCancel()
                ));
            }
        }

        /// <summary>
        /// Closing does not touch the client; it only tells the host the dialog is finished.
        /// </summary>
        protected virtual void ExecuteCancel()
        {
            _host.OnFinished();
        }

        #endregion


        #region Fields

        IHost _host;
        ClientCheckUpdateResult _lastResult;

        string _currentVersion;
        string _latestVersion;
        bool _autoUpdate;
        bool _releaseNotesAvailable;

        RelayAsyncCommand _update;
        RelayAsyncCommand _openReleaseNotes;
        RelayAsyncCommand _openDownload;
        RelayCommand _cancel;

        #endregion
    }
}
