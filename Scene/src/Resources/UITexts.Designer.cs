namespace Scene.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class UITexts {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal UITexts() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Scene.Resources.UITexts", typeof(UITexts).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string About_Copyright {
            get {
                return ResourceManager.GetString("About_Copyright", resourceCulture);
            }
        }
        
        public static string About_NameMain {
            get {
                return ResourceManager.GetString("About_NameMain", resourceCulture);
            }
        }
        
        public static string About_NameSub {
            get {
                return ResourceManager.GetString("About_NameSub", resourceCulture);
            }
        }
        
        public static string About_Patent {
            get {
                return ResourceManager.GetString("About_Patent", resourceCulture);
            }
        }
        
        public static string About_ShowLegal {
            get {
                return ResourceManager.GetString("About_ShowLegal", resourceCulture);
            }
        }
        
        public static string About_VersionFormat {
            get {
                return ResourceManager.GetString("About_VersionFormat", resourceCulture);
            }
        }
        
        public static string AboutNewAccount_Message {
            get {
                return ResourceManager.GetString("AboutNewAccount_Message", resourceCulture);
            }
        }
        
        public static string Account_AccountDetail {
            get {
                return ResourceManager.GetString("Account_AccountDetail", resourceCulture);
            }
        }
        
        public static string Account_Disconnect {
            get {
                return ResourceManager.GetString("Account_Disconnect", resourceCulture);
            }
        }
        
        public static string AccountDeleted_Message {
            get {
                return ResourceManager.GetString("AccountDeleted_Message", resourceCulture);
            }
        }
        
        public static string AccountDisconnect_Completed_Caption {
            get {
                return ResourceManager.GetString("AccountDisconnect_Completed_Caption", resourceCulture);
            }
        }
        
        public static string AccountDisconnect_Completed_Message {
            get {
                return ResourceManager.GetString("AccountDisconnect_Completed_Message", resourceCulture);
            }
        }
        
        public static string AccountDisconnect_Confirm_Caption {
            get {
                return ResourceManager.GetString("AccountDisconnect_Confirm_Caption", resourceCulture);
            }
        }
        
        public static string AccountDisconnect_Confirm_Message {
            get {
                return ResourceManager.GetString("AccountDisconnect_Confirm_Message", resourceCulture);
            }
        }
        
        public static string ActivationCode_ActivationCode_Explanation {
            get {
                return ResourceManager.GetString("ActivationCode_ActivationCode_Explanation", resourceCulture);
            }
        }
        
        public static string ActivationCode_ActivationCode_Invalid {
            get {
                return ResourceManager.GetString("ActivationCode_ActivationCode_Invalid", resourceCulture);
            }
        }
        
        public static string ActivationCode_Explanation {
            get {
                return ResourceManager.GetString("ActivationCode_Explanation", resourceCulture);
            }
        }
        
        public static string AddFolder_Caption {
            get {
                return ResourceManager.GetString("AddFolder_Caption", resourceCulture);
            }
        }
        
        public static string AddFolder_Folder {
            get {
                return ResourceManager.GetString("AddFolder_Folder", resourceCulture);
            }
        }
        
        public static string AddFolder_ReadOnlyWarning {
            get {
                return ResourceManager.GetString("AddFolder_ReadOnlyWarning", resourceCulture);
            }
        }
        
        public static string AppName {
            get {
                return ResourceManager.GetString("AppName", resourceCulture);
            }
        }
        
        public static string AppShortName {
            get {
                return ResourceManager.GetString("AppShortName", resourceCulture);
            }
        }
        
        public static string Boot_Upgrading_Message {
            get {
                return ResourceManager.GetString("Boot_Upgrading_Message", resourceCulture);
            }
        }
        
        public static string Caption_Error {
            get {
                return ResourceManager.GetString("Caption_Error", resourceCulture);
            }
        }
        
        public static string Caption_FatalError {
            get {
                return ResourceManager.GetString("Caption_FatalError", resourceCulture);
            }
        }
        
        public static string Caption_Warning {
            get {
                return ResourceManager.GetString("Caption_Warning", resourceCulture);
            }
        }
        
        public static string ClientDeleted_Message {
            get {
                return ResourceManager.GetString("ClientDeleted_Message", resourceCulture);
            }
        }
        
        public static string ClientObsolete_Message {
            get {
                return ResourceManager.GetString("ClientObsolete_Message", resourceCulture);
            }
        }
        
        public static string Common_Cancel {
            get {
                return ResourceManager.GetString("Common_Cancel", resourceCulture);
            }
        }
        
        public static string Common_Close {
            get {
                return ResourceManager.GetString("Common_Close", resourceCulture);
            }
        }
        
        public static string Common_Confirm {
            get {
                return ResourceManager.GetString("Common_Confirm", resourceCulture);
            }
        }
        
        public static string Common_Delete {
            get {
                return ResourceManager.GetString("Common_Delete", resourceCulture);
            }
        }
        
        public static string Common_Next {
            get {
                return ResourceManager.GetString("Common_Next", resourceCulture);
            }
        }
        
        public static string Common_No {
            get {
                return ResourceManager.GetString("Common_No", resourceCulture);
            }
        }
        
        public static string Common_Ok {
            get {
                return ResourceManager.GetString("Common_Ok", resourceCulture);
            }
        }
        
        public static string Common_TextInputStatusFormat {
            get {
                return ResourceManager.GetString("Common_TextInputStatusFormat", resourceCulture);
            }
        }
        
        public static string Common_Yes {
            get {
                return ResourceManager.GetString("Common_Yes", resourceCulture);
            }
        }
        
        public static string ConfirmUpdate_AutoUpdate {
            get {
                return ResourceManager.GetString("ConfirmUpdate_AutoUpdate", resourceCulture);
            }
        }
        
        public static string ConfirmUpdate_CurrentVersion {
            get {
                return ResourceManager.GetString("ConfirmUpdate_CurrentVersion", resourceCulture);
            }
        }
        
        public static string ConfirmUpdate_LatestVersion {
            get {
                return ResourceManager.GetString("ConfirmUpdate_LatestVersion", resourceCulture);
            }
        }
        
        public static string ConfirmUpdate_Message {
            get {
                return ResourceManager.GetString("ConfirmUpdate_Message", resourceCulture);
            }
        }
        
        public static string ConfirmUpdate_Ok {
            get {
                return ResourceManager.GetString("ConfirmUpdate_Ok", resourceCulture);
            }
        }
        
        public static string ConfirmUpdate_OpenDownload {
            get {
                return ResourceManager.GetString("ConfirmUpdate_OpenDownload", resourceCulture);
            }
        }
        
        public static string ConfirmUpdate_OpenReleaseNotes {
            get {
                return ResourceManager.GetString("ConfirmUpdate_OpenReleaseNotes", resourceCulture);
            }
        }
        
        public static string DeleteOrSetFolder_Delete {
            get {
                return ResourceManager.GetString("DeleteOrSetFolder_Delete", resourceCulture);
            }
        }
        
        public static string DeleteOrSetFolder_Message {
            get {
                return ResourceManager.GetString("DeleteOrSetFolder_Message", resourceCulture);
            }
        }
        
        public static string DeleteOrSetFolder_SetFolder {
            get {
                return ResourceManager.GetString("DeleteOrSetFolder_SetFolder", resourceCulture);
            }
        }
        
        public static string DeleteSource_MessageFormat {
            get {
                return ResourceManager.GetString("DeleteSource_MessageFormat", resourceCulture);
            }
        }
        
        public static string DevSupport_Info {
            get {
                return ResourceManager.GetString("DevSupport_Info", resourceCulture);
            }
        }
        
        public static string DevSupport_Info_Copy {
            get {
                return ResourceManager.GetString("DevSupport_Info_Copy", resourceCulture);
            }
        }
        
        public static string DevSupport_Info_DeviceId {
            get {
                return ResourceManager.GetString("DevSupport_Info_DeviceId", resourceCulture);
            }
        }
        
        public static string DevSupport_Info_SupportId {
            get {
                return ResourceManager.GetString("DevSupport_Info_SupportId", resourceCulture);
            }
        }
        
        public static string DevSupport_Logging_Group {
            get {
                return ResourceManager.GetString("DevSupport_Logging_Group", resourceCulture);
            }
        }
        
        public static string DevSupport_Logging_Option {
            get {
                return ResourceManager.GetString("DevSupport_Logging_Option", resourceCulture);
            }
        }
        
        public static string DevSupport_Logging_Send {
            get {
                return ResourceManager.GetString("DevSupport_Logging_Send", resourceCulture);
            }
        }
        
        public static string DevSupport_Logging_Send_Error_NoLog {
            get {
                return ResourceManager.GetString("DevSupport_Logging_Send_Error_NoLog", resourceCulture);
            }
        }
        
        public static string DevSupport_Logging_Send_Succeeded {
            get {
                return ResourceManager.GetString("DevSupport_Logging_Send_Succeeded", resourceCulture);
            }
        }
        
        public static string DevSupport_Title {
            get {
                return ResourceManager.GetString("DevSupport_Title", resourceCulture);
            }
        }
        
        public static string DragAndDropAlert_Message {
            get {
                return ResourceManager.GetString("DragAndDropAlert_Message", resourceCulture);
            }
        }
        
        public static string Error_Fatal_Reinstall {
            get {
                return ResourceManager.GetString("Error_Fatal_Reinstall", resourceCulture);
            }
        }
        
        public static string Error_NoFolder {
            get {
                return ResourceManager.GetString("Error_NoFolder", resourceCulture);
            }
        }
        
        public static string Error_Server_Unknown {
            get {
                return ResourceManager.GetString("Error_Server_Unknown", resourceCulture);
            }
        }
        
        public static string Error_Unhandled {
            get {
                return ResourceManager.GetString("Error_Unhandled", resourceCulture);
            }
        }
        
        public static string ImportSourceSettings_Caption {
            get {
                return ResourceManager.GetString("ImportSourceSettings_Caption", resourceCulture);
            }
        }
        
        public static string ImportSourceSettings_FolderUpdateStatus {
            get {
                return ResourceManager.GetString("ImportSourceSettings_FolderUpdateStatus", resourceCulture);
            }
        }
        
        public static string ImportSourceSettings_SyncNewSubFolders {
            get {
                return ResourceManager.GetString("ImportSourceSettings_SyncNewSubFolders", resourceCulture);
            }
        }
        
        public static string ImportSourceUnsupportedAlert_Message {
            get {
                return ResourceManager.GetString("ImportSourceUnsupportedAlert_Message", resourceCulture);
            }
        }
        
        public static string Legal_Title {
            get {
                return ResourceManager.GetString("Legal_Title", resourceCulture);
            }
        }
        
        public static string Login_Email_Explanation {
            get {
                return ResourceManager.GetString("Login_Email_Explanation", resourceCulture);
            }
        }
        
        public static string Login_ForgetPassword {
            get {
                return ResourceManager.GetString("Login_ForgetPassword", resourceCulture);
            }
        }
        
        public static string Login_Login {
            get {
                return ResourceManager.GetString("Login_Login", resourceCulture);
            }
        }
        
        public static string Login_NewAccount {
            get {
                return ResourceManager.GetString("Login_NewAccount", resourceCulture);
            }
        }
        
        public static string Login_Password_Explanation {
            get {
                return ResourceManager.GetString("Login_Password_Explanation", resourceCulture);
            }
        }
        
        public static string Main_AddFolder {
            get {
                return ResourceManager.GetString("Main_AddFolder", resourceCulture);
            }
        }
        
        public static string Main_AddFolderConfirm_BodyMessage {
            get {
                return ResourceManager.GetString("Main_AddFolderConfirm_BodyMessage", resourceCulture);
            }
        }
        
        public static string Main_AddFolderConfirm_MainMessage {
            get {
                return ResourceManager.GetString("Main_AddFolderConfirm_MainMessage", resourceCulture);
            }
        }
        
        public static string Main_AddFolderConfirm_Option {
            get {
                return ResourceManager.GetString("Main_AddFolderConfirm_Option", resourceCulture);
            }
        }
        
        public static string Main_ClientPhotoFormat {
            get {
                return ResourceManager.GetString("Main_ClientPhotoFormat", resourceCulture);
            }
        }
        
        public static string Main_ClientPhotoFormatForPremiumUser {
            get {
                return ResourceManager.GetString("Main_ClientPhotoFormatForPremiumUser", resourceCulture);
            }
        }
        
        public static string Main_DeleteSource {
            get {
                return ResourceManager.GetString("Main_DeleteSource", resourceCulture);
            }
        }
        
        public static string Main_FolderFormat {
            get {
                return ResourceManager.GetString("Main_FolderFormat", resourceCulture);
            }
        }
        
        public static string Main_FolderNotFound {
            get {
                return ResourceManager.GetString("Main_FolderNotFound", resourceCulture);
            }
        }
        
        public static string Main_Menu_DeleteSource {
            get {
                return ResourceManager.GetString("Main_Menu_DeleteSource", resourceCulture);
            }
        }
        
        public static string Main_Menu_OpenExplorer {
            get {
                return ResourceManager.GetString("Main_Menu_OpenExplorer", resourceCulture);
            }
        }
        
        public static string Main_Menu_Settings {
            get {
                return ResourceManager.GetString("Main_Menu_Settings", resourceCulture);
            }
        }
        
        public static string Main_Menu_Synchronize {
            get {
                return ResourceManager.GetString("Main_Menu_Synchronize", resourceCulture);
            }
        }
        
        public static string Main_NoFolder_Explanation {
            get {
                return ResourceManager.GetString("Main_NoFolder_Explanation", resourceCulture);
            }
        }
        
        public static string Main_QuotaExceededAlert {
            get {
                return ResourceManager.GetString("Main_QuotaExceededAlert", resourceCulture);
            }
        }
        
        public static string Main_Resume {
            get {
                return ResourceManager.GetString("Main_Resume", resourceCulture);
            }
        }
        
        public static string Main_Settings {
            get {
                return ResourceManager.GetString("Main_Settings", resourceCulture);
            }
        }
        
        public static string Main_SourceFormat {
            get {
                return ResourceManager.GetString("Main_SourceFormat", resourceCulture);
            }
        }
        
        public static string Main_SourcePhotoFormat {
            get {
                return ResourceManager.GetString("Main_SourcePhotoFormat", resourceCulture);
            }
        }
        
        public static string Main_Suspend {
            get {
                return ResourceManager.GetString("Main_Suspend", resourceCulture);
            }
        }
        
        public static string Misc_Language_Chinese_China {
            get {
                return ResourceManager.GetString("Misc_Language_Chinese_China", resourceCulture);
            }
        }
        
        public static string Misc_Language_Chinese_Taiwan {
            get {
                return ResourceManager.GetString("Misc_Language_Chinese_Taiwan", resourceCulture);
            }
        }
        
        public static string Misc_Language_English {
            get {
                return ResourceManager.GetString("Misc_Language_English", resourceCulture);
            }
        }
        
        public static string Misc_Language_Japanese {
            get {
                return ResourceManager.GetString("Misc_Language_Japanese", resourceCulture);
            }
        }
        
        public static string Misc_Language_Korean {
            get {
                return ResourceManager.GetString("Misc_Language_Korean", resourceCulture);
            }
        }
        
        public static string Misc_Language_Portuguese {
            get {
                return ResourceManager.GetString("Misc_Language_Portuguese", resourceCulture);
            }
        }
        
        public static string Misc_Language_PreferedLanguage {
            get {
                return ResourceManager.GetString("Misc_Language_PreferedLanguage", resourceCulture);
            }
        }
        
        public static string Misc_Language_Spanish {
            get {
                return ResourceManager.GetString("Misc_Language_Spanish", resourceCulture);
            }
        }
        
        public static string Misc_RestartToSetLanguageGuidance_Message {
            get {
                return ResourceManager.GetString("Misc_RestartToSetLanguageGuidance_Message", resourceCulture);
            }
        }
        
        public static string NetworkUnavailableAlert_Message {
            get {
                return ResourceManager.GetString("NetworkUnavailableAlert_Message", resourceCulture);
            }
        }
        
        public static string NewVersion_Caption {
            get {
                return ResourceManager.GetString("NewVersion_Caption", resourceCulture);
            }
        }
        
        public static string NewVersion_Message {
            get {
                return ResourceManager.GetString("NewVersion_Message", resourceCulture);
            }
        }
        
        public static string Others_ApplyLanguageSetting {
            get {
                return ResourceManager.GetString("Others_ApplyLanguageSetting", resourceCulture);
            }
        }
        
        public static string Others_CheckUpdate {
            get {
                return ResourceManager.GetString("Others_CheckUpdate", resourceCulture);
            }
        }
        
        public static string Others_Language {
            get {
                return ResourceManager.GetString("Others_Language", resourceCulture);
            }
        }
        
        public static string Others_LatestVersion {
            get {
                return ResourceManager.GetString("Others_LatestVersion", resourceCulture);
            }
        }
        
        public static string Others_LatestVersionFormat {
            get {
                return ResourceManager.GetString("Others_LatestVersionFormat", resourceCulture);
            }
        }
        
        public static string Others_LatestVersionUnknown {
            get {
                return ResourceManager.GetString("Others_LatestVersionUnknown", resourceCulture);
            }
        }
        
        public static string Others_RegisterSceneAsStartup {
            get {
                return ResourceManager.GetString("Others_RegisterSceneAsStartup", resourceCulture);
            }
        }
        
        public static string Others_Update {
            get {
                return ResourceManager.GetString("Others_Update", resourceCulture);
            }
        }
        
        public static string Others_VersionChecking {
            get {
                return ResourceManager.GetString("Others_VersionChecking", resourceCulture);
            }
        }
        
        public static string Others_VersionFormat {
            get {
                return ResourceManager.GetString("Others_VersionFormat", resourceCulture);
            }
        }
        
        public static string Progress_Default {
            get {
                return ResourceManager.GetString("Progress_Default", resourceCulture);
            }
        }
        
        public static string QuotaExceededAlert_BodyMessage {
            get {
                return ResourceManager.GetString("QuotaExceededAlert_BodyMessage", resourceCulture);
            }
        }
        
        public static string QuotaExceededAlert_MainMessage {
            get {
                return ResourceManager.GetString("QuotaExceededAlert_MainMessage", resourceCulture);
            }
        }
        
        public static string Reauth_Caption {
            get {
                return ResourceManager.GetString("Reauth_Caption", resourceCulture);
            }
        }
        
        public static string Reauth_ForgetPassword {
            get {
                return ResourceManager.GetString("Reauth_ForgetPassword", resourceCulture);
            }
        }
        
        public static string Reauth_Later {
            get {
                return ResourceManager.GetString("Reauth_Later", resourceCulture);
            }
        }
        
        public static string Reauth_Reauth {
            get {
                return ResourceManager.GetString("Reauth_Reauth", resourceCulture);
            }
        }
        
        public static string RequestInstall_Footer_Message {
            get {
                return ResourceManager.GetString("RequestInstall_Footer_Message", resourceCulture);
            }
        }
        
        public static string RequestInstall_Header {
            get {
                return ResourceManager.GetString("RequestInstall_Header", resourceCulture);
            }
        }
        
        public static string RequestInstall_Header_Message {
            get {
                return ResourceManager.GetString("RequestInstall_Header_Message", resourceCulture);
            }
        }
        
        public static string Runtime_UILanguage_ConfigInvalid {
            get {
                return ResourceManager.GetString("Runtime_UILanguage_ConfigInvalid", resourceCulture);
            }
        }
        
        public static string SelectFolder_Caption {
            get {
                return ResourceManager.GetString("SelectFolder_Caption", resourceCulture);
            }
        }
        
        public static string SelectFolder_SyncQuality {
            get {
                return ResourceManager.GetString("SelectFolder_SyncQuality", resourceCulture);
            }
        }
        
        public static string SelectFolder_SyncQuality_HQ {
            get {
                return ResourceManager.GetString("SelectFolder_SyncQuality_HQ", resourceCulture);
            }
        }
        
        public static string SelectFolder_SyncQuality_STD {
            get {
                return ResourceManager.GetString("SelectFolder_SyncQuality_STD", resourceCulture);
            }
        }
        
        public static string SetFolderPath_CaptionFormat {
            get {
                return ResourceManager.GetString("SetFolderPath_CaptionFormat", resourceCulture);
            }
        }
        
        public static string SetFolderPath_ConfirmMessageFormat {
            get {
                return ResourceManager.GetString("SetFolderPath_ConfirmMessageFormat", resourceCulture);
            }
        }
        
        public static string SetFolderPath_MessageFormat {
            get {
                return ResourceManager.GetString("SetFolderPath_MessageFormat", resourceCulture);
            }
        }
        
        public static string Settings_Account_Label {
            get {
                return ResourceManager.GetString("Settings_Account_Label", resourceCulture);
            }
        }
        
        public static string Settings_Misc_Label {
            get {
                return ResourceManager.GetString("Settings_Misc_Label", resourceCulture);
            }
        }
        
        public static string Settings_Title {
            get {
                return ResourceManager.GetString("Settings_Title", resourceCulture);
            }
        }
        
        public static string ShowQrCode_Back_Message {
            get {
                return ResourceManager.GetString("ShowQrCode_Back_Message", resourceCulture);
            }
        }
        
        public static string ShowQrCode_DeviceUnauthorized {
            get {
                return ResourceManager.GetString("ShowQrCode_DeviceUnauthorized", resourceCulture);
            }
        }
        
        public static string ShowQrCode_Error {
            get {
                return ResourceManager.GetString("ShowQrCode_Error", resourceCulture);
            }
        }
        
        public static string ShowQrCode_Footer_Message {
            get {
                return ResourceManager.GetString("ShowQrCode_Footer_Message", resourceCulture);
            }
        }
        
        public static string ShowQrCode_Header {
            get {
                return ResourceManager.GetString("ShowQrCode_Header", resourceCulture);
            }
        }
        
        public static string ShowQrCode_Header_Message {
            get {
                return ResourceManager.GetString("ShowQrCode_Header_Message", resourceCulture);
            }
        }
        
        public static string ShowQrCode_InvalidDeviceAuthToken {
            get {
                return ResourceManager.GetString("ShowQrCode_InvalidDeviceAuthToken", resourceCulture);
            }
        }
        
        public static string ShowQrCode_Loading {
            get {
                return ResourceManager.GetString("ShowQrCode_Loading", resourceCulture);
            }
        }
        
        public static string ShowQrCode_Refresh_Message {
            get {
                return ResourceManager.GetString("ShowQrCode_Refresh_Message", resourceCulture);
            }
        }
        
        public static string SourceStatus_ClientObsolete {
            get {
                return ResourceManager.GetString("SourceStatus_ClientObsolete", resourceCulture);
            }
        }
        
        public static string SourceStatus_Completed {
            get {
                return ResourceManager.GetString("SourceStatus_Completed", resourceCulture);
            }
        }
        
        public static string SourceStatus_Deleted {
            get {
                return ResourceManager.GetString("SourceStatus_Deleted", resourceCulture);
            }
        }
        
        public static string SourceStatus_Detached {
            get {
                return ResourceManager.GetString("SourceStatus_Detached", resourceCulture);
            }
        }
        
        public static string SourceStatus_Downloading {
            get {
                return ResourceManager.GetString("SourceStatus_Downloading", resourceCulture);
            }
        }
        
        public static string SourceStatus_Idle {
            get {
                return ResourceManager.GetString("SourceStatus_Idle", resourceCulture);
            }
        }
        
        public static string SourceStatus_IdleCompleted {
            get {
                return ResourceManager.GetString("SourceStatus_IdleCompleted", resourceCulture);
            }
        }
        
        public static string SourceStatus_Initializing {
            get {
                return ResourceManager.GetString("SourceStatus_Initializing", resourceCulture);
            }
        }
        
        public static string SourceStatus_ModelServerUnavailable {
            get {
                return ResourceManager.GetString("SourceStatus_ModelServerUnavailable", resourceCulture);
            }
        }
        
        public static string SourceStatus_Offline {
            get {
                return ResourceManager.GetString("SourceStatus_Offline", resourceCulture);
            }
        }
        
        public static string SourceStatus_Populating {
            get {
                return ResourceManager.GetString("SourceStatus_Populating", resourceCulture);
            }
        }
        
        public static string SourceStatus_QuotaExceeded {
            get {
                return ResourceManager.GetString("SourceStatus_QuotaExceeded", resourceCulture);
            }
        }
        
        public static string SourceStatus_Scanning {
            get {
                return ResourceManager.GetString("SourceStatus_Scanning", resourceCulture);
            }
        }
        
        public static string SourceStatus_Unsupported {
            get {
                return ResourceManager.GetString("SourceStatus_Unsupported", resourceCulture);
            }
        }
        
        public static string SourceStatus_Uploading {
            get {
                return ResourceManager.GetString("SourceStatus_Uploading", resourceCulture);
            }
        }
        
        public static string SourceStatus_WaitScan {
            get {
                return ResourceManager.GetString("SourceStatus_WaitScan", resourceCulture);
            }
        }
        
        public static string Tray_Balloon_AuthError {
            get {
                return ResourceManager.GetString("Tray_Balloon_AuthError", resourceCulture);
            }
        }
        
        public static string Tray_Balloon_ClientObsolete {
            get {
                return ResourceManager.GetString("Tray_Balloon_ClientObsolete", resourceCulture);
            }
        }
        
        public static string Tray_Balloon_NetworkError {
            get {
                return ResourceManager.GetString("Tray_Balloon_NetworkError", resourceCulture);
            }
        }
        
        public static string Tray_Balloon_QuotaExceeded {
            get {
                return ResourceManager.GetString("Tray_Balloon_QuotaExceeded", resourceCulture);
            }
        }
        
        public static string Tray_Balloon_UpdateAvailable {
            get {
                return ResourceManager.GetString("Tray_Balloon_UpdateAvailable", resourceCulture);
            }
        }
        
        public static string Tray_Menu_About {
            get {
                return ResourceManager.GetString("Tray_Menu_About", resourceCulture);
            }
        }
        
        public static string Tray_Menu_Action_AuthError {
            get {
                return ResourceManager.GetString("Tray_Menu_Action_AuthError", resourceCulture);
            }
        }
        
        public static string Tray_Menu_Action_ClientObsolete {
            get {
                return ResourceManager.GetString("Tray_Menu_Action_ClientObsolete", resourceCulture);
            }
        }
        
        public static string Tray_Menu_Action_Default {
            get {
                return ResourceManager.GetString("Tray_Menu_Action_Default", resourceCulture);
            }
        }
        
        public static string Tray_Menu_Action_NetworkError {
            get {
                return ResourceManager.GetString("Tray_Menu_Action_NetworkError", resourceCulture);
            }
        }
        
        public static string Tray_Menu_Action_QuotaExceeded {
            get {
                return ResourceManager.GetString("Tray_Menu_Action_QuotaExceeded", resourceCulture);
            }
        }
        
        public static string Tray_Menu_Action_Suspended {
            get {
                return ResourceManager.GetString("Tray_Menu_Action_Suspended", resourceCulture);
            }
        }
        
        public static string Tray_Menu_Action_Sync {
            get {
                return ResourceManager.GetString("Tray_Menu_Action_Sync", resourceCulture);
            }
        }
        
        public static string Tray_Menu_Exit {
            get {
                return ResourceManager.GetString("Tray_Menu_Exit", resourceCulture);
            }
        }
        
        public static string Tray_Menu_Help {
            get {
                return ResourceManager.GetString("Tray_Menu_Help", resourceCulture);
            }
        }
        
        public static string Tray_Menu_Settings {
            get {
                return ResourceManager.GetString("Tray_Menu_Settings", resourceCulture);
            }
        }
        
        public static string Tray_Menu_UploadStatus {
            get {
                return ResourceManager.GetString("Tray_Menu_UploadStatus", resourceCulture);
            }
        }
        
        public static string Tray_Menu_UploadStatusForPremiumUser {
            get {
                return ResourceManager.GetString("Tray_Menu_UploadStatusForPremiumUser", resourceCulture);
            }
        }
        
        public static string Tray_Status_AuthError {
            get {
                return ResourceManager.GetString("Tray_Status_AuthError", resourceCulture);
            }
        }
        
        public static string Tray_Status_ClientObsolete {
            get {
                return ResourceManager.GetString("Tray_Status_ClientObsolete", resourceCulture);
            }
        }
        
        public static string Tray_Status_Idle {
            get {
                return ResourceManager.GetString("Tray_Status_Idle", resourceCulture);
            }
        }
        
        public static string Tray_Status_NetworkError {
            get {
                return ResourceManager.GetString("Tray_Status_NetworkError", resourceCulture);
            }
        }
        
        public static string Tray_Status_QuotaExceeded {
            get {
                return ResourceManager.GetString("Tray_Status_QuotaExceeded", resourceCulture);
            }
        }
        
        public static string Tray_Status_Suspended {
            get {
                return ResourceManager.GetString("Tray_Status_Suspended", resourceCulture);
            }
        }
        
        public static string Tray_Status_Sync {
            get {
                return ResourceManager.GetString("Tray_Status_Sync", resourceCulture);
            }
        }
        
        public static string Tray_Status_SyncForPremiumUser {
            get {
                return ResourceManager.GetString("Tray_Status_SyncForPremiumUser", resourceCulture);
            }
        }
        
        public static string Tray_Status_UpdateAvailable {
            get {
                return ResourceManager.GetString("Tray_Status_UpdateAvailable", resourceCulture);
            }
        }
        
        public static string UISourceFolderModel_ToolTipFormat {
            get {
                return ResourceManager.GetString("UISourceFolderModel_ToolTipFormat", resourceCulture);
            }
        }
    }
}
