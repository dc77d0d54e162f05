using System;

namespace Scene.Model.Core.Logic {
    /// <summary>
    /// The host that composite logics run on; each logic's own host interface adds what it needs.
    /// </summary>
    public interface IAsyncCompositeLogicHost {
    }
}
