/*
 * Disposable output file reference that opens a stream, either appending or not.
 */
using System;
using System.IO;

namespace Scene.Model.Values
{

    public interface IOutputFileRef : IDisposable
    {

        Stream Open(bool append);

    }
}
