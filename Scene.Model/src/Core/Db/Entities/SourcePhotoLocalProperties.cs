/*
 * Holds a photo's local digest and converts it to and from a prefixed string. Serialize writes the
 * "0:" prefix, then the digest through a SimpleSerializer built with '|' and '\\'. Deserialize and
 * TryDeserialize both read through deserializeImpl, which checks the prefix and hands the rest to
 * SimpleDeserializer. Deserialize reports a bad prefix and throws, while TryDeserialize returns
 * null for a bad prefix and also for any exception. Json.NET writes only Digest, since the class
 * opts in, and it leaves a null digest out.
 */
using System;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Zalritia.Common.Logging;
using Scene.Model.Core.Util;
using Scene.Model.Util;

namespace Scene.Model.Core.Db.Entities {
    [JsonObject(MemberSerialization.OptIn)]
    public class SourcePhotoLocalProperties {
        private const string Prefix = "0:";
        private static ILogger _log;

        public SourcePhotoLocalProperties() {
        }

        [JsonProperty("digest", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public String Digest { get; set; }

        public String Serialize() {
            StringBuilder buf = new StringBuilder(256);

            buf.Append(Prefix);
            return new SimpleSerializer(buf, '|', '\\').Append(Digest, false).ToString();
        }

        public static SourcePhotoLocalProperties Deserialize(String s) {
            return deserializeImpl(s, true);
        }

        public static SourcePhotoLocalProperties TryDeserialize(String s) {
            try {
                return deserializeImpl(s, false);
            }
            catch (Exception e) {
                Log.Warn(e, "Unsupported SourcePhotoLocalProperties. {0}", s);
                return null;
            }
        }

        private static SourcePhotoLocalProperties deserializeImpl(String s, bool errorIfInvalid) {
            // A null or empty string, or a bare "0:", yields null rather than an object with a
            // null digest.
            if (s == null || s.Length <= Prefix.Length)
                return null;
            if (!s.StartsWith(Prefix, StringComparison.Ordinal)) {
                Log.Warn("Invalid SourcePhotoLocalProperties. {0}", s);
                if (!errorIfInvalid)
                    return null;
                ModelUtil.OnModelVersionInvalid(typeof (SourcePhotoLocalProperties).Name);
                throw new ArgumentException(s);
            }

            SourcePhotoLocalProperties props = new SourcePhotoLocalProperties();
            SimpleDeserializer de = new SimpleDeserializer(s, Prefix.Length);

            props.Digest = de.LastString(true);
            return props;
        }

        internal static ILogger Log {
            get {
                if (_log == null)
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof (SourcePhotoLocalProperties)), null);
                return _log;
            }
        }
    }
}
