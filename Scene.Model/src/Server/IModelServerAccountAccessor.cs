/*
 * Account operations on the model server. Every method takes an IServerContext and a TaskPriority
 * and returns an IRxAsyncOperation. Login and both registration methods yield an
 * RnAccountAuthorizationResult; GetAccount, RequestVerification and Verify yield an RnAccount.
 */
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Server.Values;
using Scene.Model.Values;

namespace Scene.Model.Server
{

    public interface IModelServerAccountAccessor
    {

        #region Common

        IRxAsyncOperation<RnAccount> GetAccount(IServerContext context, TaskPriority priority);

        IRxAsyncOperation<RnAccountAuthorizationResult> Login(
            IServerContext context, string username, string password, TaskPriority priority);

        IRxAsyncOperation<RnAccountAuthorizationResult> RegisterByIcon(
            IServerContext context, string name, int profileIcon, TaskPriority priority);

        IRxAsyncOperation<RnAccountAuthorizationResult> RegisterByDeviceTokenSecret(
            IServerContext context, string deviceAuthTokenSecret, TaskPriority priority);

        /// <summary>
        /// Birthday is passed as a string, not a DateTime, along with a Gender value and an
        /// advertisable flag.
        /// </summary>
        IRxAsyncOperation<RnAccount> RequestVerification(
            IServerContext context, string email, string password, Gender gender, string birthday, bool advertisable, TaskPriority priority);

        IRxAsyncOperation<RnAccount> Verify(IServerContext context, string pinNumber, TaskPriority priority);

        /// <summary>
        /// RnDeviceAuthTokenType defines only URL, so that is the only type that can be passed
        /// here.
        /// </summary>
        IRxAsyncOperation<RnDeviceAuthToken> CreateDeviceAuthToken(
            IServerContext context, RnDeviceAuthTokenType type, string machineName, TaskPriority priority);

        IRxAsyncOperation<RnInvitation> GetInvitation(IServerContext context, TaskPriority priority);

        #endregion

    }
}
