/*
 * A named unit of startup work, performed by calling Execute.
 */
using System;

namespace Scene.Boot {
    public interface IBootTask {
        String Name { get; }
        void Execute();
    }
}
