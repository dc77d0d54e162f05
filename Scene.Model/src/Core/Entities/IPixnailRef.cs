/*
 * A local pixnail ref extended with a string server id.
 */
using Scene.Model.Values;
using System;

namespace Scene.Model.Core.Entities {
    public interface IPixnailRef : ILocalPixnailRef {
        String ServerId { get; }
    }
}
