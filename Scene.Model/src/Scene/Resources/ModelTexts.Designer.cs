namespace Scene.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class ModelTexts {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ModelTexts() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Scene.Resources.ModelTexts", typeof(ModelTexts).Assembly);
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
        
        public static string Canceled {
            get {
                return ResourceManager.GetString("Canceled", resourceCulture);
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
        
        public static string Image {
            get {
                return ResourceManager.GetString("Image", resourceCulture);
            }
        }
        
        public static string Image_Broken {
            get {
                return ResourceManager.GetString("Image_Broken", resourceCulture);
            }
        }
        
        public static string Image_Unavailable {
            get {
                return ResourceManager.GetString("Image_Unavailable", resourceCulture);
            }
        }
        
        public static string Image_Unsupported {
            get {
                return ResourceManager.GetString("Image_Unsupported", resourceCulture);
            }
        }
        
        public static string Model {
            get {
                return ResourceManager.GetString("Model", resourceCulture);
            }
        }
        
        public static string Model_Account_DeviceAuthToken_Expired {
            get {
                return ResourceManager.GetString("Model_Account_DeviceAuthToken_Expired", resourceCulture);
            }
        }
        
        public static string Model_Account_DeviceAuthToken_Unauthorized {
            get {
                return ResourceManager.GetString("Model_Account_DeviceAuthToken_Unauthorized", resourceCulture);
            }
        }
        
        public static string Model_Account_DeviceTokenSecret_Invalid {
            get {
                return ResourceManager.GetString("Model_Account_DeviceTokenSecret_Invalid", resourceCulture);
            }
        }
        
        public static string Model_Account_LoginFailed {
            get {
                return ResourceManager.GetString("Model_Account_LoginFailed", resourceCulture);
            }
        }
        
        public static string Model_Account_NotVerified {
            get {
                return ResourceManager.GetString("Model_Account_NotVerified", resourceCulture);
            }
        }
        
        public static string Model_AlreadyRegistered {
            get {
                return ResourceManager.GetString("Model_AlreadyRegistered", resourceCulture);
            }
        }
        
        public static string Model_CommitFailed {
            get {
                return ResourceManager.GetString("Model_CommitFailed", resourceCulture);
            }
        }
        
        public static string Model_Deleted {
            get {
                return ResourceManager.GetString("Model_Deleted", resourceCulture);
            }
        }
        
        public static string Model_Folder_Excluded {
            get {
                return ResourceManager.GetString("Model_Folder_Excluded", resourceCulture);
            }
        }
        
        public static string Model_Input {
            get {
                return ResourceManager.GetString("Model_Input", resourceCulture);
            }
        }
        
        public static string Model_Read {
            get {
                return ResourceManager.GetString("Model_Read", resourceCulture);
            }
        }
        
        public static string Model_Source_FolderNotSyncToServer {
            get {
                return ResourceManager.GetString("Model_Source_FolderNotSyncToServer", resourceCulture);
            }
        }
        
        public static string Model_Source_RootFolderNoDelete {
            get {
                return ResourceManager.GetString("Model_Source_RootFolderNoDelete", resourceCulture);
            }
        }
        
        public static string Model_Source_RootFolderNoExclude {
            get {
                return ResourceManager.GetString("Model_Source_RootFolderNoExclude", resourceCulture);
            }
        }
        
        public static string Model_Unexpected {
            get {
                return ResourceManager.GetString("Model_Unexpected", resourceCulture);
            }
        }
        
        public static string Model_Write {
            get {
                return ResourceManager.GetString("Model_Write", resourceCulture);
            }
        }
        
        public static string Server {
            get {
                return ResourceManager.GetString("Server", resourceCulture);
            }
        }
        
        public static string Server_AccountDeleted {
            get {
                return ResourceManager.GetString("Server_AccountDeleted", resourceCulture);
            }
        }
        
        public static string Server_AuthorizedUserDoesNotMatch {
            get {
                return ResourceManager.GetString("Server_AuthorizedUserDoesNotMatch", resourceCulture);
            }
        }
        
        public static string Server_ClientDeleted {
            get {
                return ResourceManager.GetString("Server_ClientDeleted", resourceCulture);
            }
        }
        
        public static string Server_Network {
            get {
                return ResourceManager.GetString("Server_Network", resourceCulture);
            }
        }
        
        public static string Server_OpenOutputFileFailed {
            get {
                return ResourceManager.GetString("Server_OpenOutputFileFailed", resourceCulture);
            }
        }
        
        public static string Server_Protocol {
            get {
                return ResourceManager.GetString("Server_Protocol", resourceCulture);
            }
        }
        
        public static string Server_QuotaExceeded {
            get {
                return ResourceManager.GetString("Server_QuotaExceeded", resourceCulture);
            }
        }
        
        public static string Server_ResourceNotFound {
            get {
                return ResourceManager.GetString("Server_ResourceNotFound", resourceCulture);
            }
        }
        
        public static string Server_Unauthorized {
            get {
                return ResourceManager.GetString("Server_Unauthorized", resourceCulture);
            }
        }
        
        public static string Server_Unavailable {
            get {
                return ResourceManager.GetString("Server_Unavailable", resourceCulture);
            }
        }
        
        public static string Site {
            get {
                return ResourceManager.GetString("Site", resourceCulture);
            }
        }
        
        public static string Site_Deleted {
            get {
                return ResourceManager.GetString("Site_Deleted", resourceCulture);
            }
        }
        
        public static string Site_FolderDeleted {
            get {
                return ResourceManager.GetString("Site_FolderDeleted", resourceCulture);
            }
        }
        
        public static string Site_IO {
            get {
                return ResourceManager.GetString("Site_IO", resourceCulture);
            }
        }
        
        public static string Site_RequiresConfirmation {
            get {
                return ResourceManager.GetString("Site_RequiresConfirmation", resourceCulture);
            }
        }
        
        public static string Site_Unavailable {
            get {
                return ResourceManager.GetString("Site_Unavailable", resourceCulture);
            }
        }
    }
}
