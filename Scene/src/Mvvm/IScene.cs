/*
 * A named, disposable unit that attaches, detaches and can block input.
 */
using System;

namespace Scene.Mvvm
{
     public interface IScene : IDisposable, ISupportBlockInput
     {
          string Name { get; }

          void Attach();
          void Detach();
     }
}
