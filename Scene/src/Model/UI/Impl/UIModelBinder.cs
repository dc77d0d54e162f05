/*
 * Copies values from a core model entity onto a UI model object, grouped by model property name.
 * The Factory scans the UI type for properties with a mapping attribute in the requested section,
 * finds the matching model property by reflection and adds a reflective setter; Custom adds
 * delegate setters under any name. Create copies these lists into arrays, using the same name
 * comparer. UpdateUI for one name runs just that name's setters and reports whether the name was
 * bound, while the other overload runs them all.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Core.Entities;

namespace Scene.Model.UI.Impl {
    public class UIModelBinder<TModel, TUI> where TModel : ICoreModelEntity where TUI : IUIModelEntity {
        /// <summary>
        /// One model name can carry several setters, e.g. two UI properties mapped to the same
        /// model property, or a mapped property plus a Custom entry.
        /// </summary>
        private readonly IDictionary<string, ISetter[]> _setters;

        /// <summary>
        /// The setter lists are copied to arrays, so Custom calls made on the Factory after Create
        /// don't reach this binder.
        /// </summary>
        private UIModelBinder(IDictionary<string, List<ISetter>> setters, bool ignoreCase) {
            _setters = new Dictionary<string, ISetter[]>(
                setters.Count, ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal
            );

            foreach (var e in setters)
                _setters[e.Key] = e.Value.ToArray();
        }

        /// <summary>
        /// Returns false when nothing is bound under the name, so callers can fall back to a full
        /// copy; with the default Factory the lookup ignores case.
        /// </summary>
        public bool UpdateUI(TModel src, TUI dst, string modelProperty)
        {
            ISetter[] setters;

            if (!_setters.TryGetValue(modelProperty, out setters))
                return false;

            foreach (var setter in setters) 
                setter.SetValue(src, dst);

            return true;
        }

        /// <summary>
        /// Runs setters in Dictionary value order, which is not defined, so setters must not depend
        /// on one another.
        /// </summary>
        public void UpdateUI(TModel src, TUI dst)
        {
            foreach (var setters in _setters.Values)
                foreach (var setter in setters)
                    setter.SetValue(src, dst);
        }


        public override string ToString()
        {
            return "ModelBinder[" + typeof (TModel).Name + "->" + typeof (TUI).Name + "," + _setters + "]";
        }

        private interface ISetter {
            void SetValue(TModel model, TUI ui);
        }

        private class FuncSetter : ISetter {
            private Action<TModel, TUI> _setValue;

            public FuncSetter(Action<TModel, TUI> setValue) {
                _setValue = setValue;
            }

            public void SetValue(TModel model, TUI ui)
            {
                _setValue(model, ui);
            }
        }

        /// <summary>
        /// Reads the model property by reflection and writes the UI property, converting only when
        /// the two property types are not exactly the same.
        /// </summary>
        private class PropertySetter : ISetter {
            private readonly PropertyInfo _modelProp;
            private readonly PropertyInfo _uiProp;

            public PropertySetter(PropertyInfo modelProp, PropertyInfo uiProp) {
                _modelProp = modelProp;
                _uiProp = uiProp;
            }

            public void SetValue(TModel model, TUI ui)
            {
                var value = _modelProp.GetValue(model, null);

                // Exact type equality: an int model property bound to an int? UI property still
                // goes through RxTypeUtil.Convert.
                var uiValue = _uiProp.PropertyType == _modelProp.PropertyType ? 
                    value :
                    RxTypeUtil.Convert(value, _uiProp.PropertyType)
                ;
                
                _uiProp.SetValue(ui, uiValue, null);
            }

            public override string ToString()
            {
                return _modelProp + "->" + _uiProp;
            }
        }

        public class Factory {
            private readonly IDictionary<string, List<ISetter>> _setters;
            private readonly bool _ignoreCase;


            /// <summary>
            /// Default: null section and case-insensitive names, as both model classes use.
            /// </summary>
            public Factory() : this(null, true) { 
            
            }

            /// <summary>
            /// ignoreCase sets both the dictionary comparer and the model property lookup, so
            /// "email" on the UI side finds "Email" on the model.
            /// </summary>
            public Factory(string section, bool ignoreCase) {
                _ignoreCase = ignoreCase;
                _setters = new Dictionary<string, List<ISetter>>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
                
                var bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                if (ignoreCase) bindingFlags |= BindingFlags.IgnoreCase;

                var uiType = typeof(TUI);
                var modelType = typeof(TModel);

                // Checks public and non-public instance properties, skips indexers, and also
                // accepts an attribute inherited from a base property.
                foreach (var prop in uiType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                    if (RxTypeUtil.IsNullOrEmpty(prop.GetIndexParameters()))
                    {
                        var mappingAttribute = Attribute.GetCustomAttribute(prop, typeof(UIModelMappingAttribute), true) as UIModelMappingAttribute;

                        // Only attributes whose Section equals the requested one count; a null
                        // section matches only attributes with a null Section.
                        if (mappingAttribute != null && String.Equals(mappingAttribute.Section, section))
                        {
                            // Errors are thrown at build time, so a bad mapping fails when the
                            // binder is built rather than on the first update.
                            if (!prop.CanWrite)
                                throw new ArgumentException(prop.Name + " is read only property. " + uiType.FullName);

                            string modelProp = mappingAttribute.Model ?? prop.Name;

                            var modelPropInfo = modelType.GetProperty(modelProp, bindingFlags);

                            if (modelPropInfo == null)
                                throw new ArgumentException("No property(" + modelProp + ") in " + modelType.FullName);

                            if (!modelPropInfo.CanRead)
                                throw new ArgumentException(modelProp + " is write only property. " + modelType.FullName);

                            ISetter setter = new PropertySetter(modelPropInfo, prop);
                            
                            // The setter is keyed by the model property name, not the UI name,
                            // which is why UpdateUI takes model property names.
                            addSetter(modelProp, setter);
                        }
                    }
                }
            }

            /// <summary>
            /// Adds to the list for the name; an existing setter is never replaced.
            /// </summary>
            private void addSetter(string name, ISetter setter)
            {
                List<ISetter> setters;

                if (!_setters.TryGetValue(name, out setters))
                    _setters[name] = setters = new List<ISetter>();

                setters.Add(setter);
            }

            /// <summary>
            /// The name is not checked against the model type, and the Factory is returned so calls
            /// can be chained.
            /// </summary>
            public Factory Custom(string modelProperty, Action<TModel, TUI> setter) {
                if (setter == null) throw new ArgumentNullException("setter");
                addSetter(modelProperty, new FuncSetter(setter));
                return this;
            }

            public UIModelBinder<TModel, TUI> Create() {
                return new UIModelBinder<TModel, TUI>(_setters, _ignoreCase);
            }
        }
    }
}
