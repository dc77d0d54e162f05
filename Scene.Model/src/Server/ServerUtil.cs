/*
 * Shared helpers for server calls: request timeouts in milliseconds, the user agent string that
 * ServerService sets in its constructor, and GetErrorType, which maps any exception to a
 * ServerErrorType. ServerService uses GetErrorType to decide whether to refresh or retry and to
 * choose which exception HandleError builds.
 */
using System;
using Scene.Model.Server.Api;

namespace Scene.Model.Server
{
    internal static class ServerUtil
    {
        internal const int DefaultRequestTimeout = 90000;  //90s
        internal const int DefaultRequestTimeoutLong = 180000;  //180s
        internal static string DefaultUserAgent
        {
            get;
            set;
        }

        /// <summary>
        /// Null, and any exception that is neither a ServerException nor a ServerApiException, give
        /// Unknown. A ServerException keeps its own type.
        /// </summary>
        internal static ServerErrorType GetErrorType(Exception errorOrNull)
        {
            if (errorOrNull == null)
                return ServerErrorType.Unknown;

            var serverError = errorOrNull as ServerException;
            if (serverError != null)
                return serverError.ErrorType;

            var apiError = errorOrNull as ServerApiException;
            if (apiError == null)
                return ServerErrorType.Unknown;

            var errorType = ServerErrorType.Unknown;
            int num;
            // A numeric ErrorCode is used only if it names a defined member; a non-numeric or
            // undefined code leaves the type Unknown.
            if (apiError.ErrorCode != null && int.TryParse(apiError.ErrorCode, out num)) {
                errorType = (ServerErrorType)num;
                if (!Enum.IsDefined(typeof(ServerErrorType), errorType))
                    errorType = ServerErrorType.Unknown;
            }
            // While the type still has numeric value zero, the HTTP status scaled by 100 is tried,
            // e.g. status 404 gives 40400, which is kept only if it is a defined member.
            if (errorType == 0) {
                int statusType = apiError.StatusCode * 100;
                if (statusType > 0) {
                    errorType = (ServerErrorType)statusType;
                    if (!Enum.IsDefined(typeof(ServerErrorType), errorType))
                        errorType = ServerErrorType.Unknown;
                }
            }

            return errorType;
        }
    }
}
