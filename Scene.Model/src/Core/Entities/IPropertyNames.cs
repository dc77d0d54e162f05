/*
 * A countable, enumerable set of names with a membership test, the type PropertiesChanged passes.
 */
using System;
using System.Collections.Generic;

namespace Scene.Model.Core.Entities {
    public interface IPropertyNames : IEnumerable<String> {
        int Count { get; }
        bool Contains(String name);
    }
}
