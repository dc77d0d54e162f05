/*
 * Performs an HTTP call to the Scene server and turns its outcome into either a typed result or an
 * exception. CreateRequest adds user, device and client headers to the request the base class
 * builds, and refuses when authentication is required but no access token exists. ProcessResponse
 * accepts only 2xx statuses and converts any other status into an exception carrying the HTTP code
 * and, when a JSON error body parses, the server's error code. WrapException maps transport
 * failures to network or timeout error codes, and HandleError sends API errors straight to Failed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Server.Async;
using Scene.Model.Server.Values;
using Scene.Model.Util;
using Scene.Model.Values;

namespace Scene.Model.Server.Api
{
    public class SceneServerRequest<TResult> : HttpAsyncRequest<TResult>
    {
        /// <summary>
        /// A null context is allowed only for anonymous requests; when requiresAuth is set, a null
        /// context is rejected here rather than when the request is built.
        /// </summary>
        public SceneServerRequest(IServerContext context,
                                  IServerClientEnv env,
                                  Uri url,
                                  bool requiresAuth)
            : base(url)
        {
            if (context == null & requiresAuth) {
                throw new ArgumentNullException("context");
            }
            User = context;
            Env = env;
            // Every request starts with the shared default timeout.
            Timeout = ServerUtil.DefaultRequestTimeout;
            requiresAuth_ = requiresAuth;
        }

        public IServerContext User { get; private set; }
        public IServerClientEnv Env { get; private set; }

        private readonly bool requiresAuth_;

        protected override HttpWebRequest CreateRequest(Uri url)
        {
            var r = base.CreateRequest(url);

            var u = User;
            if (u != null) {
                // Accept-Language follows the user's language code, so a request with no user
                // carries no such header.
                r.Headers[HttpRequestHeader.AcceptLanguage] = u.LanguageCode;
                if (requiresAuth_) {
                    var access = u.AccessToken;
                    // An empty token fails before anything is sent and is reported as
                    // Unauthorized, without waiting for a 401 from the server.
                    if (String.IsNullOrEmpty(access)) {
                        throw new ServerUnauthorizedException(ServerErrorType.Unauthorized);
                    }
                    header(r, HttpRequestHeader.Authorization, "Bearer " + access);
                }
                header(r, "X-SCENE-USER-ID", u.UserServerId);
            }

            var e = Env;
            // These device and client headers are added whether or not a user is present; the
            // header helper drops any that are null or empty.
            header(r, "X-SCENE-UNIQUE-DEVICE-ID",   e.UniqueDeviceId);
            header(r, "X-SCENE-CLIENT-TYPE",        ClientType.Windows.ToServerValue());
            header(r, "X-SCENE-CLIENT-VERSION",     e.ClientVersion);
            header(r, "X-SCENE-HARDWARE-MODEL",     e.HardwareModel);
            header(r, "X-SCENE-API-VERSION",        "5.0");
            var licenseeType = e.LicenseeType;
            if (licenseeType != null) {
                header(r, "X-SCENE-LICENSEE-TYPE",  licenseeType);
            }
            return r;
        }

        private SceneServerRequest<TResult> header(HttpWebRequest request,
                                                   HttpRequestHeader name,
                                                   string value)
        {
            // Null or empty values are skipped rather than sent as blank headers.
            if (!String.IsNullOrEmpty(value)) {
                request.Headers[name] = value;
            }
            return this;
        }

        private SceneServerRequest<TResult> header(HttpWebRequest request,
                                                   string name,
                                                   string value)
        {
            if (!String.IsNullOrEmpty(value)) {
                request.Headers[name] = value;
            }
            return this;
        }

        protected override TResult ProcessResponse(WebResponse response)
        {
            var r = (HttpWebResponse) response;

            var code = (int) r.StatusCode;
            // Integer division groups codes by hundreds, e.g. 404 gives 4 and 503 gives 5, so only
            // codes 200 to 299 count as success.
            var statusClass = code / 100;
            if (statusClass != 2) {
                // Handles API routing failure (4--) or internal server error (5--)
                RnErrorResult res = null;
                // Only 4xx and 5xx bodies are read for a JSON error; a 3xx response goes straight
                // to the status-description exception.
                if (statusClass == 4 || statusClass == 5) {
                    string body = null;
                    // Read and parse failures are only logged, so an unreadable body still
                    // produces an exception built from the status description.
                    try {
                        body = new StringResponseHandler().GetResult(r);
                    } catch (Exception e) {
                        LogUtil.Warn(Log, e, "Failed to get error result. url={0}, httpStatus={1}",
                                     Url, code);
                    }
                    if (body != null) {
                        try {
                            res = body.FromJson<RnErrorResult>();
                        } catch (Exception e) {
                            LogUtil.Warn(Log, e, "Failed to parse error result. url={0}, httpStatus={1}, body={2}",
                                         Url, code, body);
                        }
                    }
                }
                if (res != null) {
                    Log.Debug("API call failed. url={0}, code={1}, message={2}", Url, code, res.Message);
                    throw CreateServerApiError(res, code);
                } else {
                    Log.Debug("API call failed. url={0}, code={1}, message={2}", Url, code, r.StatusDescription);
                    throw new ServerApiException(r.StatusDescription)
                              { StatusCode = code };
                }
            }
            // Success results are cast to TResult, so HttpResponseHandler must produce that type.
            return (TResult) HttpResponseHandler.GetResult(r);
        }

        /// <summary>
        /// Because this method is virtual, derived requests may return a more specific exception;
        /// the default copies the message, the HTTP status and the server's code.
        /// </summary>
        internal virtual ServerApiException CreateServerApiError(RnErrorResult res, int httpStatus)
        {
            return new ServerApiException(res.Message)
                    { StatusCode = httpStatus, ErrorCode = res.Code };
        }

        protected override void HandleError(Exception error, string pos)
        {
            // API errors go directly to Failed, bypassing the base class's handling.
            if(error is ServerApiException) {
                Failed(error);
            } else {
                base.HandleError(error, pos);
            }
        }

        protected override Exception WrapException(Exception error)
        {
            // Already-classified errors are returned unchanged so they are not wrapped a second
            // time.
            if (error is ServerApiException || error is UserException) {
                return error;
            } else {
                var we = error as WebException;
                if (we != null) {
                    switch (we.Status) {
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.SendFailure:
                        case WebExceptionStatus.MessageLengthLimitExceeded:
                            return new ServerApiException(error) { ErrorCode = ServerErrorType.Network.ToString() };
                        case WebExceptionStatus.RequestCanceled:
                            // A cancellation counts as a timeout only when IsTimeout is set;
                            // otherwise it falls through to the checks below.
                            if (IsTimeout) {
                                return new ServerApiException(error) { ErrorCode = ServerErrorType.RequestTimeout.ToString() };
                            }
                            break;
                        case WebExceptionStatus.ReceiveFailure:
                        case WebExceptionStatus.PipelineFailure:
                        default:
                            break;
                    }
                    // Timeout and name-resolution statuses are compared against FrameworkBridge
                    // values instead of switch cases.
                    if (FrameworkBridge.WebErrorTimeout.Equals(we.Status)) {
                        return new ServerApiException(error) { ErrorCode = ServerErrorType.RequestTimeout.ToString() };
                    }
                    if (FrameworkBridge.WebErrorNameResolution.Equals(we.Status)) {
                        return new ServerApiException(error) { ErrorCode = ServerErrorType.Network.ToString() };
                    }
                }
                // Any remaining error becomes a network error when GetError finds a
                // SocketException or IOException; otherwise it becomes a plain ServerApiException
                // that wraps it.
                if (error.GetError<SocketException>() != null || error.GetError<IOException>() != null) {
                    return new ServerNetworkException(ServerErrorType.Network, error);
                } else {
                    return new ServerApiException(error);
                }
            }
        }
    }
}
