/*
 * Base class for the server API classes. It holds the host, which supplies the endpoint URL and
 * queues requests, and provides helpers that format values and URL-encode text for request
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Zalritia.Common;
using Zalritia.Common.Util;

namespace Scene.Model.Server.Api
{
    public class ServerApiBase
    {
        public interface IHost : IServerClientEnv
        {
            string EndPointUrl { get; }

            /// <summary>
            /// Takes a factory rather than a started operation, so the request is created only when
            /// the host invokes it.
            /// </summary>
            IRxAsyncOperation<T> Queue<T>(
                Func<IRxAsyncOperation<T>> operation, string name,
                IServerContext context, bool requiresAuth,
                TaskPriority priority);
        }

        public const string Version = "5.0";

        protected readonly IHost Host;

        /// <summary>
        /// A percent-encoded comma, used to separate values inside a URL query.
        /// </summary>
        protected const string CommaInUrl = "%2C";

        protected ServerApiBase(IHost host)
        {
            Host = host;
        }

        protected string ToParameter(bool value)
        {
            // Returns lowercase text, unlike bool.ToString, which gives "True" or "False".
            return value ? "true" : "false";
        }

        protected string ToParameter(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        protected string ToParameter(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The ids 3, 17 and 42 give "3,17,42", and an empty sequence gives "". Checking the length
        /// works because every id appends at least one digit.
        /// </summary>
        protected string JoinIds(IEnumerable<int> ids)
        {
            StringBuilder sb = new StringBuilder(1024);
            foreach (int id in ids)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(ToParameter(id));
            }

            return sb.ToString();
        }

        protected void AppendToUrl(StringBuilder sb, string s, Encoding encoding)
        {
            RxStringUtil.AppendUrlEncode(sb, s, encoding, spaceToPlus: true);
        }

        protected void AppendToUrl(StringBuilder sb, string s)
        {
            // Same as the overload above, with UTF-8 without a BOM as the encoding; spaces become
            // '+'.
            RxStringUtil.AppendUrlEncode(sb, s, RxStringUtil.UTF8NoBOM, spaceToPlus: true);
        }
    }
}
