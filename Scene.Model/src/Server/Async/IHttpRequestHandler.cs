/*
 * Contract for preparing an HttpWebRequest. Initialize receives the request, IsStreamRequired
 * reports whether a body stream is wanted, and OnStreamReady receives the request together with
 * that stream.
 */
using System.IO;
using System.Net;

namespace Scene.Model.Server.Async
{

    public interface IHttpRequestHandler
    {

        #region Operations

        void Initialize(HttpWebRequest request);

        #endregion

        #region Fields & Properties

        bool IsStreamRequired { get; }

        void OnStreamReady(HttpWebRequest request, Stream stream);

        #endregion

    }
}
