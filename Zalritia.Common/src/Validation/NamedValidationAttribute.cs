/*
 * Class-level validation rule registered under a name instead of a property; the value type must
 * be given because no property supplies it.
 */
using System;

namespace Zalritia.Common.Validation
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
    public class NamedValidationAttribute : ValidationAttribute
    {
        /// <summary>
        /// An empty name is rejected with ArgumentNullException, just like a null one.
        /// </summary>
        public NamedValidationAttribute(string name, Type valueType)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (valueType == null)
            {
                throw new ArgumentNullException("valueType");
            }

            Name = name;
            ValueType = valueType;
        }

        public string Name { get; private set; }

        public Type ValueType { get; private set; }
    }
}
