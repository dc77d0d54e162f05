/*
 * Runs validators by field name or over a whole object, using collections from ValidatorFactory.
 */
using Zalritia.Common.Data;
using Zalritia.Common.Util;

namespace Zalritia.Common.Validation
{
    public static class ValidationUtil
    {
        public static object Validate<T>(string name, object value)
        {
            return Validate(ValidatorFactory.GetValidators(typeof(T)), name, value);
        }

        /// <summary>
        /// Returns the value unchanged when there is no collection or no validator for the name;
        /// otherwise it returns the validator's possibly converted result.
        /// </summary>
        public static object Validate(this IValidatorCollection validators, string name, object value)
        {
            if (validators == null)
            {
                return value;
            }

            var validator = validators[name];
            if (validator == null)
            {
                return value;
            }

            try
            {
                return validator.Validate(value);
            }
            catch (InvalidValueException e)
            {
                // The failure is rewrapped so Field carries the name, with the original as inner
                // exception; other exception types pass through untouched.
                throw new InvalidValueException(e.Message, name, e);
            }
        }

        public static void Check<T>(string name, object value)
        {
            Check(ValidatorFactory.GetValidators(typeof(T)), name, value);
        }

        /// <summary>
        /// Same lookup and rewrapping as Validate, but it only checks the value and never returns a
        /// converted one.
        /// </summary>
        public static void Check(this IValidatorCollection validators, string name, object value)
        {
            if (validators == null)
            {
                return;
            }

            var validator = validators[name];
            if (validator == null)
            {
                return;
            }

            try
            {
                validator.Check(value);
            }
            catch (InvalidValueException e)
            {
                throw new InvalidValueException(e.Message, name, e);
            }
        }

        /// <summary>
        /// Validates every field with a validator that the object's property accessor can read,
        /// writing each result back. Fields the accessor lacks are skipped. Failures are not
        /// rewrapped with the field name here.
        /// </summary>
        public static void Validate(object instance)
        {
            if (instance == null)
            {
                return;
            }

            var validators = ValidatorFactory.GetValidators(instance.GetType());
            if (validators == null)
            {
                return;
            }

            var accessor = FrameworkBridge.GetPropertyAccessor(instance);
            foreach (var fieldName in validators.Fields)
            {
                object target;
                if (!accessor.TryGetValue(fieldName, out target))
                {
                    continue;
                }

                target = validators[fieldName].Validate(target);
                accessor.TrySetValue(fieldName, target);
            }
        }
    }
}
