/*
 * Per-user server session state: the user and client server ids, an access token the caller can
 * replace, a refresh token changed only through the asynchronous SetRefreshToken, a language code
 * and a time-zone offset.
 */
using Zalritia.Common;

namespace Scene.Model.Server
{

    public interface IServerContext
    {

        #region Fields & Properties

        string UserServerId { get; }

        string ClientServerId { get; }

        string AccessToken { get; set; }

        string RefreshToken { get; }

        string LanguageCode { get ;}

        int TimeZoneOffset { get; }

        #endregion

        #region Operations

        IRxAsyncOperation SetRefreshToken(string newRefreshToken);

        #endregion

    }
}
