/*
 * Makes a property reuse a validator defined on another type's field, with optional replacement
 * messages.
 */
using System;

namespace Zalritia.Common.Validation
{
    /// <summary>
    /// The referenced validator's value type must equal this property's type exactly, or building
    /// the validators fails.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class ValidationFieldRefAttribute : Attribute
    {
        public ValidationFieldRefAttribute(Type refType, string refField)
        {
            if (refType == null)
            {
                throw new ArgumentNullException("refType");
            }

            if (string.IsNullOrEmpty(refField))
            {
                throw new ArgumentNullException("refField");
            }

            RefType = refType;
            RefField = refField;
        }

        public Type RefType { get; private set; }

        public string RefField { get; private set; }

        public string Message { get; set; }

        public string NullMessage { get; set; }
    }
}
