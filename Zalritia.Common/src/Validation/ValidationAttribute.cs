/*
 * Describes validation rules for a property; the factory turns each attribute into a field
 * validator for that property's type.
 */
using System;
using System.ComponentModel;

namespace Zalritia.Common.Validation
{
    /// <summary>
    /// At most one per property, and it is inherited by overriding properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class ValidationAttribute : Attribute
    {
        public ValidationAttribute()
        {
            Required = false;
            Trim = false;
            Truncate = false;
            TextType = TextType.All;
            // The constructor values match the DefaultValue attributes below; EmptyAsNull is the
            // only rule on by default.
            EmptyAsNull = true;
        }

        [DefaultValue(false)]
        public bool Required { get; set; }

        public string Min { get; set; }

        public string Max { get; set; }

        [DefaultValue(false)]
        public bool Truncate { get; set; }

        public string Charset { get; set; }

        public string Pattern { get; set; }

        [DefaultValue(TextType.All)]
        public TextType TextType { get; set; }

        [DefaultValue(false)]
        public bool Trim { get; set; }

        [DefaultValue(true)]
        public bool EmptyAsNull { get; set; }

        public string Precision { get; set; }

        public string Message { get; set; }

        public string NullMessage { get; set; }
    }
}
