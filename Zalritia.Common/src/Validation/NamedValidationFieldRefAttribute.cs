/*
 * Class-level attribute that copies a validator from a field of another type's collection and
 * registers it under a name, optionally with its own messages.
 */
using System;

namespace Zalritia.Common.Validation
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
    public class NamedValidationFieldRefAttribute : Attribute
    {
        /// <summary>
        /// The entry name defaults to the referenced field name.
        /// </summary>
        public NamedValidationFieldRefAttribute(Type refType, string refField)
            : this(refType, refField, refField)
        {
        }

        public NamedValidationFieldRefAttribute(Type refType, string refField, string name)
        {
            if (refType == null)
            {
                throw new ArgumentNullException("refType");
            }

            if (string.IsNullOrEmpty(refField))
            {
                // An empty refField is rejected the same way as a null one.
                throw new ArgumentNullException("field");
            }

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            RefType = refType;
            RefField = refField;
            Name = name;
        }

        public Type RefType { get; private set; }

        public string RefField { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Message and NullMessage are passed to CreateValidator when the referenced validator is
        /// copied for this entry.
        /// </summary>
        public string Message { get; set; }

        public string NullMessage { get; set; }
    }
}
