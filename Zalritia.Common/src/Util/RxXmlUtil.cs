/*
 * Converts single values to and from XML text. XmlEncode escapes the five markup characters; ToXml
 * and FromXml map a fixed list of enum, primitive, date, time and Guid types, mostly through
 * XmlConvert; TryGetAttributeValue reads one attribute from an XmlReader. ToXml and FromXml are
 * paired: enums written lower-case are parsed back ignoring case, empty text is read back as null,
 * and a type outside the list throws ArgumentException either way.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;

namespace Zalritia.Common.Util {
  public static class RxXmlUtil {
    public static string XmlEncode(string s) {
      // Null and empty input both give the empty string.
      if (string.IsNullOrEmpty(s)) {
        return String.Empty;
      }

      // The capacity is only the input length; each escape adds up to five characters, so the
      // builder grows as needed.
      StringBuilder value = new StringBuilder(s.Length);

      for (int i = 0, end = s.Length; i < end; i++) {
        char c = s[i];

        // Example: a<b & 'c' becomes a&lt;b &amp; &apos;c&apos;.
        switch (c) {
          case '<':
            value.Append("&lt;");
            break;
          case '>':
            value.Append("&gt;");
            break;
          case '\'':
            value.Append("&apos;");
            break;
          case '\"':
            value.Append("&quot;");
            break;
          case '&':
            value.Append("&amp;");
            break;

          default:
            value.Append(c);
            break;
        }
      }
      return value.ToString();
    }

    internal static bool TryGetAttributeValue(XmlReader reader, string name, string ns, out string value) {
      // && binds tighter than ||, so with a non-null ns the namespaced lookup is tried first and
      // the plain name is the fallback; with a null ns only the plain name is tried.
      if (ns != null && reader.MoveToAttribute(name, ns) || reader.MoveToAttribute(name)) {
        // Moves into the attribute's value nodes; when that yields nothing, the result is false
        // with value null.
        if (!reader.ReadAttributeValue()) {
          value = null;
          return false;
        }
        value = reader.Value;
        return true;
      }
      value = null;
      return false;
    }

    internal static String ToXml(Object o) {
      // Values accepted by RxTypeUtil.IsNullOrDbNull are written as the empty string, which
      // FromXml reads back as null.
      if (RxTypeUtil.IsNullOrDbNull(o)) {
        return string.Empty;
      } else if (o.GetType().IsEnum) {
        // Example: a value named DarkRed is written as "darkred".
        return ((Enum)o).ToString("G").ToLowerInvariant();
      } else if (o is String) {
        return XmlEncode((string)o);
      } else if (o is bool) {
        return XmlConvert.ToString((bool)o);
      } else if (o is DateTime) {
        DateTime value = (DateTime)o;
        // Rebuilding from whole fields drops ticks below one millisecond while keeping Kind, e.g.
        // 12:00:00.1234567 becomes 12:00:00.123.
        value = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, value.Millisecond, value.Kind);
        return FrameworkBridge.ToXmlUtcString(value);
      } else if (o is DateTimeOffset) {
        DateTimeOffset value = (DateTimeOffset)o;
        // Same millisecond truncation as for DateTime, keeping the original offset.
        value = new DateTimeOffset(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, value.Millisecond, value.Offset);
        return XmlConvert.ToString(value);
      } else if (o is int) {
        return XmlConvert.ToString((int)o);
      } else if (o is Int64) {
        return XmlConvert.ToString((Int64)o);
      } else if (o is Int16) {
        return XmlConvert.ToString((Int16)o);
      } else if (o is byte) {
        return XmlConvert.ToString((byte)o);
      } else if (o is sbyte) {
        return XmlConvert.ToString((sbyte)o);
      } else if (o is uint) {
        return XmlConvert.ToString((uint)o);
      } else if (o is UInt64) {
        return XmlConvert.ToString((UInt64)o);
      } else if (o is UInt16) {
        return XmlConvert.ToString((UInt16)o);
      } else if (o is char) {
        return XmlConvert.ToString((char)o);
      } else if (o is double) {
        return XmlConvert.ToString((double)o);
      } else if (o is float) {
        return XmlConvert.ToString((float)o);
      } else if (o is TimeSpan) {
        return XmlConvert.ToString((TimeSpan)o);
      } else if (o is Guid) {
        return XmlConvert.ToString((Guid)o);
      } else {
        // Any other type, decimal for instance, ends here.
        throw new ArgumentException(string.Format("Unsupported type for Xml value. Type={0}.", o.GetType().FullName));
      }
    }

    internal static Object FromXml(string s, Type type) {
      // Empty or null text returns null even for value types, so a caller unboxing the result must
      // handle null; a null type with non-empty text throws NullReferenceException on the next
      // check.
      if (String.IsNullOrEmpty(s)) {
        return null;
      } else if (type.IsEnum) {
        // ignoreCase is true so the lower-case names written by ToXml parse back.
        return Enum.Parse(type, s, true);
      } else if (type == typeof(string)) {
        return s;
      } else if (type == typeof(bool)) {
        return XmlConvert.ToBoolean(s);
      } else if (type == typeof(DateTime)) {
        // Counterpart of FrameworkBridge.ToXmlUtcString used by ToXml.
        return FrameworkBridge.ParseXmlUtcString(s);
      } else if (type == typeof(DateTimeOffset)) {
        return XmlConvert.ToDateTimeOffset(s);
      } else if (type == typeof(int)) {
        return XmlConvert.ToInt32(s);
      } else if (type == typeof(Int64)) {
        return XmlConvert.ToInt64(s);
      } else if (type == typeof(Int16)) {
        return XmlConvert.ToInt16(s);
      } else if (type == typeof(byte)) {
        return XmlConvert.ToByte(s);
      } else if (type == typeof(sbyte)) {
        return XmlConvert.ToSByte(s);
      } else if (type == typeof(uint)) {
        return XmlConvert.ToUInt32(s);
      } else if (type == typeof(UInt64)) {
        return XmlConvert.ToUInt64(s);
      } else if (type == typeof(UInt16)) {
        return XmlConvert.ToUInt16(s);
      } else if (type == typeof(char)) {
        return XmlConvert.ToChar(s);
      } else if (type == typeof(double)) {
        return XmlConvert.ToDouble(s);
      } else if (type == typeof(float)) {
        return XmlConvert.ToSingle(s);
      } else if (type == typeof(TimeSpan)) {
        return XmlConvert.ToTimeSpan(s);
      } else if (type == typeof(Guid)) {
        return XmlConvert.ToGuid(s);
      } else {
        throw new ArgumentException(string.Format("Unsupported type for Xml value. Type={0}, Value={1}.", type.FullName, s));
      }
    }
  }
}
