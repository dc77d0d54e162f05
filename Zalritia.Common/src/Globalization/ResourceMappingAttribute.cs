/*
 * Assembly-level, repeatable attribute pairing a resource type with a registry name;
 * ResourceRegistry.RegisterAssembly registers each pair by that name, and the constructor rejects
 * a null type and a null or empty name alike.
 */
using System;

namespace Zalritia.Common.Globalization {
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public class ResourceMappingAttribute : Attribute {
    public ResourceMappingAttribute(Type type, string name) {
      if (type == null) {
        throw new ArgumentNullException("Type");
      }
      if (String.IsNullOrEmpty(name)) {
        throw new ArgumentNullException("Name");
      }

      Type = type;
      Name = name;
    }

    public string Name { get; private set; }
    public Type Type { get; private set; }
  }
}
