namespace Scene.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class ModelNet40Texts {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ModelNet40Texts() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Scene.Resources.ModelNet40Texts", typeof(ModelNet40Texts).Assembly);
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
        
        public static string Boot_Already_Running {
            get {
                return ResourceManager.GetString("Boot_Already_Running", resourceCulture);
            }
        }
        
        public static string Boot_Data_CreateError {
            get {
                return ResourceManager.GetString("Boot_Data_CreateError", resourceCulture);
            }
        }
        
        public static string Boot_Data_InvalidAccount {
            get {
                return ResourceManager.GetString("Boot_Data_InvalidAccount", resourceCulture);
            }
        }
        
        public static string Boot_Data_MigrationError {
            get {
                return ResourceManager.GetString("Boot_Data_MigrationError", resourceCulture);
            }
        }
        
        public static string Boot_Data_NoDowngrade {
            get {
                return ResourceManager.GetString("Boot_Data_NoDowngrade", resourceCulture);
            }
        }
        
        public static string Boot_Data_OpenError {
            get {
                return ResourceManager.GetString("Boot_Data_OpenError", resourceCulture);
            }
        }
        
        public static string Boot_Initialize_Failed {
            get {
                return ResourceManager.GetString("Boot_Initialize_Failed", resourceCulture);
            }
        }
        
        public static string Boot_Initialize_FailedWithDetail {
            get {
                return ResourceManager.GetString("Boot_Initialize_FailedWithDetail", resourceCulture);
            }
        }
        
        public static string Error_DeleteFolder {
            get {
                return ResourceManager.GetString("Error_DeleteFolder", resourceCulture);
            }
        }
        
        public static string Model_Client_ApplyUpdate_Error_IO {
            get {
                return ResourceManager.GetString("Model_Client_ApplyUpdate_Error_IO", resourceCulture);
            }
        }
        
        public static string Model_Client_ApplyUpdate_Error_InvalidPackage {
            get {
                return ResourceManager.GetString("Model_Client_ApplyUpdate_Error_InvalidPackage", resourceCulture);
            }
        }
        
        public static string Model_Client_ApplyUpdate_Error_NoUpdatePackage {
            get {
                return ResourceManager.GetString("Model_Client_ApplyUpdate_Error_NoUpdatePackage", resourceCulture);
            }
        }
        
        public static string Model_Client_ApplyUpdate_Status_CheckUpdate {
            get {
                return ResourceManager.GetString("Model_Client_ApplyUpdate_Status_CheckUpdate", resourceCulture);
            }
        }
        
        public static string Model_Client_ApplyUpdate_Status_Donloading {
            get {
                return ResourceManager.GetString("Model_Client_ApplyUpdate_Status_Donloading", resourceCulture);
            }
        }
        
        public static string Model_Client_ApplyUpdate_Status_DonloadingP {
            get {
                return ResourceManager.GetString("Model_Client_ApplyUpdate_Status_DonloadingP", resourceCulture);
            }
        }
        
        public static string Model_Client_ApplyUpdate_Updated {
            get {
                return ResourceManager.GetString("Model_Client_ApplyUpdate_Updated", resourceCulture);
            }
        }
        
        public static string Runtime_Launch_Update_Installer_Failed {
            get {
                return ResourceManager.GetString("Runtime_Launch_Update_Installer_Failed", resourceCulture);
            }
        }
        
        public static string Runtime_SetAutoRun_Failed {
            get {
                return ResourceManager.GetString("Runtime_SetAutoRun_Failed", resourceCulture);
            }
        }
        
        public static string Site_Create_NoFolder {
            get {
                return ResourceManager.GetString("Site_Create_NoFolder", resourceCulture);
            }
        }
        
        public static string Site_Create_SystemFolder {
            get {
                return ResourceManager.GetString("Site_Create_SystemFolder", resourceCulture);
            }
        }
        
        public static string Site_Folder_MyComputer {
            get {
                return ResourceManager.GetString("Site_Folder_MyComputer", resourceCulture);
            }
        }
        
        public static string Site_Local_AlreadyCreated {
            get {
                return ResourceManager.GetString("Site_Local_AlreadyCreated", resourceCulture);
            }
        }
        
        public static string Site_Local_WritePropsFailed {
            get {
                return ResourceManager.GetString("Site_Local_WritePropsFailed", resourceCulture);
            }
        }
        
        public static string Site_SetPath_Invalid {
            get {
                return ResourceManager.GetString("Site_SetPath_Invalid", resourceCulture);
            }
        }
    }
}
