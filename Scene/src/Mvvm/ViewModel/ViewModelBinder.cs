/*
 * Relays model property changes to view-model notifications. Factory builds a map from model
 * property name to a list of binders. The map holds a PropertyBinder for each view-model property
 * tagged with PropertyMappingAttribute, which raises that property's change, and a FuncBinder for
 * each Custom action. Bind passes the map, together with a model and view model, to a new binder,
 * whose OnModelPropertyChanged runs every binder registered under the changed name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.UI;

namespace Scene.Mvvm.ViewModel
{
    // So, we need some way in which to control the coupling of some model and some viewmodel

    public partial class ViewModelBinder<TModel, TViewModel>
        where TModel : IUIModelEntity
        where TViewModel : ViewModelBase // this shouldn't really be a ViewModelBase, as we don't require the property changed notifications, however we don't
        // have a common interface for all view models, so can't use IViewModel instead...
    {
        /// <summary>
        /// Map from model property name to the binders to run when that property changes.
        /// </summary>
        private readonly IDictionary<string, IList<IBinder>> _binders;
        private readonly TModel _model;
        private readonly TViewModel _viewModel;
        private bool _attached;

        protected virtual void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IList<IBinder> binders;
            // Changes to names with no registered binder are ignored; binders for a name run in
            // the order they were added.
            if (!_binders.TryGetValue(e.PropertyName, out binders) || binders == null)
            {
                return;
            }

            foreach (IBinder binder in binders)
            {
                binder.OnPropertyChanged(_model, _viewModel);
            }
        }

        public override string ToString()
        {
            return "ModelBinder[" + typeof(TModel).Name + "->" + typeof(TViewModel).Name + "," + _binders + "]";
        }


        private interface IBinder
        {
            void OnPropertyChanged(TModel model, TViewModel viewModel);
        }

        private class FuncBinder : IBinder
        {
            private Action<TModel, TViewModel> _action;

            public FuncBinder(Action<TModel, TViewModel> action)
            {
                _action = action;
            }

            #region IBinder Members

            public void OnPropertyChanged(TModel model, TViewModel viewModel)
            {
                _action(model, viewModel);
            }

            #endregion
        }

        private class PropertyBinder : IBinder
        {
            private readonly PropertyInfo _vmProp;

            public PropertyBinder(PropertyInfo vmProp)
            {
                _vmProp = vmProp;
            }

            #region IBinder Members

            public void OnPropertyChanged(TModel model, TViewModel ui)
            {
                // Ignores the model value and only raises PropertyChanged for the mapped
                // view-model property, so bindings re-read its getter.
                ui.NotifyPropertyChanged(_vmProp.Name);
            }

            #endregion

            public override string ToString()
            {
                return "PropertyBinder[" + _vmProp + "]";
            }
        }

        public class Factory
        {
            private readonly IDictionary<string, IList<IBinder>> _binders;
            private readonly bool _ignoreCase;

            public Factory()
                : this(true)
            {
            }

            public Factory(bool ignoreCase)
            {
                _ignoreCase = ignoreCase;

                // Name lookup is case-insensitive by default, since the parameterless constructor
                // passes true, so a change reported as "name" reaches binders registered as
                // "Name".
                _binders = new Dictionary<string, IList<IBinder>>(ignoreCase
                    ? StringComparer.OrdinalIgnoreCase
                    : StringComparer.Ordinal);

                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                if (ignoreCase)
                {
                    flags |= BindingFlags.IgnoreCase;
                }

                PropertyInfo[] vmProps = typeof (TViewModel).GetProperties(BindingFlags.Instance | BindingFlags.Public |
                                                                           BindingFlags.NonPublic);
                foreach (PropertyInfo vmProp in vmProps)
                {
                    // Indexers are skipped. For other properties, including non-public ones and
                    // attributes inherited from base declarations, a mapping applies when it names
                    // no Model type or a type that TModel can be assigned to.
                    if (RxTypeUtil.IsNullOrEmpty(vmProp.GetIndexParameters()))
                    {
                        var pm = Attribute.GetCustomAttribute(vmProp, typeof (PropertyMappingAttribute), true) as
                                 PropertyMappingAttribute;
                        if (pm != null)
                        {
                            if (pm.Model == null || pm.Model.IsAssignableFrom(typeof (TModel)))
                            {
                                String[] propertyNames = pm.Properties;
                                IBinder binder = new PropertyBinder(vmProp);
                                // Example: [PropertyMapping("First", "Last")] on FullName
                                // registers one binder under both First and Last, each raising
                                // FullName; with no names it registers under FullName itself.
                                if (RxTypeUtil.IsNullOrEmpty(propertyNames))
                                {
                                    addBinder(vmProp.Name, binder);
                                }
                                else
                                {
                                    foreach (String name in propertyNames)
                                    {
                                        addBinder(name, binder);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            private void addBinder(string name, IBinder binder)
            {
                IList<IBinder> binders;
                // Creates the list on first use, so several view-model properties or Custom
                // actions can share one model property name.
                if (!_binders.TryGetValue(name, out binders))
                {
                    _binders[name] = binders = new List<IBinder>();
                }

                binders.Add(binder);
            }

            /// <summary>
            /// Adds an action run with the model and view model whenever modelProperty changes;
            /// returns the factory so calls can be chained before Bind.
            /// </summary>
            public Factory Custom(string modelProperty, Action<TModel, TViewModel> setter)
            {
                if (setter == null)
                {
                    throw new ArgumentNullException("setter");
                }

                addBinder(modelProperty, new FuncBinder(setter));
                return this;
            }

            /// <summary>
            /// Hands the factory's map to the new binder together with this model and view model.
            /// </summary>
            public ViewModelBinder<TModel, TViewModel> Bind(TModel model, TViewModel viewModel)
            {
                return new ViewModelBinder<TModel, TViewModel>(_binders, model, viewModel);
            }
        }
    }
}
