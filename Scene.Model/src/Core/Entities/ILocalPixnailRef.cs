/*
 * A pixnail handle with an integer id and a string local id, the type the image accessors take.
 */
using System;

namespace Scene.Model.Core.Entities {
    public interface ILocalPixnailRef {
        int Id { get; }
        String LocalId { get; }
    }
}
