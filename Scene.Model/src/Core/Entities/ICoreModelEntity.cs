/*
 * Change notification through sets of property names and a reset event, plus begin, try and end
 * read calls.
 */
using System;

namespace Scene.Model.Core.Entities {
    public interface ICoreModelEntity {
        event Action<IPropertyNames> PropertiesChanged;
        event Action PropertiesReset;
        void BeginRead();
        bool TryRead();
        void EndRead();
    }
}
