/*
 * The local client as the UI sees it. UILanguage lists the selectable languages, each carrying its
 * language tag in an EnumName attribute, and ToCode reads that tag back. IUILocalClient exposes
 * version and update state, sync state, photo counts, language and autorun settings and the import
 * sources. It also offers asynchronous operations to change these.
 */
using System;
using Zalritia.Common;
using Zalritia.Common.Async;
using Scene.Model.Values;
using Scene.Model.Values.Requests;

namespace Scene.Model.UI {
    /// <summary>
    /// Auto and PreferedLanguage equal Default (0), and Chinese_China and Chinese_Taiwan equal
    /// ChineseChina and ChineseTaiwan, so each alias is the same value as the name it mirrors.
    /// </summary>
    public enum UILanguage {
        [Zalritia.Common.Util.EnumName("")]
        Default,
        [Zalritia.Common.Util.EnumName("en")]
        English,
        [Zalritia.Common.Util.EnumName("es")]
        Spanish,
        [Zalritia.Common.Util.EnumName("ja")]
        Japanese,
        [Zalritia.Common.Util.EnumName("ko")]
        Korean,
        [Zalritia.Common.Util.EnumName("pt")]
        Portuguese,
        [Zalritia.Common.Util.EnumName("zh-CN")]
        ChineseChina,
        [Zalritia.Common.Util.EnumName("zh-TW")]
        ChineseTaiwan,

        /// <summary>
        /// No language chosen yet (a selection before it is set); it is never stored.
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// Other names the UI uses for the values above.
        /// </summary>
        Auto = Default,
        PreferedLanguage = Default,
        Chinese_China = ChineseChina,
        Chinese_Taiwan = ChineseTaiwan,
    }

    public static class UILanguageExtensions {
        /// <summary>
        /// Returns the language tag in the value's EnumName attribute ("en", "zh-CN"; "" for
        /// Default/Auto).
        /// </summary>
        public static string ToCode(this UILanguage lang) {
            // Example: Chinese_Taiwan is the same value as ChineseTaiwan, so it gives "zh-TW".
            return Zalritia.Common.Util.RxTypeUtil.GetEnumName(lang);
        }
    }

    public interface IUILocalClient : IUIModelEntity, System.ComponentModel.INotifyPropertyChanged {
        int Id { get; }
        string Name { get; }
        ClientType Type { get; }
        bool IsLocal { get; }

        bool IsUpdateAvailable { get; }
        bool IsClientObsolete { get; }

        bool IsSynchronizing { get; }

        string CurrentVersion { get; }
        string LatestVersion { get; }

        UILanguage UILanguage { get; }
        bool IsAutoRun { get; }

        ClientCheckUpdateResult LastCheckUpdateResult { get; }

        int PreparingPhotoCount { get; }

        int PopulatedPhotoCount { get; }
        int UploadedPhotoCount { get; }
        int TotalPhotoCount { get; }

        /// <summary>
        /// Typed as a read-only observable list, so the UI can bind to it; this interface offers
        /// RegisterImportSource and DeleteImportSource to change it.
        /// </summary>
        IReadOnlyObservableList<IUIImportSource> Sources { get; }

        IRxAsyncOperation<IUIImportSource> RegisterImportSource(IImportSourceCreateRequest request);
        IRxAsyncOperation DeleteImportSource(IUIImportSource source);

        IRxAsyncOperation<ClientCheckUpdateResult> CheckUpdate();
        IRxAsyncOperation ApplyUpdate();

        IRxAsyncOperation Synchronize();
        void CancelSynchronize();
        IRxAsyncOperation SetUILanguage(UILanguage lang);
        IRxAsyncOperation SetAutoRun(bool autoRun);

        IRxAsyncOperation SetLicensee(string licenseeType, string licenseeReferenceToken);

        IRxAsyncOperation<DeviceAuthToken> GetDeviceAuthToken();
    }
}
