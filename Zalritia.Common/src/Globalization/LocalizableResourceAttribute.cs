/*
 * Assembly-level attribute, repeatable, naming a non-null type that
 * ResourceRegistry.RegisterAssembly instantiates through its parameterless constructor and
 * registers as localizable.
 */
using System;

namespace Zalritia.Common.Globalization {
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public class LocalizableResourceAttribute : Attribute {
    public LocalizableResourceAttribute(Type type) {
      if (type == null) {
        throw new ArgumentNullException("type");
      }
      Type = type;
    }

    public Type Type { get; private set; }
  }
}
