/*
 * Exception for network failures. Every constructor passes the Server_Network resource text to
 * ServerException, and the constructors differ only in error type, inner exception and, for the
 * last one, an HTTP status code.
 */
using System;
namespace Scene.Model.Server
{
    using Resources = Scene.Resources.ModelTexts;

    public class ServerNetworkException : ServerException
    {
        public ServerNetworkException()
            : base(ServerErrorType.Network, Resources.Server_Network)
        {
        }


        public ServerNetworkException(Exception error)
            : base(ServerErrorType.Network, Resources.Server_Network, error)
        {
        }

        /// <summary>
        /// Keeps the network message but lets the caller choose the error type.
        /// </summary>
        public ServerNetworkException(ServerErrorType type, Exception error)
            : base(type, Resources.Server_Network, error)
        {
        }

        /// <summary>
        /// This is the only overload that records a status code itself.
        /// </summary>
        public ServerNetworkException(Exception error, int statusCode)
            : base(ServerErrorType.Network, Resources.Server_Network, error)
        {
            StatusCode = statusCode;
        }
    }
}
