using Scene.Views.Settings;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;

namespace Scene.ViewModels.Settings
{
    /// <summary>Controller of the settings view</summary>
    public class SettingsController : ViewController<SettingsViewModel, SettingsController.IHost>, SettingsViewModel.IHost
    {
        #region Composition

        /// <summary>Host interface</summary>
        public interface IHost : IViewControllerHost
        {
            /// <summary>
            /// Called when the settings view model switches type. It is passed straight on to the
            /// host.
            /// </summary>
            void OnTypeChanged(SettingsType type);

            /// <summary>
            /// Back navigation is left to the host.
            /// </summary>
            void Back();

            /// <summary>
            /// The container that the settings view is shown in; the sub-pages share its view
            /// service and popups.
            /// </summary>
            IViewContainer ViewContainer { get; }
        }

        #endregion


        #region Properties

        public IViewContainer ViewContainer
        {
            get
            {
                return _viewContainer;
            }
        }

        #endregion



        #region Construction

        /// <summary>Create</summary>
        public SettingsController(IHost host)
            : base(host)
        {
            // The view and the view model both take this controller as their host.
            var view = new SettingsView(this);
            var viewModel = new SettingsViewModel(this);

            // The container sub-views use is the view's content area, so it must exist before
            // Initialize wires the view and view model. Its parent is the host's container.
            _viewContainer = new Scene.Views.GridSubViewContainer(Host.ViewContainer, view.ContentArea);
            Initialize(view, viewModel);
        }

        #endregion


        #region View model interface

        /// <inheritdoc/>
        public void OnTypeChanged(SettingsType type)
        {
            Host.OnTypeChanged(type);
        }

        public void Back()
        {
            Host.Back();
        }

        #endregion


        #region Fields

        IViewContainer _viewContainer;

        #endregion
    }
}
