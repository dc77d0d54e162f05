/*
 * Runs every server call through one priority queue, wrapping each call in an executor that
 * refreshes the access token and reruns the call when an authenticated call fails with
 * Unauthorized. The constructor stores the host and builds the queue. It also builds the account,
 * sync, photo and internal API objects around a shared ApiHost that routes their requests back
 * into Queue, and then starts watching network availability. Concurrent refreshes for the same
 * refresh token share one RefreshTokenOp. HandleError turns every failure into a ServerException
 * and limits host callbacks and warning logs per error kind to roughly one per 600000 ms.
 * NetworkChecker aborts queued work when the network stays unavailable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using Scene.Model.Server.Api;
using Scene.Model.Server.Async;
using Scene.Model.Server.Values;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Values;

namespace Scene.Model.Server
{
    public class ServerService : IServerService, IModelServerAccessor
    {
        /// <summary>
        /// Supplies device and client details, the endpoint, network state with its change event,
        /// and the queue's thread count. It also has the callbacks HandleError invokes for an
        /// obsolete client, a deleted account, a network error and an unregistered client.
        /// </summary>
        public interface IHost
        {
            string UniqueDeviceId { get; }
            string ClientVersion { get; }
            string HardwareModel { get; }
            string OSVersion { get; }
            string LicenseeType { get; }
            void OnClientObsolete();
            void OnAccountDeleted();
            void OnNetworkError();
            void CheckClientDeleted();
            string EndPointUrl { get; }
            NetworkAvailability NetworkAvailability { get; }
            event Action NetworkAvailabilityChanged;
            int MaxServerThreads { get; }
        }

        public ServerService(IHost host)
        {
            if (host == null) throw new ArgumentNullException("host");
            // ApiHost only stores this service and reads Host on each property access, so creating
            // it before Host is set does no harm.
            _apiHost = new ApiHost(this);

            // Stores the host atomically; the "initialized" error is raised only if Host already
            // holds a value.
            if (Interlocked.CompareExchange(ref Host, host, null) != null)
                throw new InvalidOperationException("initialized");

            // The queue is sized from the host's MaxServerThreads.
            _queue = new AsyncOperationQueue(host.MaxServerThreads);
            _account = new ServerAccountApi(_apiHost);
            _sync = new ServerSyncApi(_apiHost);
            _photo = new ServerPhotoApi(_apiHost);
            _internal = new ServerInternalApi(_apiHost);

            // Attach subscribes to NetworkAvailabilityChanged; Shutdown calls Detach to undo it.
            _networkChecker = new NetworkChecker(this);
            _networkChecker.Attach();

            // DefaultUserAgent is static, so the most recently constructed service sets it for the
            // whole process.
            initUserAgent(host.ClientVersion, host.OSVersion);
        }

        /// <summary>
        /// A parsable OS version is cut to Major.Minor, e.g. "10.0.19045" becomes "10.0"; an
        /// unparsable one is used as given.
        /// </summary>
        private static void initUserAgent(string clientVer, string osVer)
        {
            var c = System.Globalization.CultureInfo.InvariantCulture;
            try {
                Version ver;
                if (Version.TryParse(osVer, out ver))
                    //Revision is OS's patch level
                    osVer = ver.Major.ToString(c) + "." + ver.Minor.ToString(c);
            } catch { }

            // With client "2.1" and OS "10.0" this gives "Scene Connect/2.1 (Windows NT 10.0)".
            ServerUtil.DefaultUserAgent =
                string.Format(c, "Scene Connect/{0} (Windows NT {1})", clientVer, osVer);
        }

        /// <summary>
        /// Stops web requests, stops watching the network, cancels queued work, then aborts and
        /// cancels every pending refresh.
        /// </summary>
        public void Shutdown()
        {
            WebAsyncRequestBase.Shutdown();
            _networkChecker.Detach();
            _queue.CancelAll(true);
            // The pending refreshes are copied under the lock, so the loop neither holds the lock
            // nor enumerates the dictionary while the Completed handlers from RefreshAccessToken
            // remove entries.
            RefreshTokenOp[] ops;
            lock (_refreshAcessTokenOps)
                ops = _refreshAcessTokenOps.Values.ToArray();
            foreach (var op in ops) {
                op.Operation.Abort();
                op.Operation.Canceled();
            }
            WebAsyncRequestBase.Shutdown();
        }

        /// <summary>
        /// Raises the queue's minimum priority; Resume sets it back to Low.
        /// </summary>
        public void Suspend(TaskPriority minPriority)
        {
            _queue.MinPriority = minPriority;
        }

        public void Resume()
        {
            _queue.MinPriority = TaskPriority.Low;
        }

        public NetworkAvailability NetworkAvailability
        {
            get { return Host.NetworkAvailability; }
        }

        public IModelServerAccessor ModelAccessor { get { return this; } }

        #region operations & api
        /// <summary>
        /// Ignores waitMillis and reports true once the synchronous Shutdown returns.
        /// </summary>
        bool IServerService.Shutdown(long waitMillis)
        {
            Shutdown();
            return true;
        }

        IModelServerAccountAccessor IModelServerAccessor.Account
        {
            get { return _account; }
        }

        IModelServerSyncAccessor IModelServerAccessor.Sync
        {
            get { return _sync; }
        }

        IModelServerPhotoAccessor IModelServerAccessor.Photo
        {
            get { return _photo; }
        }

        IModelServerInternalAccessor IModelServerAccessor.Internal
        {
            get { return _internal; }
        }

        public IRxAsyncOperation<long> DownloadFile(string url, IOutputFileRef output, Func<long, bool> downloaded, TaskPriority priority)
        {
            if (url == null) throw new ArgumentNullException("url");
            if (output == null) throw new ArgumentNullException("output");

            // Queued with no context and requiresAuth false, so a failure goes straight to
            // HandleError with no token refresh.
            return Queue(() => DownloadFileCore(url, output, downloaded), "Internal::DownloadFile", null, false, priority);
        }

        protected virtual IRxAsyncOperation<long> DownloadFileCore(string url, IOutputFileRef output, Func<long, bool> downloaded)
        {
            // The Uri is built inside the queued lambda, so a malformed url fails when the queue
            // starts the operation, not when DownloadFile is called.
            var request = new HttpAsyncRequest<long>(new Uri(url));
            return request.Begin(GetRequestHandler.Default, new FileResponseHandler(output, downloaded));
        }

        #endregion

        #region operation manipulation

        /// <summary>
        /// Each call gets its own AuthExecutor, so retry counts are per operation. requiresAuth
        /// allows three token refreshes, while the NoAuthRetry sentinel turns refreshing off.
        /// </summary>
        protected virtual IRxAsyncOperation<T> Queue<T>(Func<IRxAsyncOperation<T>> operation, string name, IServerContext context, bool requiresAuth, TaskPriority priority)
        {
            var handler = new AuthExecutor<T>(this, operation, name, context, requiresAuth ? 3 : NoAuthRetry);
            return _queue.Queue<T>(handler.Begin, priority);
        }
        /// <summary>
        /// Sentinel compared by equality; counting down from 3 can never reach int.MinValue.
        /// </summary>
        private const int NoAuthRetry = int.MinValue;

        /// <summary>
        /// A synthetic 401 whose ErrorCode is the numeric value of ReauthorizationRequired, so
        /// ServerUtil.GetErrorType maps it back to that type.
        /// </summary>
        private static ServerApiException createReauthRequiredError()
        {
            return new ServerApiException(Resources.ModelTexts.Server_Unauthorized) {
                StatusCode = 401,
				ErrorCode = ((int)ServerErrorType.ReauthorizationRequired).ToString(System.Globalization.CultureInfo.InvariantCulture),
                };
        }

        /// <summary>
        /// Concurrent callers holding the same refresh token receive the same pending operation,
        /// keyed by the token string.
        /// </summary>
        protected virtual IRxAsyncOperation RefreshAccessToken(IServerContext context)
        {
            RefreshTokenOp op;
            // Without a refresh token no request is sent; the caller gets an operation that has
            // already failed with the reauthorization error.
            if (context == null || context.RefreshToken == null) {
                return CompletedOperation<object>.Failed(createReauthRequiredError());
            }

            // The stale access token is cleared even when an existing refresh is joined below.
            context.AccessToken = null;
            // Captured now because a successful refresh stores a new refresh token, and removal
            // must use the original key.
            var refreshToken = context.RefreshToken;
            lock (_refreshAcessTokenOps) {
                if (_refreshAcessTokenOps.TryGetValue(refreshToken, out op))
                    return op.Operation;

                op = new RefreshTokenOp(this, context, 3);
                _refreshAcessTokenOps[refreshToken] = op;
            }

            // The first attempt starts outside the lock; the op was built with 3 further attempts
            // for failures other than Unauthorized.
            op.Retry();
            op.Operation.Completed += () => {
                lock (_refreshAcessTokenOps) {
                    RefreshTokenOp o;
                    // Removes the entry only if it still maps to this op, so a newer refresh
                    // stored under the same token is left in place.
                    if (_refreshAcessTokenOps.TryGetValue(refreshToken, out o) && o == op) {
                        _refreshAcessTokenOps.Remove(refreshToken);
                    }
                }
            };

            Log.Info("Refresh AccessToken starting.");
            return op.Operation;
        }

        /// <summary>
        /// An existing ServerException passes through unchanged, and any other non-API exception is
        /// wrapped as a generic ServerException. A ServerApiException is classified by GetErrorType
        /// into a specific subclass, and its type and status code are copied onto that subclass.
        /// </summary>
        protected virtual ServerException HandleError(Exception error, string pos, IServerContext context, bool requiresAuth)
        {
            var ex = error as ServerException;
            if (ex != null) {
                LogUtil.Debug(Log, ex, "Network error at {0}.", pos);
                return ex;
            }

            var apiError = error as ServerApiException;
            if (apiError == null) {
                LogUtil.Warn(Log, error, "Server unknown error at {0}", pos);
                return new ServerException(error);
            }

            var type = ServerUtil.GetErrorType(apiError);

            ServerException se = null;
            // loggable chooses Warn over Info; each throttled branch clears it when the same kind
            // was reported within LogInterval.
            var loggable = true;
            switch (type) {
            case ServerErrorType.Network:
            case ServerErrorType.RequestTimeout:
                se = new ServerNetworkException(error);
                var now1 = RxTypeUtil.JavaTimeNow;
                // Throttled regardless of requiresAuth, e.g. errors at t=0 and t=300000 ms call
                // OnNetworkError only once, and the next call needs t greater than 600000.
                if (now1 - _lastRequestTimeoutLogged > LogInterval)
                {
                    Host.OnNetworkError();
                    Interlocked.Exchange(ref _lastRequestTimeoutLogged, now1);
                }
                else
                    loggable = false;
                break;
            case ServerErrorType.Unauthorized:
            case ServerErrorType.ReauthorizationRequired:
            case ServerErrorType.AuthorizedUserDoesNotMatch:
                // The stored refresh token is dropped only for authenticated calls that have a
                // context.
                if (requiresAuth && context != null)
                    context.SetRefreshToken(null);
                if (type == ServerErrorType.AuthorizedUserDoesNotMatch) {
                    se = new ServerUnauthorizedException(type, Resources.ModelTexts.Server_AuthorizedUserDoesNotMatch, error);
                } else {
                    se = new ServerUnauthorizedException(error);
                }
                var now = RxTypeUtil.JavaTimeNow;
                // Only authenticated calls update this throttle; unauthenticated auth errors are
                // always logged at Info.
                if (requiresAuth && now - _lastUnauthorizedLogged > LogInterval) {
                    Interlocked.Exchange(ref _lastUnauthorizedLogged, now);
                } else {
                    loggable = false;
                }
                break;
            case ServerErrorType.UserDeleted:
                se = ServerException.CreateAccountDeleted(apiError, apiError.StatusCode);
                var now2 = RxTypeUtil.JavaTimeNow;
                // OnAccountDeleted fires only for authenticated calls, and at most once per
                // window.
                if (requiresAuth && now2 - _lastAccountDeletedLogged > LogInterval)
                {
                    Host.OnAccountDeleted();
                    Interlocked.Exchange(ref _lastAccountDeletedLogged, now2);
                }
                else {
                    loggable = false;
                }
                break;
            // No specific exception is built here, so the generic ServerException below is used;
            // CheckClientDeleted follows the same authenticated-only throttle.
            case ServerErrorType.ClientNotRegistered:
                var now3 = RxTypeUtil.JavaTimeNow;
                if (requiresAuth && now3 - _lastClientDeletedLogged > LogInterval) {
                    Host.CheckClientDeleted();
                    Interlocked.Exchange(ref _lastClientDeletedLogged, now3);
                } else {
                    loggable = false;
                }
                break;
            // Never throttled and never logged as a warning.
            case ServerErrorType.NotFound:
                se = new ServerResourceNotFoundException(error);
                loggable = false;
                break;
            case ServerErrorType.Gone:
            case ServerErrorType.ObsoleteVersion:
            case ServerErrorType.ObsoleteMethod:
                se = new ServerProtocolException(error);
                var now4 = RxTypeUtil.JavaTimeNow;
                // The obsolete-client callback is throttled without regard to requiresAuth.
                if (now4 - _lastObsoleteLogged > LogInterval) {
                    Host.OnClientObsolete();
                    Interlocked.Exchange(ref _lastObsoleteLogged, now4);
                } else {
                    loggable = false;
                }
                break;
            // There is no host callback for quota errors; only the warning log is throttled.
            case ServerErrorType.QuotaExceeded:
                se = ServerException.CreateQuotaExceeded(apiError, apiError.StatusCode);
                var now5 = RxTypeUtil.JavaTimeNow;
                if (now5 - _lastQuotaExceededLogged > LogInterval) {
                    Interlocked.Exchange(ref _lastQuotaExceededLogged, now5);
                } else {
                    loggable = false;
                }
                break;
            }

            if (se == null) {
                se = new ServerException(error);
            }
            // Overwritten after construction, so a RequestTimeout wrapped in
            // ServerNetworkException reports RequestTimeout rather than Network.
            se.ErrorType = type;
            se.StatusCode = apiError.StatusCode;

            if (loggable)
            {
                LogUtil.Warn(Log, error, "API error at {0}, type={1}, code={2}, status={3}, message={4}", pos, type, apiError.ErrorCode, apiError.StatusCode, apiError.Message);
            }
            else {
                Log.Info("API error at {0}, type={1}, code={2}, status={3}, message={4}", pos, type, apiError.ErrorCode, apiError.StatusCode, apiError.Message);
            }
            return se;
        }

        /// <summary>
        /// One shared token refresh: Retry sends a refresh request through the account API, and
        /// OnCompleted decides whether to succeed, retry or fail the shared Operation.
        /// </summary>
        class RefreshTokenOp
        {
            /// <summary>
            /// Shared by every caller that joined this refresh in RefreshAccessToken; Shutdown
            /// aborts and cancels it.
            /// </summary>
            public readonly UncancelableDelegatingAsyncOperation<RnAccountAuthorizationResult> Operation;
            private IServerContext _context;
            private ServerService _owner;
            private int _retry;

            public RefreshTokenOp(ServerService owner, IServerContext context, int retry)
            {
                this.Operation = new UncancelableDelegatingAsyncOperation<RnAccountAuthorizationResult>(false);
                _owner = owner;
                _retry = retry;
                _context = context;
            }

            public void Retry()
            {
                // The refresh token may have been cleared since this op was created; in that case
                // the op fails with no request.
                if (_context.RefreshToken == null)
                {
                    Operation.Failed(createReauthRequiredError());
                    return;
                }

                var op = _owner._account.RefreshTokenCore(_context);
                // Each retry attaches a new request to the same Operation.
                Operation.AttachCompleted(op, OnCompleted);
            }

            protected void OnCompleted(IRxAsyncOperation<RnAccountAuthorizationResult> op)
            {
                switch (op.Status) {
                case AsyncOperationStatus.Succeeded: {
                        Log.Info("Refresh AccessToken succeeded.");
                        // A refresh that returns a different user than the context's is rejected
                        // as a 401 tagged AuthorizedUserDoesNotMatch, which HandleError turns into
                        // a ServerUnauthorizedException with its own message.
                        if (!string.Equals(_context.UserServerId, op.Result.UserId, StringComparison.Ordinal))
                        {
                            Operation.Failed(new ServerApiException(Resources.ModelTexts.Server_Unauthorized)
                            {
                                StatusCode = 401,
								ErrorCode = ((int)ServerErrorType.AuthorizedUserDoesNotMatch).ToString(System.Globalization.CultureInfo.InvariantCulture),
                            });
                            break;
                        }

                        // The new access token is set at once, but the callers are released only
                        // after the new refresh token is saved; a failed save is logged and still
                        // counts as success.
                        _context.AccessToken = op.Result.AccessToken;
                        var saveOp = _context.SetRefreshToken(op.Result.RefreshToken);
                        saveOp.Completed += () => {
                            Log.Debug("Save refresh token completed. status={0}", saveOp.Status);
                            if (saveOp.Status == AsyncOperationStatus.Failed)
                                LogUtil.Warn(Log, saveOp.Error, "Failed to save refresh token.");
                            Operation.Succeeded(op.Result);
                        };
                        break; }
                case AsyncOperationStatus.Failed: {
                        LogUtil.Info(Log, op.Error,  "Refresh AccessToken failed.");
                        // On Unauthorized the refresh token is cleared, and once that save
                        // completes the callers get the reauthorization error instead of the raw
                        // failure.
                        if (ServerUtil.GetErrorType(op.Error) == ServerErrorType.Unauthorized) {
                            var saveOp = _context.SetRefreshToken(null);
                            saveOp.Completed += () => {
                                Log.Debug("Reset refresh token completed. status={0}", saveOp.Status);
                                if (saveOp.Status == AsyncOperationStatus.Failed)
                                    LogUtil.Warn(Log, saveOp.Error,  "Failed to reset refresh token.");
                                Operation.Failed(createReauthRequiredError());
                            };
                            break;
                        } else {
                            // Other failures retry while the counter stays non-negative: starting
                            // at 3 it drops to 2, 1 and 0, giving four requests in all before
                            // HandleError runs.
                            if (Interlocked.Decrement(ref _retry) >= 0) {
                                Retry();
                                break;
                            }
                        }
                        // With requiresAuth false, HandleError skips token clearing and the
                        // account-deleted and client-deleted callbacks for this failure.
                        Operation.Failed(_owner.HandleError(op.Error, "RefreshToken", _context, false));
                        break; }
                // Any status other than success or failure cancels the shared operation.
                default:
                    Operation.Canceled();
                    break;
                }
            }

        }

        /// <summary>
        /// Runs one queued operation and, when an authenticated call fails with Unauthorized,
        /// refreshes the token and runs the factory again. The same DelegatingAsyncOperation is
        /// handed to the queue and reused across reruns, so the caller sees a single result.
        /// </summary>
        class AuthExecutor<T>
        {
            readonly DelegatingAsyncOperation<T> _operation;
            readonly IServerContext _context;
            readonly ServerService _owner;
            readonly Func<IRxAsyncOperation<T>> _factory;
            string _name;
            int _retry;

            public AuthExecutor(ServerService owner, Func<IRxAsyncOperation<T>> factory, string name, IServerContext context, int retry)
            {
                _operation = new DelegatingAsyncOperation<T>();
                _owner = owner;
                _factory = factory;
                _context = context;
                _name = name;
                _retry = retry;
            }

            public IRxAsyncOperation<T> Begin()
            {
                // Each call builds a new attempt from the factory and attaches it to the same
                // _operation; OnReauthCompleted calls Begin again after a successful refresh.
                var op0 = _factory();
                _operation.AttachCompleted(op0, OnCompleted);
                return _operation;
            }

            protected void OnCompleted(IRxAsyncOperation<T> op)
            {
                switch (op.Status) {
                case AsyncOperationStatus.Succeeded:
                    _operation.Succeeded(op.Result);
                    break;
                case AsyncOperationStatus.Failed:
                    // Unauthenticated calls never refresh; their error is reported with
                    // requiresAuth false.
                    if (_retry == NoAuthRetry) {
                        _operation.Failed(_owner.HandleError(op.Error, _name, _context, false));
                        break;
                    }
                    // Only Unauthorized triggers a refresh, and ReauthorizationRequired does not.
                    // With _retry at 3, a call reruns up to three times, and a fourth Unauthorized
                    // failure goes to HandleError.
                    if (ServerUtil.GetErrorType(op.Error) == ServerErrorType.Unauthorized && Interlocked.Decrement(ref _retry) >= 0) {
                        Reauth();
                    } else {
                        _operation.Failed(_owner.HandleError(op.Error, _name, _context, true));
                    }
                    break;
                default:
                    _operation.Canceled();
                    break;
                }
            }

            protected void Reauth()
            {
				// With no refresh token the call fails at once with the reauthorization error,
				// which HandleError classifies as ReauthorizationRequired.
				if (_context.RefreshToken == null) {
					_operation.Failed(_owner.HandleError(createReauthRequiredError(), _name, _context, true));
					return;
				}

                // Joins or starts the shared refresh for this context's token; the rerun waits for
                // its Completed event.
                var op = _owner.RefreshAccessToken(_context);
                op.Completed += () => {
                    OnReauthCompleted(op);
                };
            }

            protected void OnReauthCompleted(IRxAsyncOperation op)
            {
                switch (op.Status) {
                case AsyncOperationStatus.Succeeded:
                    Begin();
                    break;
                case AsyncOperationStatus.Failed:
                    _operation.Failed(_owner.HandleError(op.Error, _name, _context, true));
                    break;
                // If the shared refresh ended neither in success nor in failure (Shutdown cancels
                // it, for example), this executor cancels only when its own operation is being
                // canceled; otherwise the caller gets the reauthorization error.
                default:
                    if (_operation.IsCanceling)
                        _operation.Canceled();
                    else {
                        _operation.Failed(_owner.HandleError(createReauthRequiredError(), _name, _context, true));
                    }
                    break;
                }
            }
        }

        #endregion

        #region internal

        private readonly ApiHost _apiHost;

        /// <summary>
        /// Handed to the API objects in place of the service. Its properties read the host on each
        /// access, and Queue forwards to the service, so every API request gets the auth-retry
        /// wrapper.
        /// </summary>
        class ApiHost : ServerApiBase.IHost, IServerClientEnv, ServerInternalApi.IInternalHost
        {
            private readonly ServerService _owner;
            public ApiHost(ServerService owner)
            {
                _owner = owner;
            }

            public string EndPointUrl
            {
                get { return _owner.Host.EndPointUrl; }
            }

            public string UniqueDeviceId
            {
                get { return _owner.Host.UniqueDeviceId; }
            }

            public string ClientVersion
            {
                get { return _owner.Host.ClientVersion; }
            }

            public string HardwareModel
            {
                get { return _owner.Host.HardwareModel; }
            }

            public string OSVersion
            {
                get { return _owner.Host.OSVersion; }
            }

            public string LicenseeType
            {
                get { return _owner.Host.LicenseeType; }
            }

            public IRxAsyncOperation<T> Queue<T>(Func<IRxAsyncOperation<T>> operation, string name, IServerContext context, bool requiresAuth, TaskPriority priority)
            {
                return _owner.Queue<T>(operation, name, context, requiresAuth, priority);
            }
        }

        private readonly IHost Host;
        private readonly AsyncOperationQueue _queue;
        private readonly ServerAccountApi _account;
        private readonly ServerSyncApi _sync;
        private readonly ServerPhotoApi _photo;
        private readonly ServerInternalApi _internal;
        private readonly NetworkChecker _networkChecker;
        /// <summary>
        /// Pending refreshes keyed by refresh token string; each access locks the dictionary
        /// itself.
        /// </summary>
        IDictionary<string, RefreshTokenOp> _refreshAcessTokenOps = new Dictionary<string, RefreshTokenOp>();

        /// <summary>
        /// Once the network has stayed unavailable past NetworkErrorTimeout, aborts queued
        /// operations with ServerNetworkException. A timer repeats the abort until the queue is
        /// empty, the network returns, or the retry limit is exceeded.
        /// </summary>
        class NetworkChecker
        {
            /// <summary>
            /// In milliseconds: this is both the outage age that triggers aborting and the timer's
            /// first delay, after which the timer repeats every ErrorAbortRetryInterval.
            /// </summary>
            private const int NetworkErrorTimeout = 30000;
            private const int ErrorAbortRetryInterval = 5000;
            /// <summary>
            /// Aborting stops once more than 60 attempts have been made, roughly 30 s plus 60 × 5 s
            /// of continuous outage.
            /// </summary>
            private const int MaxErrorAbortRetry = 60;
            private readonly ServerService _owner;

            public NetworkChecker(ServerService owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Millisecond timestamp of the first unavailable report, where 0 means no outage;
            /// these three fields are guarded by lock(this).
            /// </summary>
            long _unavailableStart;
            int _numRetry;
            Timer _errorAbortTimer;

            public void Attach()
            {
                _owner.Host.NetworkAvailabilityChanged += onAvailabilityChanged;
            }

            public void Detach()
            {
                _owner.Host.NetworkAvailabilityChanged -= onAvailabilityChanged;
                // Resetting under the lock makes a pending timer callback see a null timer and
                // return.
                lock (this) {
                    _unavailableStart = 0;
                    _numRetry = 0;
                    _errorAbortTimer = RxTypeUtil.SafeDispose(_errorAbortTimer);
                }
            }

            protected bool IsAvailable
            {
                get { return _owner.Host.NetworkAvailability != NetworkAvailability.None; }
            }

            protected virtual void onAvailabilityChanged()
            {
                // Availability is read before taking the lock, so the host is not queried while
                // the lock is held.
                var available = IsAvailable;
                lock (this) {
                    unsafeUpdate(available);
                }
            }

            /// <summary>
            /// The caller must hold lock(this).
            /// </summary>
            private void unsafeUpdate(bool available)
            {
                if (available) {
                    // A returning network stops the timer and ends the outage; an available report
                    // with no outage in progress only disposes any timer.
                    _errorAbortTimer = RxTypeUtil.SafeDispose(_errorAbortTimer);
                    if (_unavailableStart > 0) {
                        Log.Debug("Network available. and cancel timer");
                        _unavailableStart = 0;
                        _numRetry = 0;
                        return;
                    }
                } else {
                    // The timer stops once aborting is finished or given up. _unavailableStart is
                    // kept, so a later unavailable report continues the same outage and aborts
                    // again at once.
                    if (unsafeHandleNetworkError()) {
                        //stop timer
                        _errorAbortTimer = RxTypeUtil.SafeDispose(_errorAbortTimer);
                        return;
                    }

                    // Only one timer exists at a time; each tick rechecks availability and runs
                    // this same update.
                    if (_errorAbortTimer == null) {
                        _errorAbortTimer = new Timer(obj => {
                            bool avail;
                            lock (this) {
                                // A callback that was already running when the timer was disposed
                                // sees null and does nothing.
                                if (_errorAbortTimer == null)
                                    return; //racing
                            }

                            avail = IsAvailable;
                            lock (this) {
                                unsafeUpdate(avail);
                            }
                        }, null, NetworkErrorTimeout, ErrorAbortRetryInterval);
                    }
                }
            }

            /// <summary>
            /// The caller holds the lock. Returns true when the timer should stop, that is, when
            /// the queue is empty after aborting or the retry limit is exceeded.
            /// </summary>
            private bool unsafeHandleNetworkError()
            {
                var now = RxTypeUtil.JavaTimeNow;
                // The first unavailable report only records the start time.
                if (_unavailableStart == 0) {
                    _unavailableStart = now;
                    return false;
                }

                var TimeDiff = now - _unavailableStart;
                if (TimeDiff > NetworkErrorTimeout) {
                    // Only the first five abort attempts are logged at Info.
                    if (_numRetry < 5) {
                        Log.Info("Network unavailable more than {0} sec. so abort", TimeDiff / 1000);
                    }

                    var queue = _owner._queue;
                    queue.Abort(new ServerNetworkException());
                    // Web requests are aborted only if operations remain after the queue abort.
                    if (queue.TotalOperations>0) {
                        WebAsyncRequestBase.AbortAll();
                    }

                    _numRetry++;
                    if (queue.TotalOperations == 0) {
                        Log.Info("Network unavailable and aborted.");
                        return true;
                    }
                    if (_numRetry > MaxErrorAbortRetry) {
                        Log.Warn("Network unavailable more than {0} sec. so and give up", TimeDiff / 1000);
                        return true;
                    }
                }

                return false;
            }
        }

        #region common protocol

        /// <summary>
        /// Timestamps of the last report per error kind, on the same millisecond clock as
        /// JavaTimeNow; LogInterval is 600000 ms, which is ten minutes.
        /// </summary>
        private long _lastUnauthorizedLogged;
        private long _lastRequestTimeoutLogged;
        private long _lastObsoleteLogged;
        private long _lastAccountDeletedLogged;
        private long _lastClientDeletedLogged;
        private long _lastQuotaExceededLogged;
        private const long LogInterval = 1000 * 600;

        #endregion

        private static ILogger _log;
        internal static ILogger Log
        {
            get
            {
                // If two threads race, CompareExchange keeps the first logger, and both return the
                // stored one.
                if (_log == null)
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(ServerService)), null);
                return _log;
            }
        }

        #endregion
    }
}
