/*
 * Makes a type start from a copy of another type's whole validator collection, to which its own
 * attributes then add or override entries.
 */
using System;

namespace Zalritia.Common.Validation
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface,
        AllowMultiple = false, Inherited = true)]
    public class ValidationTypeRefAttribute : Attribute
    {
        public ValidationTypeRefAttribute(Type refType)
        {
            if (refType == null)
            {
                throw new ArgumentNullException("refType");
            }

            RefType = refType;
        }

        public Type RefType { get; private set; }
    }
}
