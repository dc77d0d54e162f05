/*
 * Sends account requests to the server: sign-in, registration, account settings, email
 * verification, device auth tokens and invitations. Each public method passes Host.Queue a
 * delegate to its virtual Core method, together with a label, the context, an auth flag and a
 * priority, so the request is built only when the host invokes that delegate. Each Core method
 * appends a path to Host.EndPointUrl, wraps it in a SceneServerRequest and starts it with either a
 * GET handler or a POST handler that carries form fields, decoding the JSON reply into the result
 * type. Login, token refresh and device-secret registration all post to /account/authorize and
 * differ only in grant_type and the credential fields sent with it.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Async;
using Scene.Model.Server.Async;
using Scene.Model.Server.Values;
using Scene.Model.Values;

namespace Scene.Model.Server.Api
{
    /// <summary>
    /// Every Core method is virtual, so a subclass can change how a single request is made while
    /// the public wrappers still do the queuing.
    /// </summary>
    public class ServerAccountApi : ServerApiBase, IModelServerAccountAccessor
    {
        public ServerAccountApi(IHost host)
            : base(host)
        { }

        #region GetAccount

        public IRxAsyncOperation<RnAccount> GetAccount(IServerContext context, TaskPriority priority)
        {
            // The queue flag and the request's requiresAuth are both true here, whereas Login and
            // the register calls pass false to both.
            return Host.Queue(() => GetAccountCore(context), "Account::GetAccount", context, true, priority);
        }

        protected virtual IRxAsyncOperation<RnAccount> GetAccountCore(IServerContext context)
        {
            string url = Host.EndPointUrl + "/account/setting";
            SceneServerRequest<RnAccount> request = new SceneServerRequest<RnAccount>(context, Host, new Uri(url), requiresAuth: true);
            return request.Begin(GetRequestHandler.Default, new JsonResponseHandler<RnAccount>());
        }

        #endregion

        #region RefreshToken

        /// <summary>
        /// No public queued method in this class wraps this one. It posts the context's stored
        /// RefreshToken with grant_type refresh_token to the same endpoint as Login, and its
        /// request is created with requiresAuth false.
        /// </summary>
        protected internal virtual IRxAsyncOperation<RnAccountAuthorizationResult> RefreshTokenCore(IServerContext context)
        {
            string url = Host.EndPointUrl + "/account/authorize";
            SceneServerRequest<RnAccountAuthorizationResult> request = new SceneServerRequest<RnAccountAuthorizationResult>(context, Host, new Uri(url), requiresAuth: false);
            Dictionary<string, string> param = new Dictionary<string, string>(2);
            param["refresh_token"] = context.RefreshToken;
            param["grant_type"] = "refresh_token";
            return request.Begin(new PostRequestHandler(param), new JsonResponseHandler<RnAccountAuthorizationResult>());
        }

        #endregion

        #region Login

        public IRxAsyncOperation<RnAccountAuthorizationResult> Login(IServerContext context, string username, string password, TaskPriority priority)
        {
            return Host.Queue(() => LoginCore(context, username, password), "Account::Login", context, false, priority);
        }

        /// <summary>
        /// Posts username, password and grant_type=password as form fields. RegisterByIconAndLogin
        /// also calls this method directly.
        /// </summary>
        protected virtual IRxAsyncOperation<RnAccountAuthorizationResult> LoginCore(IServerContext context, string username, string password)
        {
            string url = Host.EndPointUrl + "/account/authorize";
            SceneServerRequest<RnAccountAuthorizationResult> request = new SceneServerRequest<RnAccountAuthorizationResult>(context, Host, new Uri(url), requiresAuth: false);
            Dictionary<string, string> param = new Dictionary<string, string>(2);
            param["username"] = username;
            param["password"] = password;
            param["grant_type"] = "password";
            return request.Begin(new PostRequestHandler(param), new JsonResponseHandler<RnAccountAuthorizationResult>());
        }

        #endregion

        #region RegisterByDeviceTokenSecret

        public IRxAsyncOperation<RnAccountAuthorizationResult> RegisterByDeviceTokenSecret(
                IServerContext context, string deviceAuthTokenSecret, TaskPriority priority)
        {
            return Host.Queue(() => RegisterByDeviceTokenSecretCore(context, deviceAuthTokenSecret), "Account::RegisterByDeviceTokenSecret", context, false, priority);
        }

        /// <summary>
        /// Exchanges a device auth token secret for an authorization result by posting it with
        /// grant_type device_auth_token_secret to the same endpoint as Login.
        /// </summary>
        protected virtual IRxAsyncOperation<RnAccountAuthorizationResult> RegisterByDeviceTokenSecretCore(
                IServerContext context, string deviceAuthTokenSecret)
        {
            string url = Host.EndPointUrl + "/account/authorize";
            SceneServerRequest<RnAccountAuthorizationResult> request = new SceneServerRequest<RnAccountAuthorizationResult>(context, Host, new Uri(url), requiresAuth: false);
            Dictionary<string, string> param = new Dictionary<string, string>(2);
            param["device_auth_token_secret"] = deviceAuthTokenSecret;
            param["grant_type"] = "device_auth_token_secret";
            return request.Begin(new PostRequestHandler(param), new JsonResponseHandler<RnAccountAuthorizationResult>());
        }

        #endregion

        #region RegisterByIcon

        public IRxAsyncOperation<RnAccountAuthorizationResult> RegisterByIcon(
                IServerContext context, string name, int profileIcon, TaskPriority priority)
        {
            // The queued delegate runs the whole register-then-login chain, so both requests
            // belong to one queued item under the RegisterByIcon label.
            return Host.Queue(() => RegisterByIconAndLogin(context, name, profileIcon), "Account::RegisterByIcon", context, false, priority);
        }

        /// <summary>
        /// The returned operation ends with the login result, not the registration result. When
        /// RegisterByIconCore succeeds, the callback takes the AltUsername and AltPassword from its
        /// reply and attaches ret to LoginCore. LoginCore is called directly rather than through
        /// Login, so the login is not queued a second time.
        /// </summary>
        protected virtual IRxAsyncOperation<RnAccountAuthorizationResult> RegisterByIconAndLogin(
                IServerContext context, string name, int profileIcon)
        {
            DelegatingAsyncOperation<RnAccountAuthorizationResult> ret = new DelegatingAsyncOperation<RnAccountAuthorizationResult>();
            ret.AttachSucceeded(RegisterByIconCore(context, name, profileIcon),
                registered => ret.Attach(LoginCore(context, registered.AltUsername, registered.AltPassword)));

            return ret;
        }

        /// <summary>
        /// Posts the device id from Host and the caller's name and icon, plus the language and
        /// time-zone offset from the context. Numbers go through ToParameter, so an icon of 7 is
        /// sent as "7" whatever the current culture is.
        /// </summary>
        protected virtual IRxAsyncOperation<RnAccountRegistrationResult> RegisterByIconCore(
                IServerContext context, string name, int profileIcon)
        {
            string url = Host.EndPointUrl + "/account/register";
            SceneServerRequest<RnAccountRegistrationResult> request = new SceneServerRequest<RnAccountRegistrationResult>(context, Host, new Uri(url), requiresAuth: false);
            Dictionary<string, string> param = new Dictionary<string, string>(5);
            param["unique_device_id"] = Host.UniqueDeviceId;
            param["name"] = name;
            param["profile_icon"] = ToParameter(profileIcon);
            param["lang"] = context.LanguageCode;
            param["time_zone_offset"] = ToParameter(context.TimeZoneOffset);
            return request.Begin(new PostRequestHandler(param), new JsonResponseHandler<RnAccountRegistrationResult>());
        }

        #endregion

        #region RequestVerification

        public IRxAsyncOperation<RnAccount> RequestVerification(IServerContext context, string email, string password,
                Gender gender, string birthday, bool advertisable, TaskPriority priority)
        {
            return Host.Queue(
                () => RequestVerificationCore(context, email, password, gender, birthday, advertisable),
                "Account::RequestVerification", context, true, priority);
        }

        protected virtual IRxAsyncOperation<RnAccount> RequestVerificationCore(IServerContext context,
                string email, string password, Gender gender, string birthday, bool advertisable)
        {
            string url = Host.EndPointUrl + "/account/request_verification";
            SceneServerRequest<RnAccount> request = new SceneServerRequest<RnAccount>(context, Host, new Uri(url), requiresAuth: true);
            Dictionary<string, string> param = new Dictionary<string, string>(5);
            param["email"] = email;
            param["password"] = password;
            // Gender is converted by its ToServerValue extension and birthday is passed through
            // unchanged. The bool is sent as lowercase "true" or "false".
            param["gender"] = gender.ToServerValue();
            param["birthday"] = birthday;
            param["advertisable"] = ToParameter(advertisable);
            return request.Begin(new PostRequestHandler(param), new JsonResponseHandler<RnAccount>());
        }

        #endregion

        #region Verify

        public IRxAsyncOperation<RnAccount> Verify(IServerContext context, string pinNumber, TaskPriority priority)
        {
            return Host.Queue(() => VerifyCore(context, pinNumber), "Account::Verify", context, true, priority);
        }

        /// <summary>
        /// Posts only the PIN, as pin_number, with auth, and decodes the reply as an RnAccount.
        /// </summary>
        protected virtual IRxAsyncOperation<RnAccount> VerifyCore(IServerContext context, string pinNumber)
        {
            string url = Host.EndPointUrl + "/account/verify";
            SceneServerRequest<RnAccount> request = new SceneServerRequest<RnAccount>(context, Host, new Uri(url), requiresAuth: true);
            Dictionary<string, string> param = new Dictionary<string, string>(1);
            param["pin_number"] = pinNumber;
            return request.Begin(new PostRequestHandler(param), new JsonResponseHandler<RnAccount>());
        }

        #endregion

        #region CreateDeviceAuthToken

        public IRxAsyncOperation<RnDeviceAuthToken> CreateDeviceAuthToken(IServerContext context,
                RnDeviceAuthTokenType type, string machineName, TaskPriority priority)
        {
            // The queue label is Account::GetDeviceAuthToken, which is not the public method's
            // name.
            return Host.Queue(() => GetDeviceAuthTokenCore(context, type, machineName), "Account::GetDeviceAuthToken", context, true, priority);
        }

        protected virtual IRxAsyncOperation<RnDeviceAuthToken> GetDeviceAuthTokenCore(IServerContext context,
                RnDeviceAuthTokenType type, string machineName)
        {
            string url = Host.EndPointUrl + "/account/device_auth/token";
            SceneServerRequest<RnDeviceAuthToken> request = new SceneServerRequest<RnDeviceAuthToken>(context, Host, new Uri(url), requiresAuth: false);
            Dictionary<string, string> param = new Dictionary<string, string>(4);
            // client_type is always the Windows value. token_type is the enum member's name from
            // ToString, so renaming a member of RnDeviceAuthTokenType changes what is sent.
            param["client_type"] = ClientType.Windows.ToServerValue();
            param["hardware_model"] = Host.HardwareModel;
            param["name"] = machineName;
            param["token_type"] = type.ToString();
            return request.Begin(new PostRequestHandler(param), new JsonResponseHandler<RnDeviceAuthToken>());
        }

        #endregion

        #region GetInvitation

        public IRxAsyncOperation<RnInvitation> GetInvitation(IServerContext context, TaskPriority priority)
        {
            // This call is labelled Invitation::GetInvitation rather than Account, although it is
            // in this class and uses an /account path.
            return Host.Queue(() => GetInvitationCore(context), "Invitation::GetInvitation", context, true, priority);
        }

        protected virtual IRxAsyncOperation<RnInvitation> GetInvitationCore(IServerContext context)
        {
            string url = Host.EndPointUrl + "/account/invitation";
            SceneServerRequest<RnInvitation> request = new SceneServerRequest<RnInvitation>(context, Host, new Uri(url), requiresAuth: true);
            return request.Begin(GetRequestHandler.Default, new JsonResponseHandler<RnInvitation>());
        }

        #endregion
    }
}
