/*
 * The account as the UI sees it: read-only profile, status and quota values, with change
 * notification through INotifyPropertyChanged. Asynchronous operations log in, reauthorize,
 * register with a device token secret, reload the account and fetch a redirect token.
 */
using System;
using Zalritia.Common;
using Zalritia.Common.Async;
using Scene.Model.Values;

namespace Scene.Model.UI {
    public interface IUIAccount : IUIModelEntity, System.ComponentModel.INotifyPropertyChanged {
        int Id { get; }
        string ServerId { get; }
        bool IsAuthorized { get; }
        bool IsQuotaExceeded { get; }

        string LanguageCode { get; }
        string Name { get; }
        string Email { get; }
        DateTime? Birthday { get; }
        Gender Gender { get; }
        bool IsAdvertisable { get; }
        AccountStatus Status { get; }
        int TotalUploadedPhotoCount { get; }
        int SyncPhotoLimit { get; }
        bool IsQuotaLimited { get; }

        IRxAsyncOperation Login(string email, string password);
        IRxAsyncOperation Reauthorize(string email, string password);
        IRxAsyncOperation RegisterByDeviceTokenSecret(string deviceTokenSecret);
        IRxAsyncOperation Reload();

        IRxAsyncOperation<string> GetRedirectToken();
    }
}
