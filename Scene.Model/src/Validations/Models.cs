/*
 * Declares field validation rules as NamedValidation attributes on static classes for import
 * sources, clients and users. Each rule is exposed as a static IFieldValidator read by name from
 * ValidatorFactory.GetValidators on the declaring type. Names ending in "_Model" are read into the
 * nested Model classes. Every lookup key has to match the name in an attribute declared on the
 * same class.
 */
using System.Text;
using Zalritia.Common.Validation;
using Scene.Model.Values;

namespace Scene.Model.Validations
{
    /// <summary>
    /// Caption and CaptionNullable differ only in Required. Caption_Model sets Truncate and gives
    /// no message keys, while the two user-facing rules carry the ImportSource messages.
    /// </summary>
    [NamedValidation("Caption", typeof(string),
            Trim = true, Truncate = false,
            Required = true, Max = "32",
            NullMessage = "Validation:ImportSource_CaptionNull",
            Message = "Validation:ImportSource_CaptionError")]
    [NamedValidation("CaptionNullable", typeof(string),
            Trim = true, Truncate = false,
            Required = false, Max = "32",
            NullMessage = "Validation:ImportSource_CaptionNull",
            Message = "Validation:ImportSource_CaptionError")]
    [NamedValidation("Caption_Model", typeof(string),
            Trim = true, Truncate = true,
            Required = true, Max = "32")]
    [NamedValidation("Path_Model", typeof(string),
            Trim = false, Truncate = false,
            Required = true, Max = "1024",
            NullMessage = "Validation:ImportSource_PathNull",
            Message = "Validation:ImportSource_PathError")]
    [NamedValidation("DeviceId_Model", typeof(string),
            Trim = false, Truncate = false,
            Required = true, Max = "1024")]
    [NamedValidation("Name_Model", typeof(string),
            Trim = true, Truncate = true,
            Required = true, Max = "256")]
    public static class ImportSourceValidation
    {
        /// <summary>
        /// Initialized when the type is first used, so a key with no matching attribute would
        /// surface at that point.
        /// </summary>
        public static readonly IFieldValidator Caption = ValidatorFactory.GetValidators(typeof(ImportSourceValidation))["Caption"];
        public static readonly IFieldValidator CaptionNullable = ValidatorFactory.GetValidators(typeof(ImportSourceValidation))["CaptionNullable"];
        #region Model
        /// <summary>
        /// Holds the "_Model" variants of the rules declared above.
        /// </summary>
        public static class Model
        {
            public static readonly IFieldValidator Path = ValidatorFactory.GetValidators(typeof(ImportSourceValidation))["Path_Model"];
            public static readonly IFieldValidator Caption = ValidatorFactory.GetValidators(typeof(ImportSourceValidation))["Caption_Model"];
            public static readonly IFieldValidator DeviceId = ValidatorFactory.GetValidators(typeof(ImportSourceValidation))["DeviceId_Model"];
            public static readonly IFieldValidator Name = ValidatorFactory.GetValidators(typeof(ImportSourceValidation))["Name_Model"];
        }
        #endregion
    }

    /// <summary>
    /// The user-facing Name rule sets Trim false, while Name_Model trims and sets Truncate. Both
    /// have a maximum of 32.
    /// </summary>
    [NamedValidation("Name", typeof(string),
            Trim = false,
            Required = true, Max = "32",
            NullMessage = "Validation:Client_NameNull",
            Message = "Validation:Client_NameError")]
    [NamedValidation("Name_Model", typeof(string),
            Trim = true, Truncate = true,
            Required = true, Max = "32",
            NullMessage = "Validation:Client_NameNull",
            Message = "Validation:Client_NameError")]
    [NamedValidation("Model_Model", typeof(string),
            Trim = true, Truncate = true,
            Required = true, Max = "64")]
    [NamedValidation("ActivationCode", typeof(string),
            Trim = true,
            Required = true,
            NullMessage = "Validation:Client_ActivationCodeNull",
            Message = "Validation:Client_ActivationCodeError")]
    public static class ClientValidation
    {
        public static readonly IFieldValidator Name = ValidatorFactory.GetValidators(typeof(ClientValidation))["Name"];
        /// <summary>
        /// The ActivationCode rule declares no Max.
        /// </summary>
        public static readonly IFieldValidator ActivationCode = ValidatorFactory.GetValidators(typeof(ClientValidation))["ActivationCode"];
        #region Model
        public static class Model
        {
            public static readonly IFieldValidator Name = ValidatorFactory.GetValidators(typeof(ClientValidation))["Name_Model"];
            /// <summary>
            /// Named Model_ because C# does not allow a member with the same name as its enclosing
            /// class Model.
            /// </summary>
            public static readonly IFieldValidator Model_ = ValidatorFactory.GetValidators(typeof(ClientValidation))["Model_Model"];
        }
        #endregion
    }

    /// <summary>
    /// The Password pattern covers characters U+0021 to U+007E, which is printable ASCII without
    /// the space, and the length must be 8 to 32.
    /// </summary>
    [NamedValidation("Email", typeof(string),
            Trim = true,
            Required = true, Max = "256",
            NullMessage = "Validation:User_EmailNull",
            Message = "Validation:User_EmailError")]
    [NamedValidation("Password", typeof(string),
            Required = true, Min = "8", Max = "32", TextType = TextType.Ascii,
            Pattern = "^[\\u0021-\\u007e]+$",
            NullMessage = "Validation:User_PasswordNull",
            Message = "Validation:User_PasswordError")]
    public static class UserValidation
    {
        public static readonly IFieldValidator Email = ValidatorFactory.GetValidators(typeof(UserValidation))["Email"];
        public static readonly IFieldValidator Password = ValidatorFactory.GetValidators(typeof(UserValidation))["Password"];
    }
}
