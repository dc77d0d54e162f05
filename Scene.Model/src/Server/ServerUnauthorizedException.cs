/*
 * Exception for authorization failures, built on ServerException. Overloads without a message use
 * the Server_Unauthorized resource text. The overloads that take a type let callers record a
 * related type such as AuthorizedUserDoesNotMatch or ReauthorizationRequired, with an optional
 * inner exception.
 */
using System;
namespace Scene.Model.Server
{
    using Resources = Scene.Resources.ModelTexts;

    public class ServerUnauthorizedException : ServerException
    {
        #region ctor

        public ServerUnauthorizedException()
            : base(ServerErrorType.Unauthorized, Resources.Server_Unauthorized)
        {
        }


        public ServerUnauthorizedException(Exception error)
            : base(ServerErrorType.Unauthorized, Resources.Server_Unauthorized, error)
        {
        }


        /// <summary>
        /// ServerService uses this overload to give a user mismatch its own message.
        /// </summary>
        public ServerUnauthorizedException(ServerErrorType type, string message, Exception error)
            : base(type, message, error)
        {
        }

        public ServerUnauthorizedException(ServerErrorType type, string message)
            : base(type, message)
        {
        }

        /// <summary>
        /// This is the only overload that sets StatusCode itself; for the others, HandleError
        /// assigns it after construction.
        /// </summary>
        public ServerUnauthorizedException(ServerErrorType type, int statusCode, Exception error)
            : base(type, Resources.Server_Unauthorized, error)
        {
            StatusCode = statusCode;
        }

        public ServerUnauthorizedException(ServerErrorType type)
            : base(type, Resources.Server_Unauthorized)
        {
        }
        #endregion
    }
}
