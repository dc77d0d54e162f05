/*
 * Routes platform-dependent operations to one IBridge implementation through static members. These
 * cover DBNull checks, XML UTC date text, property accessors, compiled regexes, web request
 * settings, response encoding and charset, gzip input streams and WebExceptionStatus values.
 * Initialize must run first: until then _instance is null and every member throws a
 * NullReferenceException. Each member passes its arguments to the implementation unchanged and
 * returns its result.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;

namespace Zalritia.Common.Util
{
    public static class FrameworkBridge
    {
        public interface IBridge
        {
            bool IsDBNull(object o);
            string ToXmlUtcString(DateTime d);
            DateTime ParseXmlUtcString(string s);
            Data.IPropertyAccessor GetPropertyAccessor(object obj);
            Regex CreateCompiledRegex(string pattern, RegexOptions options);
            void SetTimeout(WebRequest request, int timeout);
            void SetContentLength(WebRequest request, int length);
            string GetContentEncoding(System.Net.HttpWebResponse response);
            string GetCharacterSet(System.Net.HttpWebResponse response);
            Stream GetGZipInputStream(Stream stream, bool leaveOpen);
            WebExceptionStatus WebErrorProtocol { get; }
            WebExceptionStatus WebErrorTimeout { get; }
            WebExceptionStatus WebErrorNameResolution { get; }
        }

        static IBridge _instance;
        /// <summary>
        /// Each call replaces the previous implementation; a null argument is stored as given,
        /// which leaves every member throwing.
        /// </summary>
        public static void Initialize(IBridge instance)
        {
            _instance = instance;
        }

        public static bool IsDBNull(object o) { return _instance.IsDBNull(o); }

        public static Data.IPropertyAccessor GetPropertyAccessor(object obj)
        {
            return _instance.GetPropertyAccessor(obj);
        }

        public static Regex CreateCompiledRegex(string pattern, RegexOptions options)
        {
            return _instance.CreateCompiledRegex(pattern, options);
        }

        public static string ToXmlUtcString(DateTime d) { return _instance.ToXmlUtcString(d); }
        public static DateTime ParseXmlUtcString(string s) { return _instance.ParseXmlUtcString(s); }

        public static void SetTimeout(WebRequest request, int timeout)
        {
            _instance.SetTimeout(request, timeout);
        }

        public static void SetContentLength(WebRequest request, int length)
        {
            _instance.SetContentLength(request, length);
        }

        public static string GetContentEncoding(HttpWebResponse response)
        {
            return _instance.GetContentEncoding(response);
        }

        public static string GetCharacterSet(HttpWebResponse response)
        {
            return _instance.GetCharacterSet(response);
        }

        public static Stream GetGZipInputStream(Stream stream, bool leaveOpen)
        {
            // leaveOpen is passed through; what it does to the wrapped stream is up to the
            // implementation.
            return _instance.GetGZipInputStream(stream, leaveOpen);
        }

        /// <summary>
        /// Read from the implementation on every access, not cached.
        /// </summary>
        public static WebExceptionStatus WebErrorProtocol { get { return _instance.WebErrorProtocol; } }
        public static WebExceptionStatus WebErrorTimeout { get { return _instance.WebErrorTimeout; } }
        public static WebExceptionStatus WebErrorNameResolution { get { return _instance.WebErrorNameResolution; } }
    }
}
