using System;

namespace Scene.Model.UI.Impl {
    /// <summary>
    /// Marks a UI property that UIModelBinder copies from the core entity. Model names the entity
    /// property to read (null means the UI property's own name); only attributes whose Section
    /// equals the section given to the binder factory are bound (null by default).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class UIModelMappingAttribute : Attribute {
        public UIModelMappingAttribute()
            : this(null) {
        }

        public UIModelMappingAttribute(string model) {
            Model = model;
        }

        public string Model { get; private set; }

        public string Section { get; set; }

        public override string ToString() {
            return "UIModelMappingAttribute[Model=" + Model + ", Section=" + Section + "]";
        }
    }
}
