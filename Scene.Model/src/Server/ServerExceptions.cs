/*
 * Models errors from the server that are shown to the user. Each one carries a category
 * (ErrorType) and a status code (StatusCode), and subclasses cover protocol, not-found and
 * deleted-source-folder cases. IsRetriable first asks IsServiceUnavailable, which checks for the
 * network and unauthorized subclasses or a 5xx status. Only if that says no does it fall back to a
 * switch on ErrorType. Static factories build the quota-exceeded and account-deleted errors with
 * default statuses of 403 and 401. Wrap turns any exception into a
 * ServerSourceFolderDeletedException and keeps the category, message and status of a
 * ServerException it receives.
 */
using Scene.Resources;
using System;

namespace Scene.Model.Server
{
    // ユーザに表示すべきエラー
    [Serializable]
    public class ServerException : Zalritia.Common.UserException
    {
        /// <summary>
        /// Category that IsRetriable switches on. It is assigned by the constructors, and only this
        /// assembly or subclasses can change it later.
        /// </summary>
        public ServerErrorType ErrorType
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Stays 0 unless a factory, subclass constructor or caller sets it. A status of 0 never
        /// counts as a 5xx in IsServiceUnavailable.
        /// </summary>
        public int StatusCode
        {
            get;
            set;
        }

        /// <summary>
        /// Uses the generic server text and the Unknown category.
        /// </summary>
        public ServerException() : this(ServerErrorType.Unknown, ModelTexts.Server) 
        {
            this.ErrorType = ServerErrorType.Unknown;
        }

        /// <summary>
        /// Keeps the cause as the inner exception, with the generic server text and the Unknown
        /// category.
        /// </summary>
        public ServerException(Exception innerException) : this(ServerErrorType.Unknown, ModelTexts.Server, innerException) 
        {
            this.ErrorType = ServerErrorType.Unknown;
        }

        public ServerException(ServerErrorType type, String message) : base(message) 
        {
            this.ErrorType = type;
        }
        public ServerException(ServerErrorType type, String message, Exception innerException) : base(message, innerException) 
        {
            this.ErrorType = type;
        }

        /// <summary>
        /// Classifies an arbitrary exception, possibly null, by delegating to ServerUtil.
        /// </summary>
        public static ServerErrorType GetErrorType(Exception errorOrNull)
        {
            return ServerUtil.GetErrorType(errorOrNull);
        }

        /// <summary>
        /// When includeServerError is false, only the exception's runtime type matters and
        /// StatusCode is ignored.
        /// </summary>
        public bool IsServiceUnavailable(bool includeServerError)
        {
            if (this is ServerNetworkException || this is ServerUnauthorizedException)
            {
                return true;
            }
            // Integer division keeps only the hundreds digit, so 503 / 100 = 5 matches 500 / 100 =
            // 5 and any status from 500 to 599 qualifies. A status of 404 gives 4 and does not.
            if (includeServerError && this.StatusCode / 100 == 500 / 100)
            {
                return true;
            }            
            return false;
        }

        // リトライするべきか
        public bool IsRetriable
        {
            get
            {
                // This check comes first, so a 5xx status makes even a BadRequest-category error
                // retriable.
                if (IsServiceUnavailable(true))
                {
                    return true;
                }
                // Falls back to the category when the exception type and status did not already
                // decide.
                switch (ErrorType)
                {
                case ServerErrorType.Unknown:
                case ServerErrorType.Network:
                case ServerErrorType.RequestTimeout:
                {
                    return true;    // 一時的なエラー
                }
                case ServerErrorType.BadRequest:
                case ServerErrorType.EmailAlreadyUsed:
                case ServerErrorType.InvalidPassword:
                case ServerErrorType.PasswordDoesNotMatch:
                case ServerErrorType.BulkRequestTooLarge:
                {
                    return false;   // リクエストに問題がある危険
                }
                case ServerErrorType.Unauthorized:
                case ServerErrorType.ReauthorizationRequired:
                case ServerErrorType.AuthorizedUserDoesNotMatch:
                {
                    return true;    //セッション失効の問題はある
                }
                case ServerErrorType.UserDeleted:
                case ServerErrorType.DeviceUnauthorized:
                {
                    return false;   // リクエストがユーザまたはデバイスで拒否されている 
                }
                case ServerErrorType.Forbidden:
                case ServerErrorType.AlbumMemberNotEmpty:
                case ServerErrorType.AlbumMemberWillBeEmpty:
                case ServerErrorType.ObjectNotFound:
                case ServerErrorType.InvalidPINNumber:
                case ServerErrorType.ExpiredPINNumber:
                case ServerErrorType.ClientAlreadyRegistered:
                case ServerErrorType.ClientNotRegistered:
                case ServerErrorType.NotFound:
                case ServerErrorType.InvalidCursor:
                case ServerErrorType.UserNotVerified:
                case ServerErrorType.InvalidAlbumEventId:
                case ServerErrorType.InvalidWebAlbumPassword:
                case ServerErrorType.PhotobookUnsupportPixnail:
                case ServerErrorType.ObjectFixed:
                case ServerErrorType.ObjectUpdatedByOther:
                case ServerErrorType.UnavailableObject:
                case ServerErrorType.PriceUnmatch:
                case ServerErrorType.LockedObject:
                case ServerErrorType.PhotobookProductIdNotFound:
                case ServerErrorType.InvalidIOSInAppPurchaseReceipt:
                case ServerErrorType.LicenseeReferenceToken:
                case ServerErrorType.ExpiredDeviceAuthToken:    
                {
                    return false;   // ユーザまたはデバイスがポリシーを満たしていない
                }
                case ServerErrorType.QuotaExceeded:
                {
                    return true;    // クォータ超過も前提条件を満たしていないがサーバ容量は復帰可能性あり
                }                
                case ServerErrorType.Gone:
                case ServerErrorType.ObsoleteVersion:
                case ServerErrorType.ObsoleteMethod:
                {
                    return true;    // プロトコルエラーは再アップージレート後は有りえる
                }
                case ServerErrorType.ExternalServerError:
                {
                    return true;    // 外部サービスがリトライを要求するエラー 
                }
                // Categories not listed here are treated as retriable.
                default:
                {
                    return true;    // 未知のエラー
                }
                }
            }
        }        

        /// <summary>
        /// Uses status 403 and no inner exception.
        /// </summary>
        internal static ServerException CreateQuotaExceeded() 
        {
            return CreateQuotaExceeded(null, 403);
        }

        internal static ServerException CreateQuotaExceeded(Exception cause, int statusCode) 
        {
            // The inner-exception constructor is picked only when a cause is present.
            ServerException ex = cause == null ? new ServerException(ServerErrorType.QuotaExceeded, ModelTexts.Server_QuotaExceeded) : new ServerException(ServerErrorType.QuotaExceeded, ModelTexts.Server_QuotaExceeded, cause);
            ex.StatusCode = statusCode;
            return ex;
        }

        internal static ServerException CreateAccountDeleted()
        {
            // Uses status 401 and no inner exception.
            return CreateAccountDeleted(null, 401);
        }

        internal static ServerException CreateAccountDeleted(Exception cause, int statusCode)
        {
            ServerException ex = cause == null ? new ServerException(ServerErrorType.UserDeleted, ModelTexts.Server_AccountDeleted) : new ServerException(ServerErrorType.UserDeleted, ModelTexts.Server_AccountDeleted, cause);
            ex.StatusCode = statusCode;
            return ex;
        }

        /// <summary>
        /// Produces the ObsoleteVersion category with the protocol text, and leaves StatusCode at
        /// 0.
        /// </summary>
        internal static ServerException CreateClientObsolete()
        {
            return new ServerProtocolException();
        }
    }

    /// <summary>
    /// A not-found error specialised for deleted source folders. The public constructor inherits
    /// the NotFound category and the resource-not-found text.
    /// </summary>
    [Serializable]
    public class ServerSourceFolderDeletedException : ServerResourceNotFoundException
    {
        public ServerSourceFolderDeletedException() {}
        protected ServerSourceFolderDeletedException(ServerErrorType type, String message, Exception innerException) : base(type, message, innerException) {}

        /// <summary>
        /// Returns the same instance if it is already this type. A ServerException is rewrapped
        /// with its own category, message and status, and it becomes the inner exception.
        /// </summary>
        internal static ServerSourceFolderDeletedException Wrap(Exception error) 
        {
            ServerSourceFolderDeletedException x = error as ServerSourceFolderDeletedException;
            if (x != null)
            {
                return x; // そのまま
            }
            ServerException ex = error as ServerException;
            if (ex != null) 
            {
                x = new ServerSourceFolderDeletedException(ex.ErrorType, ex.Message, ex);
                x.StatusCode = ex.StatusCode;
                return x;
            }
            // Any other input becomes a NotFound error with status 0. A UserException keeps its
            // message, while other exceptions and null get the generic not-found text.
            return new ServerSourceFolderDeletedException(ServerErrorType.NotFound, error is Zalritia.Common.UserException ? error.Message : ModelTexts.Server_ResourceNotFound, error);
        }
    }
    
    /// <summary>
    /// Defaults to the ObsoleteVersion category. The four-argument constructor lets a caller pick a
    /// different category and status.
    /// </summary>
    [Serializable]
    public class ServerProtocolException : ServerException
    {
        public ServerProtocolException() : base(ServerErrorType.ObsoleteVersion, ModelTexts.Server_Protocol) {}      
        public ServerProtocolException(Exception error) : base(ServerErrorType.ObsoleteVersion, ModelTexts.Server_Protocol, error) {}
        public ServerProtocolException(ServerErrorType type, String message, int statusCode, Exception error) : base(type, message, error) 
        {
            this.StatusCode = statusCode;               
        }
    }

    [Serializable]
    public class ServerResourceNotFoundException : ServerException
    {
        /// <summary>
        /// Always uses the NotFound category and the resource-not-found text. Only the two-argument
        /// overload sets a status.
        /// </summary>
        public ServerResourceNotFoundException() : base(ServerErrorType.NotFound, ModelTexts.Server_ResourceNotFound) {}
        public ServerResourceNotFoundException(Exception error) : base(ServerErrorType.NotFound, ModelTexts.Server_ResourceNotFound, error) {}
        public ServerResourceNotFoundException(Exception error, int statusCode) : base(ServerErrorType.NotFound, ModelTexts.Server_ResourceNotFound, error) 
        {
            this.StatusCode = statusCode;
        }

        /// <summary>
        /// Lets subclasses such as ServerSourceFolderDeletedException supply their own category and
        /// message.
        /// </summary>
        protected ServerResourceNotFoundException(ServerErrorType type, String message, Exception innerException) : base(type, message, innerException) 
        {
        }
    }
}
