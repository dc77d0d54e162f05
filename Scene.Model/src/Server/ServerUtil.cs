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
        /// Resolution order: an existing ServerException type wins; otherwise a numeric ErrorCode
        /// that is a defined enum value is used; otherwise the HTTP status times 100. For example,
        /// a 404 with no code gives 40400. A null or unrelated exception gives Unknown.
        /// </summary>
        internal static ServerErrorType GetErrorType(Exception errorOrNull)
        {
            if (errorOrNull == null)
                return ServerErrorType.Unknown;

            var raerror = errorOrNull as ServerException;
            if (raerror != null)
                return raerror.ErrorType;

            var aerror = errorOrNull as ServerApiException;
            if (aerror == null)
                return ServerErrorType.Unknown;

            var raetype = ServerErrorType.Unknown;
            int num;
            if (aerror.ErrorCode != null && int.TryParse(aerror.ErrorCode, out num)) {
                raetype = (ServerErrorType)num;
                if (!Enum.IsDefined(typeof(ServerErrorType), raetype))
                    raetype = ServerErrorType.Unknown;
            }
            // Relies on Unknown being zero. An undefined or missing ErrorCode falls through to the
            // status mapping.
            if (raetype == 0) {
                int num2 = aerror.StatusCode * 100;
                // Zero or negative status codes are skipped, leaving Unknown.
                if (num2 > 0) {
                    raetype = (ServerErrorType)num2;
                    if (!Enum.IsDefined(typeof(ServerErrorType), raetype))
                        raetype = ServerErrorType.Unknown;
                }
            }

            return raetype;
        }
    }
}
