using System;
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Mvvm.Commands;
using Scene.Mvvm.ViewModel;
using Scene.Model.UI;

namespace Scene.ViewModels.About
{
    /// <summary>
    /// View model for the About screen; version, exit and legal commands all go through the host.
    /// </summary>
    public class AboutViewModel : ViewModelBase
    {
        private RelayCommand _exit;
        private RelayAsyncCommand _showLegal;

        public AboutViewModel(IHost host) {
            _host = host;
        }

        /// <summary>
        /// Gets the version of this client.
        /// </summary>
        public string Version {
            get {
                // Read from the host on every get, so it follows the client's current version and
                // raises no change notification.
                return _host.Client.CurrentVersion;
            }
        }

        /// <summary>
        /// Gets a <see cref="RelayCommand"/> to exit the about flow.
        /// </summary>
        public RelayCommand Exit {
            get {
                // Created lazily and cached so bindings always see the same command instance.
                return _exit ?? (_exit = new RelayCommand(ExecuteExit));
            }
        }

        protected virtual void ExecuteExit() {
            _host.Exit();
        }

        public RelayAsyncCommand ShowLegal {
            get {
                // The can-execute check goes through the virtual property so subclasses can
                // disable the legal command.
                return _showLegal ?? (_showLegal = new RelayAsyncCommand(ExecuteShowLegal, () => CanShowLegal));
            }
        }

        /// <summary>
        /// Always true here; override to gate the legal command.
        /// </summary>
        protected virtual bool CanShowLegal {
            get {
                return true;
            }
        }

        /// <summary>
        /// The command completes with the operation the host returns.
        /// </summary>
        protected virtual IRxAsyncOperation ExecuteShowLegal() {
            // Show LegalView in a dialog.
            return _host.ShowLegal();
        }

        public interface IHost
        {
            IUIAccount Account { get; }
            /// <summary>
            /// Gets a <see cref="IUILocalClient"/> for this client.
            /// </summary>
            IUILocalClient Client { get; }
            /// <summary>
            /// Exits the about flow.
            /// </summary>
            void Exit();
            /// <summary>
            /// Shows the Legal view in a pop up.
            /// </summary>
            IRxAsyncOperation ShowLegal();
        }

        private readonly IHost _host;
    }
}
