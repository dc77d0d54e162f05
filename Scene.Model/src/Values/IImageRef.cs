/*
 * Disposable image handle whose bitmap is returned as an untyped object.
 */
using System;

namespace Scene.Model.Values
{

    public interface IImageRef : IDisposable
    {

        object GetBitmap();

    }
}
