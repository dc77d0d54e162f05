/*
 * Two optional string validators, one for pixnail file names (maximum 256) and one for import
 * source paths (maximum 2048). Both have truncation on and trimming off.
 */
using Zalritia.Common.Validation;

namespace Scene.Model.Validations {
    [NamedValidation("FileName_Model", typeof(string), Trim = false, Truncate = true, Required = false, Max = "256")]
    [NamedValidation("ImportSourcePath_Model", typeof(string), Trim = false, Truncate = true, Required = false, Max = "2048")]
    public static class PixnailValidation {
        public static class Model {
            /// <summary>
            /// Each key repeats a NamedValidation name on the class, so the two must be renamed
            /// together.
            /// </summary>
            public static readonly IFieldValidator FileName = ValidatorFactory.GetValidators(typeof (PixnailValidation)) ["FileName_Model"];
            public static readonly IFieldValidator ImportSourcePath = ValidatorFactory.GetValidators(typeof (PixnailValidation)) ["ImportSourcePath_Model"];
        }
    }
}
