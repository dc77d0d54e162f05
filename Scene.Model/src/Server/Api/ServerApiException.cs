/*
 * Exception for a failed server API call. It carries a numeric status code, an error-code string
 * and extra objects keyed by type, which are read through IServiceProvider.GetService.
 */
using System;
using System.Collections.Generic;

namespace Scene.Model.Server.Api
{
    public class ServerApiException : InvalidOperationException, IServiceProvider
    {
        private IDictionary<Type, object> _services;

        public int StatusCode { get; set; }

        public string ErrorCode { get; set; }

        public ServerApiException()
        { }

        public ServerApiException(string message)
            : base(message)
        { }

        public ServerApiException(string message, Exception innerException)
            : base(message, innerException)
        { }

        public ServerApiException(Exception innerException)
            : base(innerException.Message, innerException)
        { }

        /// <summary>
        /// Creates the map on first use. Adding a second instance with the same T replaces the
        /// first.
        /// </summary>
        internal void AddService<T>(T instance)
        {
            if (_services == null) _services = new Dictionary<Type, object>();
            _services[typeof(T)] = instance;
        }

        object IServiceProvider.GetService(Type serviceType)
        {
            object ret;
            // Returns null for a type that was never added, including when no service was ever
            // added.
            if (_services != null && _services.TryGetValue(serviceType, out ret)) return ret;

            return null;
        }
    }
}
