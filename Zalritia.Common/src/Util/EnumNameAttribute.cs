/*
 * Attribute carrying a name string for enum fields, returned by ToString; one field may carry
 * several.
 */
using System;

namespace Zalritia.Common.Util
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true, Inherited = false)]
    public class EnumNameAttribute : Attribute
    {
        public EnumNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
