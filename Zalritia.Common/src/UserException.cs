/*
 * Exception for user-facing errors, with a helper that peels nested UserException wrappers off to
 * reach the underlying cause.
 */
using System;

namespace Zalritia.Common
{
    public class UserException : Exception
    {
        public UserException()
        {
        }

        public UserException(string message)
            : base(message)
        {
        }

        public UserException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Walks InnerException while the current error is a UserException that has an inner
        /// exception, for at most 50 steps. For example, UserException → UserException →
        /// IOException returns the IOException. A null error returns null.
        /// </summary>
        public static Exception GetRawError(Exception error)
        {
            for (var i = 0; i < 50; ++i)
            {
                if (!(error is UserException))
                {
                    return error;
                }

                var inner = error.InnerException;
                if (inner == null)
                {
                    return error;
                }

                error = inner;
            }

            return error;
        }
    }
}
