/*
 * Disposable reference to input data that opens a stream when asked.
 */
using System;
using System.IO;

namespace Scene.Model.Values
{

    public interface IInputFileRef : IDisposable
    {

        Stream Open();

    }
}
