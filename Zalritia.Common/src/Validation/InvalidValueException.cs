/*
 * Validation failure for a value, optionally naming the field it belongs to; being a
 * UserException, it is unwrapped by UserException.GetRawError when nested.
 */
using System;

namespace Zalritia.Common.Validation
{
    public class InvalidValueException : UserException
    {
        public InvalidValueException()
        {
        }

        public InvalidValueException(string message, string field, Exception innerException)
            : base(message, innerException)
        {
            Field = field;
        }

        public InvalidValueException(string message, string field)
            : base(message)
        {
            Field = field;
        }

        public InvalidValueException(string message)
            : base(message)
        {
        }

        public InvalidValueException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Null unless set or given to a constructor; ValidationUtil fills it by rewrapping when it
        /// knows the field name.
        /// </summary>
        public string Field { get; set; }
    }
}
