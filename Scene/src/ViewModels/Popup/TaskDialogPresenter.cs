/*
 * Shows a TaskDialogViewModelBase in a dialog popup begun on the flow host. The view is built with
 * this presenter as its host and reads ViewService through it, which simply passes on the flow's
 * view service.
 */
using Zalritia.Common;
using Scene.Mvvm.Commands;
using Scene.Mvvm.Flow;
using Scene.Mvvm.View;
using Scene.Resources;
using Scene.Views.Popup;
using System.Windows;

namespace Scene.ViewModels.Popup
{
    public class TaskDialogPresenter : PopupPresenter<TaskDialogPopup>, TaskDialogPopup.IHost
    {
        private readonly TaskDialogViewModelBase _viewModel = null;
        private readonly IFlowHost _flow = null;

        public TaskDialogPresenter(IFlowHost flow, TaskDialogViewModelBase viewModel)
        {
            _flow = flow;
            _viewModel = viewModel;
        }

        protected override TaskDialogPopup CreateView()
        {
            return new TaskDialogPopup(this);
        }

        protected override IPopupViewContainer CreatePopup(TaskDialogPopup view)
        {
            // The view model is attached before the popup is begun. The title is copied only when
            // it is non-null, so the container otherwise keeps its own.
            view.Attach(_viewModel);

            var p = _flow.BeginPopup(PopupType.Dialog);
            if (_viewModel.Title != null)
            {
                p.Title = _viewModel.Title;
            }
            p.IsResizable = false;

            // Gives the view model a reference back to this presenter.
            _viewModel._presenter = this;

            return p;
        }

        public IViewService ViewService
        {
            get
            {
                return _flow.ViewService;
            }
        }
    }
}
