/*
 * Marks a view-model property with the model property names whose changes should raise its own
 * change notification; ViewModelBinder.Factory reads it.
 */
using System;

namespace Scene.Mvvm.ViewModel
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class PropertyMappingAttribute
        : Attribute
    {
        /// <summary>
        /// With no names given, the Factory maps the property under its own name.
        /// </summary>
        public PropertyMappingAttribute()
            : this((string[])null)
        {
        }

        public PropertyMappingAttribute(params string[] properties)
        {
            Properties = properties;
        }

        public Type Model { get; set; }

        public string[] Properties { get; private set; }

        public override string ToString()
        {
            return "PropertyMappingAttribute[Properties=" + string.Join(",", Properties) + "]";
        }
    }
}
