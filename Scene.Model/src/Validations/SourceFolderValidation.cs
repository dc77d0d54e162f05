/*
 * Three named validators for source folders, read from the class attributes into static fields.
 * The path is required, has a maximum of 1024 and a pattern that starts with a slash, and carries
 * its own null and error message keys. The name is optional with a maximum of 32. The server name
 * is required with a maximum of 256 and has its own error message key.
 */
using Zalritia.Common.Validation;

namespace Scene.Model.Validations {
    [NamedValidation("Path_Model", typeof(string), Trim = false, Truncate = false, Required = true, Max = "1024", Pattern = @"\/.*", NullMessage = "Validation:SourceFolder_PathNull", Message = "Validation:SourceFolder_PathError")]
    [NamedValidation("Name_Model", typeof(string), Trim = true, Truncate = true, Required = false, Max = "32")]
    [NamedValidation("ServerName_Model", typeof(string), Trim = true, Truncate = false, Required = true, Max = "256", Message = "Validation:SourceFolder_ServerNameError")]
    public static class SourceFolderValidation {
        public static class Model {
            public static readonly IFieldValidator Path = ValidatorFactory.GetValidators(typeof (SourceFolderValidation))["Path_Model"];
            /// <summary>
            /// This is the only one of the three with both trimming and truncation on.
            /// </summary>
            public static readonly IFieldValidator Name = ValidatorFactory.GetValidators(typeof (SourceFolderValidation))["Name_Model"];
            public static readonly IFieldValidator ServerName = ValidatorFactory.GetValidators(typeof (SourceFolderValidation))["ServerName_Model"];
        }
    }
}
