/*
 * Ties a binder to its model: the constructor stores the binder lists, model and view model and
 * subscribes to the model's PropertyChanged, and Detach removes that subscription.
 */
using System.Collections.Generic;

namespace Scene.Mvvm.ViewModel
{
    public partial class ViewModelBinder<TModel, TViewModel>
    {
        /// <summary>
        /// A binder follows its model from creation until Detach.
        /// </summary>
        private ViewModelBinder(IDictionary<string, IList<IBinder>> binders, TModel model, TViewModel viewModel)
        {
            _binders = binders;
            _model = model;
            _viewModel = viewModel;
            _model.PropertyChanged += OnModelPropertyChanged;
            _attached = true;
        }

        public void Detach()
        {
            if (_attached)
            {
                // Clearing the flag first makes a repeated Detach do nothing, so the handler is
                // removed only once.
                _attached = false;
                _model.PropertyChanged -= OnModelPropertyChanged;
            }
        }
    }
}
