/*
 * Holds client values for one photo and converts them to and from a compact text form that starts
 * with "w.sf-0:", the same prefix DbSourceFolder uses for its client column. Serialize writes the
 * fields in a fixed order, separated by '|', with '\' passed as the escape character.
 * deserializeImpl reads the fields back in that same order, so the two sequences must change
 * together. Deserialize throws on a wrong prefix, while TryDeserialize logs the problem and
 * returns null.
 */
using System;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Zalritia.Common.Logging;
using Scene.Model.Core.Util;
using Scene.Model.Util;

namespace Scene.Model.Core.Db.Entities
{
    /// <summary>
    /// DB 用の ClientProperty。全フィールドは任意。このオブジェクトで定義される JSON を<br/>
    /// 持っていない DB エンティティもある。
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SourcePhotoClientProperties
    {
        private const string Prefix = "w.sf-0:";

        /// <summary>
        /// DefaultValueHandling.Ignore leaves a zero value out of Json.NET output. Serialize below
        /// builds its text without Json.NET.
        /// </summary>
        [JsonProperty("fileDate", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long FileDate { get; set; }

        [JsonProperty("width", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Width { get; set; }
        [JsonProperty("height", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Height { get; set; }
        [JsonProperty("size", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long Size { get; set; }

        [JsonProperty("dateTaken")]
        public string DateTaken { get; set; }

        [JsonProperty("scanData")]
        public string ScanData { get; set; }

        [JsonProperty("queryName")]
        public string QueryName { get; set; }

        public string Serialize()
        {
            StringBuilder buf = new StringBuilder(256);
            buf.Append(Prefix);
            // Field order: FileDate, Width, Height, Size, DateTaken, QueryName, ScanData. ScanData
            // comes last, with no delimiter after it, and is the only string appended with true.
            return new SimpleSerializer(buf, '|', '\\')
                .AppendIf(FileDate, 1).Delimiter()
                .AppendIf(Width, 1).Delimiter()
                .AppendIf(Height, 1).Delimiter()
                .AppendIf(Size, 1).Delimiter()
                .Append(DateTaken, false).Delimiter()
                .Append(QueryName, false).Delimiter()
                .Append(ScanData, true)
                .ToString();
        }

        public static SourcePhotoClientProperties Deserialize(string s)
        {
            return deserializeImpl(s, true);
        }

        /// <summary>
        /// Any exception, including one raised while reading a field, is logged with the input and
        /// turned into null.
        /// </summary>
        public static SourcePhotoClientProperties TryDeserialize(string s)
        {
            try
            {
                return deserializeImpl(s, false);
            }
            catch (Exception e)
            {
                LogUtil.Warn(Log, e, "Unsupported SourcePhotoClientProperties. {0}", s);
                return null;
            }
        }

        private static SourcePhotoClientProperties deserializeImpl(string s, bool errorIfInvalid)
        {
            // Null, or a string no longer than the prefix, such as exactly "w.sf-0:", holds no
            // fields and gives null.
            if (s == null || s.Length <= Prefix.Length)
            {
                return null;
            }
            if (!s.StartsWith(Prefix, StringComparison.Ordinal))
            {
                Log.Warn("Invalid SourcePhotoClientProperties. {0}", s);
                if (errorIfInvalid)
                {
                    ModelUtil.OnModelVersionInvalid(typeof(SourcePhotoClientProperties).Name);
                    throw new ArgumentException(s);
                }
                return null;
            }
            SourcePhotoClientProperties p = new SourcePhotoClientProperties();
            // Reading starts just after the prefix. Each numeric Next call receives the field's
            // current value, 0 on a new instance, and the last field is read with LastString.
            SimpleDeserializer d = new SimpleDeserializer(s, Prefix.Length);
            p.FileDate = d.NextInt64(p.FileDate);
            p.Width = d.NextInt32(p.Width);
            p.Height = d.NextInt32(p.Height);
            p.Size = d.NextInt64(p.Size);
            p.DateTaken = d.NextString(false);
            p.QueryName = d.NextString(false);
            p.ScanData = d.LastString(true);
            return p;
        }

        private static ILogger _log;
        /// <summary>
        /// Created on first use. CompareExchange stores a logger only if the field is still null,
        /// so concurrent first calls all end up returning the same instance.
        /// </summary>
        internal static ILogger Log
        {
            get
            {
                if (_log == null)
                {
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(SourcePhotoClientProperties)), null);
                }
                return _log;
            }
        }
    }
}
