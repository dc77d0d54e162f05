/*
 * A required source file name validator, with trimming and truncation off, a maximum of 256, and
 * the pattern [^/]+, fetched by its attribute name.
 */
using Zalritia.Common.Validation;

namespace Scene.Model.Validations {
    [NamedValidation("SourceFileName_Model", typeof(string), Trim = false, Truncate = false, Required = true, Max = "256", Pattern = @"[^/]+")]
    public static class PhotoValidation {
        public static class Model {
            public static readonly IFieldValidator SourceFileName = ValidatorFactory.GetValidators(typeof (PhotoValidation)) ["SourceFileName_Model"];
        }
    }
}
