namespace Scene.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ValidationTexts {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ValidationTexts() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Scene.Resources.ValidationTexts", typeof(ValidationTexts).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string Client_ActivationCodeError {
            get {
                return ResourceManager.GetString("Client_ActivationCodeError", resourceCulture);
            }
        }
        
        internal static string Client_ActivationCodeNull {
            get {
                return ResourceManager.GetString("Client_ActivationCodeNull", resourceCulture);
            }
        }
        
        internal static string Client_NameError {
            get {
                return ResourceManager.GetString("Client_NameError", resourceCulture);
            }
        }
        
        internal static string Client_NameNull {
            get {
                return ResourceManager.GetString("Client_NameNull", resourceCulture);
            }
        }
        
        internal static string ImportSource_CaptionError {
            get {
                return ResourceManager.GetString("ImportSource_CaptionError", resourceCulture);
            }
        }
        
        internal static string ImportSource_CaptionNull {
            get {
                return ResourceManager.GetString("ImportSource_CaptionNull", resourceCulture);
            }
        }
        
        internal static string ImportSource_PathError {
            get {
                return ResourceManager.GetString("ImportSource_PathError", resourceCulture);
            }
        }
        
        internal static string ImportSource_PathNull {
            get {
                return ResourceManager.GetString("ImportSource_PathNull", resourceCulture);
            }
        }
        
        internal static string SourceFolder_PathError {
            get {
                return ResourceManager.GetString("SourceFolder_PathError", resourceCulture);
            }
        }
        
        internal static string SourceFolder_PathNull {
            get {
                return ResourceManager.GetString("SourceFolder_PathNull", resourceCulture);
            }
        }
        
        internal static string SourceFolder_ServerNameError {
            get {
                return ResourceManager.GetString("SourceFolder_ServerNameError", resourceCulture);
            }
        }
        
        internal static string User_EmailError {
            get {
                return ResourceManager.GetString("User_EmailError", resourceCulture);
            }
        }
        
        internal static string User_EmailNull {
            get {
                return ResourceManager.GetString("User_EmailNull", resourceCulture);
            }
        }
        
        internal static string User_PasswordError {
            get {
                return ResourceManager.GetString("User_PasswordError", resourceCulture);
            }
        }
        
        internal static string User_PasswordNull {
            get {
                return ResourceManager.GetString("User_PasswordNull", resourceCulture);
            }
        }
    }
}
