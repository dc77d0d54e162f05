/*
 * Server error vocabulary. Two interfaces let an error object carry details: a list of missing
 * pixnail ids, or a synced photo count against its limit. Most ServerErrorType values are five
 * digits, where the first three match an HTTP status and the last two pick a detail; for example,
 * 40311 is status 403 with detail 11 and 50001 is status 500 with detail 01. Unknown, Network and
 * RequestTimeout (0 to 2) fall outside this scheme.
 */
namespace Scene.Model.Server
{

    public interface IProvidesMissingPixnailIds
    {

        #region Fields & Properties

        System.Collections.Generic.IList<string> MissingPixnailIds { get; }

        #endregion

    }

    public interface IProvidesQuotaExceededDetail
    {

        #region Fields & Properties

        int SyncPhotoCount { get; }

        int SyncPhotoLimit { get; }

        #endregion

    }

    public enum ServerErrorType
    {

        Unknown = 0,
        Network = 1,
        RequestTimeout = 2,

        /* 400XX */

        BadRequest = 40000,
        EmailAlreadyUsed = 40001,
        InvalidPassword = 40002,
        PasswordDoesNotMatch = 40003,
        BulkRequestTooLarge = 40004,

        /* 401XX */

        Unauthorized = 40100,
        UserDeleted = 40101,
        DeviceUnauthorized = 40102,

        /// <summary>
        /// These two 401 codes sit at the top of the 401 range, at 98 and 99, instead of following
        /// on from 40102.
        /// </summary>
        AuthorizedUserDoesNotMatch = 40198,
        ReauthorizationRequired = 40199,

        /* 403XX */

        Forbidden = 40300,
        AlbumMemberNotEmpty = 40301,
        AlbumMemberWillBeEmpty = 40304,
        ObjectNotFound = 40305,
        InvalidPINNumber = 40306,
        ExpiredPINNumber = 40307,
        ClientAlreadyRegistered = 40309,
        ClientNotRegistered = 40310,
        QuotaExceeded = 40311,
        InvalidCursor = 40312,
        UserNotVerified = 40313,
        InvalidAlbumEventId = 40314,
        InvalidWebAlbumPassword = 40315,
        PhotobookUnsupportPixnail = 40316,
        ObjectFixed = 40317,
        ObjectUpdatedByOther = 40318,
        UnavailableObject = 40319,
        PriceUnmatch = 40320,
        LockedObject = 40321,
        PhotobookProductIdNotFound = 40322,
        InvalidIOSInAppPurchaseReceipt = 40323,
        LicenseeReferenceToken = 40324,
        ExpiredDeviceAuthToken = 40325,

        /* 404XX */

        NotFound = 40400,

        /* 410XX */

        Gone = 41000,
        ObsoleteMethod = 41001,
        ObsoleteVersion = 41002,

        /* 500XX */

        ExternalServerError = 50001,

        // Names the app uses for the codes above.
        UnknownError = Unknown,
        /// <summary>
        /// Each alias equals the code it names. A switch therefore cannot list an alias and its
        /// target as separate cases, and calling ToString on such a value may return either name.
        /// </summary>
        AccountIdIsNotExist = UserDeleted,
        ActivationCodeInvalid = LicenseeReferenceToken,
        DeviceError = BadRequest,
        DeviceNotOwned = Unauthorized,
        DeviceDeleted = ExpiredDeviceAuthToken,

    }
}
