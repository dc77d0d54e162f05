/*
 * Exposes whether the implementing object has been disposed.
 */
namespace Scene.Mvvm
{
     public interface ISupportDisposed
     {
          bool IsDisposed { get; }
     }
}
