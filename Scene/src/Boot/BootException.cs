/*
 * Boot failure exception built on UserException, forwarding message and inner exception to its
 * constructors.
 */
using System;
using Zalritia.Common;

namespace Scene.Boot {
    public class BootException : UserException {
        public BootException() {}
        public BootException(String message) : base(message) {}
        public BootException(String message, Exception innerException) : base(message, innerException) {}
    }
}
