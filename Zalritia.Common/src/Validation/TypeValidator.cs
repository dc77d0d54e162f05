/*
 * Validates and converts chosen properties of a T instance in place. Properties are registered
 * fluently, by expression or by name. ConvertAndValidate reads each one, runs the validator
 * registered for it on T, converts the result to the property type and writes it back.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Zalritia.Common.Util;

namespace Zalritia.Common.Validation
{
    public class TypeValidator<T>
    {
        private readonly IDictionary<string, PropertyInfo> _properties =
            new Dictionary<string, PropertyInfo>();

        /// <summary>
        /// Only the PropertyInfo of a member access such as () =&gt; obj.Name is kept; the instance
        /// inside the expression is ignored. The property must be gettable and settable on T for
        /// ConvertAndValidate to succeed.
        /// </summary>
        public TypeValidator<T> Property<TProp>(Expression<Func<TProp>> propGet)
        {
            var exp = propGet.Body as MemberExpression;
            if (exp == null)
            {
                throw new ArgumentException("Expression should be ()=>PropertyName." + exp);
            }

            var prop = exp.Member as PropertyInfo;
            if (prop == null)
            {
                throw new ArgumentException("Expression should be ()=>PropertyName." + exp);
            }

            // Keyed by property name, so registering the same property twice keeps one entry.
            _properties[prop.Name] = prop;
            return this;
        }

        public TypeValidator<T> Property(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            // Only public instance properties of T are found.
            var prop = typeof(T).GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (prop == null)
            {
                throw new ArgumentException(name + " property in not in " + typeof(T).FullName);
            }

            _properties[prop.Name] = prop;
            return this;
        }

        /// <summary>
        /// A null target is a no-op. Properties without a matching validator are skipped.
        /// Validators come from the global ValidatorFactory for T, and lookup ignores case.
        /// </summary>
        public void ConvertAndValidate(T target)
        {
            if (target == null)
            {
                return;
            }

            var validators = ValidatorFactory.GetValidators(typeof(T));
            foreach (var prop in _properties.Values)
            {
                var validator = validators[prop.Name];
                if (validator == null)
                {
                    continue;
                }

                var value = validator.Validate(prop.GetValue(target, null));
                // The validator's result may have another type, so it is converted back to the
                // property type before being written.
                prop.SetValue(target, RxTypeUtil.Convert(value, prop.PropertyType), null);
            }
        }
    }
}
