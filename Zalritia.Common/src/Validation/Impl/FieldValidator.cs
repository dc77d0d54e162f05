/*
 * Validates and converts a single field value against rules read from a ValidationAttribute:
 * required, length or range bounds, decimal precision and scale, date precision, a regex pattern,
 * a character class and truncation. The constructor first maps the declared type onto a private
 * SimpleType category, and every later step switches on that category. Callers use Check, Validate
 * or Convert, and all three pass through ConvertCore. Check runs a light conversion with no
 * trimming, transforming or truncating. Validate and Convert run the full conversion, and Validate
 * then applies ValidateCore's bound, pattern and character checks to the converted value. Error
 * texts come from shared resource strings, optionally wrapped by a per-field message reference.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Zalritia.Common.Globalization;
using Zalritia.Common.Logging;
using Zalritia.Common.Resources;
using Zalritia.Common.Util;
using Zalritia.Common.Validation.Impl;

namespace Zalritia.Common.Validation.Impl
{
    public class FieldValidator : IFieldValidator
    {
        /// <summary>
        /// Shared by every instance and by the nested message reference, which logs missing
        /// resource entries through it.
        /// </summary>
        private static readonly ILogger LOG = LoggerFactory.GetLogger(typeof(FieldValidator));

        // dec precision
        private static readonly Regex DecimalPrecisionRegex = FrameworkBridge.CreateCompiledRegex(
            @"^\s*(?<precision>\d{1,2})?(\s*[,]\s*(?<scale>\d{1,2}))?\s*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Category derived from the declared type in initValueType; most methods here switch on
        /// it, and the default branches throw for anything else.
        /// </summary>
        private SimpleType _simpleType = SimpleType.String;

        // truncate
        private int _truncateInt;

        // typeHint
        public Type ValueType { get; set; }

        /// <summary>
        /// initValueType must run first, because the truncation setup and the parsing of Min, Max
        /// and Precision all depend on _simpleType. initPrecision runs before initMinMax so that a
        /// NOW bound captures the configured DatePrecision. A pattern that fails to compile is
        /// rethrown as ArgumentException carrying the pattern text.
        /// </summary>
        protected internal FieldValidator(ValidationAttribute config, Type valueType)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            initValueType(valueType);

            Required = config.Required;
            Truncate = config.Truncate;
            // Truncation by length applies only to String and Binary. If Max is missing or not an
            // integer, truncation is switched off for those types, so "Max=abc" with Truncate=true
            // does not truncate.
            if (Truncate)
            {
                if (_simpleType == SimpleType.String || _simpleType == SimpleType.Binary)
                {
                    if (!int.TryParse(config.Max, out _truncateInt))
                    {
                        Truncate = false;
                    }
                }
            }
            Charset = RxStringUtil.TrimToNull(config.Charset);

            if (!string.IsNullOrEmpty(config.Pattern))
            {
                try
                {
                    Pattern = FrameworkBridge.CreateCompiledRegex(config.Pattern, RegexOptions.None);
                }
                catch (Exception e)
                {
                    throw new ArgumentException("Invalid Pattern. Regex=" + config.Pattern + "." + e.Message, e);
                }
            }
            TextTransform = GetTextTransformer(config);
            Trim = config.Trim;
            EmptyAsNull = config.EmptyAsNull;

            // Message settings are "resource:key" paths and are resolved lazily on each error; a
            // blank setting leaves the reference null, and the plain detail text is used.
            string path = RxStringUtil.TrimToNull(config.Message);
            Message = (path != null) ? new ResourceMessageReference(path) : null;
            path = RxStringUtil.TrimToNull(config.NullMessage);
            NullMessage = (path != null) ? new ResourceMessageReference(path) : null;
            initPrecision(config);
            initMinMax(config, DatePrecision);
        }

        /// <summary>
        /// Both bounds are parsed by parseMinMaxValue according to the type category, and any parse
        /// failure becomes an ArgumentException naming the bound and the type. For Boolean both
        /// parse to null, so no bound is stored. Once both exist, the constructor rejects an
        /// inverted range, such as Min=10 with Max=5 on an int.
        /// </summary>
        private void initMinMax(ValidationAttribute config, DatePrecision precision)
        {
            string minValue = RxStringUtil.TrimToNull(config.Min);
            if (minValue != null)
            {
                IComparable min;
                try
                {
                    min = parseMinMaxValue(minValue, precision);
                }
                catch (Exception e)
                {
                    throw new ArgumentException("Invalid Min. value=" + minValue + ", type=" + ValueType.Name, e);
                }
                Min = min;
            }
            // The variable reused here now holds the Max setting.
            minValue = RxStringUtil.TrimToNull(config.Max);
            if (minValue != null)
            {
                IComparable max;
                try
                {
                    max = parseMinMaxValue(minValue, precision);
                }
                catch (Exception e)
                {
                    throw new ArgumentException("Invalid Max. value=" + minValue + ", type=" + ValueType.Name, e);
                }
                Max = max;
            }
            // Both bounds have the same SimpleType here. A NOW Max is asked to compare itself, so a
            // fixed date bound is compared against the current time.
            if (Min != null && Max != null && (Max is IDateNowMarker ? Max.CompareTo(Min) < 0 : Min.CompareTo(Max) > 0))
            {
                throw new ArgumentException("Min(" + config.Min + ") > Max(" + config.Max + ")");
            }
        }

        /// <summary>
        /// For String and Binary the bound is a length and must be zero or more, so "-1" throws.
        /// For DateTime, "NOW" in any case becomes a marker that is evaluated at comparison time.
        /// Other values are converted to ValueType, so an int field's bound is an int and compares
        /// directly with converted values.
        /// </summary>
        private IComparable parseMinMaxValue(string s, DatePrecision precision)
        {
            switch (_simpleType)
            {
                case SimpleType.String:
                case SimpleType.Binary:
                    int n = int.Parse(s, CultureInfo.InvariantCulture);
                    if (n < 0)
                    {
                        throw new ArgumentException("Length of " + _simpleType + " should not be less than 0.");
                    }
                    return n;
                case SimpleType.Boolean:
                    return null;
                case SimpleType.DateTime:
                    if ("NOW".Equals(s, StringComparison.OrdinalIgnoreCase))
                    {
                        return new NowComparable(precision);
                    }
                    return (IComparable)RxTypeUtil.Convert(s, ValueType);
                case SimpleType.Integer:
                case SimpleType.Decimal:
                case SimpleType.Double:
                    return (IComparable)RxTypeUtil.Convert(s, ValueType);
                default:
                    throw new ArgumentException("Unknown SimpleType=" + _simpleType);
            }
        }

        /// <summary>
        /// Defaults mean no limit: DatePrecision.All, and int.MaxValue for both decimal precision
        /// and scale. A Precision setting is accepted only for DateTime, where it is an enum name
        /// matched case-insensitively, and for Decimal, where it is "precision,scale". Any other
        /// type with a Precision setting throws. A decimal scale larger than its precision, such as
        /// "5,7", is rejected.
        /// </summary>
        private void initPrecision(ValidationAttribute config)
        {
            DatePrecision = DatePrecision.All;
            DecimalPrecision = int.MaxValue;
            DecimalScale = int.MaxValue;

            string precision = RxStringUtil.TrimToNull(config.Precision);
            if (precision != null)
            {
                if (_simpleType == SimpleType.DateTime)
                {
                    try
                    {
                        DatePrecision = (DatePrecision)Enum.Parse(typeof(DatePrecision), precision, true);
                    }
                    catch (Exception e)
                    {
                        throw new ArgumentException("Invalid Precision(Date)=" + precision, e);
                    }
                }
                else if (_simpleType == SimpleType.Decimal)
                {
                    Match m = DecimalPrecisionRegex.Match(precision);
                    if (!m.Success)
                    {
                        throw new ArgumentException("Invalud Decimal Precision. format=[precision,scale], value=" + precision);
                    }
                    string p = m.Groups["precision"].Value;
                    // An unmatched optional group yields an empty Value, which maps back to
                    // int.MaxValue, meaning unlimited.
                    DecimalPrecision = p.Length == 0 ? int.MaxValue : int.Parse(p, CultureInfo.InvariantCulture);
                    p = m.Groups["scale"].Value;
                    DecimalScale = p.Length == 0 ? int.MaxValue : int.Parse(p, CultureInfo.InvariantCulture);

                    if (DecimalPrecision != int.MaxValue && DecimalScale != int.MaxValue && (DecimalPrecision - DecimalScale) < 0)
                    {
                        throw new ArgumentException("Invalud Decimal Precision. format=[precision,scale], cause=precision<scale, value=" + precision);
                    }
                }
                else
                {
                    throw new ArgumentException("Precision is not supported. type=" + ValueType.Name + ", value=" + precision);
                }
            }
        }

        /// <summary>
        /// Nullable&lt;T&gt; is unwrapped before classification, so int? is handled as Integer.
        /// DateTime and DateTimeOffset share the DateTime category, all eight integral types share
        /// Integer, and float shares Double with double. Any other type, including char or Guid,
        /// throws.
        /// </summary>
        private void initValueType(Type valueType)
        {
            if (valueType == null)
            {
                throw new ArgumentNullException("valueType");
            }
            Type nullableType = Nullable.GetUnderlyingType(valueType);
            if (nullableType != null)
            {
                valueType = nullableType;
            }

            if (valueType == typeof(string))
            {
                _simpleType = SimpleType.String;
            }
            else if (valueType == typeof(bool))
            {
                _simpleType = SimpleType.Boolean;
            }
            else if (valueType == typeof(DateTime) || valueType == typeof(DateTimeOffset))
            {
                _simpleType = SimpleType.DateTime;
            }
            else if (valueType == typeof(byte) || valueType == typeof(short) || valueType == typeof(int) || valueType == typeof(long) ||
                valueType == typeof(sbyte) || valueType == typeof(ushort) || valueType == typeof(uint) || valueType == typeof(ulong))
            {
                _simpleType = SimpleType.Integer;
            }
            else if (valueType == typeof(decimal))
            {
                _simpleType = SimpleType.Decimal;
            }
            else if (valueType == typeof(double) || valueType == typeof(float))
            {
                _simpleType = SimpleType.Double;
            }
            else if (valueType == typeof(byte[]))
            {
                _simpleType = SimpleType.Binary;
            }
            else
            {
                throw new ArgumentException("Unsupported validator type=" + valueType.Name);
            }
            ValueType = valueType;
        }

        /// <summary>
        /// The DefaultValue attributes here only describe defaults as metadata; the constructor
        /// assigns every one of these properties.
        /// </summary>
        [DefaultValue(false)]
        protected bool Required { get; set; }
        /// <summary>
        /// Min and Max hold lengths for String and Binary, values of ValueType for numbers and
        /// dates, or a NOW marker for dates; null means unbounded.
        /// </summary>
        protected IComparable Min { get; set; }
        protected IComparable Max { get; set; }
        [DefaultValue(false)]
        protected bool Truncate { get; set; }
        protected string Charset { get; set; }
        protected Regex Pattern { get; set; }
        protected ITextTransformer TextTransform { get; set; }
        [DefaultValue(false)]
        protected bool Trim { get; set; }
        [DefaultValue(true)]
        protected bool EmptyAsNull { get; set; }
        [DefaultValue(DatePrecision.All)]
        protected DatePrecision DatePrecision { get; set; }
        [DefaultValue(int.MaxValue)]
        protected int DecimalPrecision { get; set; }
        [DefaultValue(int.MaxValue)]
        protected int DecimalScale { get; set; }

        protected IMessageReference Message { get; set; }
        protected IMessageReference NullMessage { get; set; }


        /// <summary>
        /// Converts without trimming, transforming or truncating, then reports failures as
        /// InvalidValueException. Null, DBNull and empty input are accepted unless Required is set.
        /// For non-string categories an all-whitespace string also counts as empty.
        /// </summary>
        public virtual void Check(object value)
        {
            object v = ConvertCore(value, false);
            if (v == null)
            {
                if (Required)
                {
                    throw new InvalidValueException(getNullMessage());
                }
                return;
            }
            ValidateCore(v);
        }

        /// <summary>
        /// Performs the full conversion (trim, text transform, culture-aware number parsing,
        /// truncation), validates the result and returns it, so bounds apply to the truncated
        /// value. For example, a string whose Max is 5 with Truncate on passes as its first five
        /// characters.
        /// </summary>
        public virtual object Validate(object value)
        {
            object v = ConvertCore(value, true);
            if (v == null)
            {
                if (Required)
                {
                    throw new InvalidValueException(getNullMessage());
                }
                return null;
            }
            ValidateCore(v);
            return v;
        }

        /// <summary>
        /// Full conversion only: Required, bounds, pattern and character class are not checked
        /// here, and empty input simply returns null.
        /// </summary>
        public virtual object Convert(object value)
        {
            return ConvertCore(value, true);
        }

        /// <summary>
        /// Expects a value already converted to ValueType by ConvertCore; the casts below rely on
        /// that. Boolean has no further rules.
        /// </summary>
        protected void ValidateCore(object value)
        {
            switch (_simpleType)
            {
                case SimpleType.String:
                    validateString((string)value);
                    break;
                case SimpleType.Binary:
                    validateBinary((byte[])value);
                    break;
                case SimpleType.DateTime:
                    validateDate(value);
                    break;
                case SimpleType.Integer:
                case SimpleType.Decimal:
                case SimpleType.Double:
                    validateNumber(value);
                    break;
                case SimpleType.Boolean:
                    break;
                default:
                    throw new ArgumentException("Unknown SimpleType=" + _simpleType);
            }
        }

        /// <summary>
        /// Formats a date bound for error text in the current UI culture, at a granularity that
        /// matches DatePrecision. Year uses "yyyy", Month "y", Day "d" and Minute "g"; any other
        /// precision uses "G". A NOW marker prints the current local time.
        /// </summary>
        private string formatDate(object d)
        {
            string format = "G";
            switch (DatePrecision)
            {
                case DatePrecision.Year:
                    format = "yyyy";
                    break;
                case DatePrecision.Month:
                    format = "y";
                    break;
                case DatePrecision.Day:
                    format = "d";
                    break;
                case DatePrecision.Minute:
                    format = "g";
                    break;
            }
            IFormatProvider fmt = CultureInfo.CurrentUICulture;
            if (d is DateTime)
            {
                return ((DateTime)d).ToString(format, fmt);
            }
            if (d is DateTimeOffset)
            {
                return ((DateTimeOffset)d).ToString(format, fmt);
            }
            if (d is IDateNowMarker)
            {
                return DateTime.Now.ToString(format, fmt);
            }

            return d.ToString();
        }

        /// <summary>
        /// Min and Max were converted to ValueType, so CompareTo receives a value of the same type.
        /// Precision and scale are checked only for decimal values. When a scale is set, it caps
        /// the fractional digits, and precision minus scale caps the integer digits. For example,
        /// "5,2" allows 123.45 but rejects 1234.5, because 4 integer digits exceed 5-2=3. With no
        /// scale, the total of integer and fractional digits must not exceed precision.
        /// </summary>
        private void validateNumber(object n)
        {
            if (Min != null && (Min.CompareTo(n) > 0))
            {
                throw new InvalidValueException(getMessage(n, RxStringUtil.SafeFormat(RxTexts.Validation_Field_NumberMinError, Min)));
            }
            if (Max != null && Max.CompareTo(n) < 0)
            {
                throw new InvalidValueException(getMessage(n, RxStringUtil.SafeFormat(RxTexts.Validation_Field_NumberMaxError, Max)));
            }
            if (n is decimal)
            {
                decimal d = (decimal)n;
                // Unlimited or negative precision becomes 0, which turns off the precision checks
                // below.
                int precision = DecimalPrecision == int.MaxValue || DecimalPrecision < 0 ? 0 : DecimalPrecision;
                int scale = DecimalScale;
                if (scale != int.MaxValue)
                {
                    if (scale >= 0 && RxTypeUtil.GetScale(d) > scale)
                    {
                        throw new InvalidValueException(getMessage(n, RxStringUtil.SafeFormat(RxTexts.Validation_Field_NumberScaleError, scale)));
                    }
                    if (precision != 0)
                    {
                        // The reported limit is the integer-digit allowance, not the configured
                        // total.
                        precision -= scale;
                        if (RxTypeUtil.GetIntegerPartDigits(d) > precision)
                        {
                            throw new InvalidValueException(getMessage(n, RxStringUtil.SafeFormat(RxTexts.Validation_Field_NumberDecimalPrecisionError, precision)));
                        }
                    }
                }
                else if (precision > 0 && (RxTypeUtil.GetIntegerPartDigits(d) + RxTypeUtil.GetScale(d)) > precision)
                {
                    throw new InvalidValueException(getMessage(n, RxStringUtil.SafeFormat(RxTexts.Validation_Field_NumberPrecisionError, precision)));
                }
            }
        }
        /// <summary>
        /// A NOW bound gets a message without a date, since its value shifts over time. A fixed
        /// bound is shown through formatDate.
        /// </summary>
        private void validateDate(object d)
        {
            if (Min != null && Min.CompareTo(d) > 0)
            {
                if (Min is IDateNowMarker)
                {
                    throw new InvalidValueException(getMessage(d, RxTexts.Validation_Field_DateMinNowError));
                }
                throw new InvalidValueException(getMessage(d, RxStringUtil.SafeFormat(RxTexts.Validation_Field_DateMinError, formatDate(Min))));
            }

            if (Max != null && Max.CompareTo(d) < 0)
            {
                if (Max is IDateNowMarker)
                {
                    throw new InvalidValueException(getMessage(d, RxTexts.Validation_Field_DateMaxNowError));
                }
                throw new InvalidValueException(getMessage(d, RxStringUtil.SafeFormat(RxTexts.Validation_Field_DateMaxError, formatDate(Max))));
            }
        }

        /// <summary>
        /// Min and Max are byte-count limits stored as ints by parseMinMaxValue.
        /// </summary>
        private void validateBinary(byte[] bin)
        {
            if (Min != null)
            {
                int minLen = RxTypeUtil.Convert<int>(Min);
                if (bin.Length < minLen)
                {
                    throw new InvalidValueException(getMessage(bin, RxStringUtil.SafeFormat(RxTexts.Validation_Field_BinaryMinError, minLen)));
                }
            }
            if (Max != null)
            {
                int maxLen = RxTypeUtil.Convert<int>(Max);
                if (bin.Length > maxLen)
                {
                    throw new InvalidValueException(getMessage(bin, RxStringUtil.SafeFormat(RxTexts.Validation_Field_BinaryMaxError, maxLen)));
                }
            }
        }

        /// <summary>
        /// Length is counted in chars, or in encoded bytes when a Charset is named, and the message
        /// variant follows the same choice. A Charset name unknown to Encoding.GetEncoding makes
        /// this throw. After the length checks come the character-class check and then the pattern
        /// check.
        /// </summary>
        private void validateString(string s)
        {
            if (Min != null || Max != null)
            {
                int len = Charset == null ? s.Length : Encoding.GetEncoding(Charset).GetByteCount(s);
                if (Min != null)
                {
                    int minLen = RxTypeUtil.Convert<int>(Min);
                    if (len < minLen)
                    {
                        throw new InvalidValueException(getMessage(s,
                            Charset == null ? RxStringUtil.SafeFormat(RxTexts.Validation_Field_StringMinError, minLen)
                            : RxStringUtil.SafeFormat(RxTexts.Validation_Field_StringMinBytesError, minLen)));
                    }
                }
                if (Max != null)
                {
                    int maxLen = RxTypeUtil.Convert<int>(Max);
                    if (len > maxLen)
                    {
                        throw new InvalidValueException(getMessage(s,
                            Charset == null ? RxStringUtil.SafeFormat(RxTexts.Validation_Field_StringMaxError, maxLen)
                            : RxStringUtil.SafeFormat(RxTexts.Validation_Field_StringMaxBytesError, maxLen)));
                    }
                }
            }

            // In Validate the text was already converted by the same transformer, so this mainly
            // rejects characters it leaves alone. In Check no conversion has run, so the raw text
            // is tested.
            var tt = TextTransform;
            if (tt != null && !tt.IsValid(s))
            {
                throw new InvalidValueException(getMessage(s, tt.ErrorMessage));
            }

            Regex re = Pattern;
            if (re != null)
            {
                Match m = re.Match(s);
                // The first match must cover the whole string. For example, pattern "b" on "abc"
                // matches at index 1 and fails, and "ab" on "abc" stops short of the end and
                // fails.
                if (!m.Success || m.Index > 0 || (m.Index + m.Length) < s.Length)
                {
                    throw new InvalidValueException(getMessage(s, RxStringUtil.SafeFormat(RxTexts.Validation_Field_StringPatternError, Pattern)));
                }
            }
        }

        /// <summary>
        /// Shared conversion step; full distinguishes Validate and Convert from Check. Strings are
        /// cleaned first. The String category trims only when full and Trim are both set, and
        /// treats "" as null when EmptyAsNull is set. Other categories always trim and treat "" as
        /// null. The value is then converted to ValueType, and any conversion failure becomes
        /// InvalidValueException with a category-specific message. Finally, when full, the
        /// per-category transform and truncation steps apply.
        /// </summary>
        protected virtual object ConvertCore(object value, bool full)
        {
            if (RxTypeUtil.IsNullOrDbNull(value))
            {
                return null;
            }
            var s = value as string;
            bool transformed = false;
            if (s != null)
            {
                if (_simpleType == SimpleType.String)
                {
                    if (full && Trim)
                    {
                        s = s.Trim();
                    }
                    if (EmptyAsNull && s.Length == 0)
                    {
                        return null;
                    }
                }
                else
                {
                    s = s.Trim();
                    if (s.Length == 0)
                    {
                        return null;
                    }
                }
                // Running the transformer before conversion lets non-string fields accept
                // transformed digits. The flag stops a second pass for strings below.
                if (full && TextTransform != null)
                {
                    s = TextTransform.Convert(s);
                    transformed = true;
                }
                value = s;
            }

            object v;
            try
            {
                // Only for full conversion of numeric categories: if the plain conversion fails,
                // the group separator of the current UI culture is removed and the text is parsed
                // again with that culture. For example, "1,234" becomes "1234" where the separator
                // is ",".
                if (s != null && full
                    && (_simpleType == SimpleType.Integer || _simpleType == SimpleType.Decimal || _simpleType == SimpleType.Double))
                {
                    try
                    {
                        v = RxTypeUtil.Convert(value, ValueType);
                    }
                    catch // Exception ignored
                    {
                        CultureInfo fmt = CultureInfo.CurrentUICulture ?? CultureInfo.CurrentUICulture;
                        s = s.Replace(fmt.NumberFormat.NumberGroupSeparator, "");
                        v = RxTypeUtil.Convert(s, ValueType, fmt);
                    }
                }
                else
                {
                    v = RxTypeUtil.Convert(value, ValueType);
                }
            }
            catch (Exception e)
            {
                string msg;
                switch (_simpleType)
                {
                    case SimpleType.String:
                        msg = RxTexts.Validation_Field_ConvertErrorString;
                        break;
                    case SimpleType.Integer:
                    case SimpleType.Decimal:
                    case SimpleType.Double:
                        msg = RxTexts.Validation_Field_ConvertErrorNumber;
                        break;
                    case SimpleType.DateTime:
                        msg = RxTexts.Validation_Field_ConvertErrorDateTime;
                        break;
                    case SimpleType.Binary:
                        msg = RxTexts.Validation_Field_ConvertErrorBinary;
                        break;
                    default:
                        msg = RxTexts.Validation_Field_ConvertError;
                        break;
                }
                throw new InvalidValueException(getMessage(value, msg), e);
            }

            if (full && v != null)
            {
                switch (_simpleType)
                {
                    case SimpleType.String:
                        s = (string)v;
                        // Covers a String value that did not come in as a string, so it has been
                        // converted but not yet transformed.
                        if (!transformed && TextTransform != null)
                        {
                            s = TextTransform.Convert(s);
                            transformed = true;
                        }
                        if (Truncate)
                        {
                            // Truncation runs after the transform, so the limit applies to the
                            // final text; with a Charset the limit is a byte count in that
                            // encoding.
                            s = Charset == null ? RxStringUtil.Truncate(s, _truncateInt) : RxStringUtil.Truncate(s, _truncateInt, Encoding.GetEncoding(Charset));
                        }
                        v = s;
                        break;
                    case SimpleType.Binary:
                        // Keeps the leading _truncateInt bytes in a new array; shorter arrays are
                        // returned unchanged.
                        if (Truncate)
                        {
                            var bs = (byte[])v;
                            if (bs.Length > _truncateInt)
                            {
                                var nbs = new byte[_truncateInt];
                                Array.Copy(bs, nbs, _truncateInt);
                                bs = nbs;
                            }
                            v = bs;
                        }
                        break;
                    case SimpleType.DateTime:
                        // Dates are cut down to the configured precision only when both Truncate
                        // and a precision other than All are set.
                        if (Truncate && DatePrecision != DatePrecision.All)
                        {
                            if (v is DateTime)
                            {
                                v = RxTypeUtil.Truncate((DateTime)v, DatePrecision);
                            }
                            else if (v is DateTimeOffset)
                            {
                                v = RxTypeUtil.Truncate((DateTimeOffset)v, DatePrecision);
                            }
                        }
                        break;
                    case SimpleType.Boolean:
                    case SimpleType.Integer:
                    case SimpleType.Double:
                    // no precision
                    // no scale
                        break;
                    case SimpleType.Decimal:
                        // Truncates to DecimalScale digits when a scale was configured, before
                        // validateNumber checks the scale.
                        if (Truncate && DecimalScale != int.MaxValue)
                        {
                            v = RxTypeUtil.Truncate((decimal)v, DecimalScale);
                        }
                        break;
                    default:
                        throw new ArgumentException("Unknown SimpleType=" + _simpleType);
                }

            }

            return v;
        }

        /// <summary>
        /// With no per-field message, the detail text is returned as is. Otherwise the resource
        /// text is used as a format string with {0} as the offending value and {1} as the detail.
        /// If the resource is missing, detail is used; if formatting throws, the error is logged
        /// and detail is returned.
        /// </summary>
        private string getMessage(object value, string detail)
        {
            string message = detail;
            var msg = Message;
            if (msg == null)
            {
                return message;
            }
            string format = msg.Message;
            if (format != null)
            {
                try
                {
                    message = string.Format(format, value, detail);
                }
                catch (Exception e)
                {
                    LogUtil.Error(LOG, e, "Failed format error message. Path={0}, Message={1}", msg, format);
                }
            }
            return message;
        }

        /// <summary>
        /// A missing or unresolvable NullMessage falls back to the shared required-field text.
        /// </summary>
        private string getNullMessage()
        {
            var msg = NullMessage;
            string message = msg == null ? null : msg.Message;
            return message ?? RxTexts.Validation_Field_RequiredError;
        }

        /// <summary>
        /// Lets a message be resolved each time it is needed, not fixed at construction.
        /// </summary>
        protected interface IMessageReference
        {
            string Message { get; }
        }

        /// <summary>
        /// Splits the path at its last colon. For example, "Errors.Field:TooLong" gives resource
        /// "Errors.Field" and key "TooLong". A path with no colon, or one that starts with a colon,
        /// throws.
        /// </summary>
        protected class ResourceMessageReference : IMessageReference
        {
            private string _resName;
            private string _key;
            public ResourceMessageReference(string path)
            {
                int n = path.LastIndexOf(':');
                if (n <= 0)
                {
                    throw new ArgumentException("Invalid message resource format. format=<resource definition>:<resource name>, value=" + path);
                }
                _resName = path.Substring(0, n);
                _key = path.Substring(n + 1);
            }

            public string Message
            {
                get
                {
                    string message;
                    // A missing entry is logged and returns null, and callers then fall back to
                    // their default text.
                    if (!ResourceRegistry.TryGetString(_resName, _key, out message) || message == null)
                    {
                        LOG.Error("Error message is not defined.ResPath={0}:{1}", _resName, _key);
                        return null;
                    }
                    return message;
                }
            }

            /// <summary>
            /// Returns the original path, which the format-failure log in getMessage prints.
            /// </summary>
            public override string ToString()
            {
                return _resName + ":" + _key;
            }
        }

        /// <summary>
        /// Bound for "NOW". Each comparison reads the clock and truncates both sides to the
        /// captured precision, so the result can change between calls. It compares as greater than
        /// null and as equal to another NOW marker.
        /// </summary>
        private class NowComparable : IComparable, IDateNowMarker
        {
            private DatePrecision _precision;
            public NowComparable(DatePrecision precision)
            {
                _precision = precision;
            }
            public int CompareTo(object obj)
            {
                if (obj == null)
                {
                    return 1;
                }
                if (obj is DateTime)
                {
                    // DateTimeKind = Local
                    var now = RxTypeUtil.Truncate(DateTime.Now, _precision);
                    DateTime d = RxTypeUtil.Truncate((DateTime)obj, _precision);
                    return now.CompareTo(d);
                }
                if (obj is NowComparable)
                {
                    return 0;
                }
                // DateTimeOffset
                var now2 = RxTypeUtil.Truncate(new DateTimeOffset(DateTime.UtcNow),
                    _precision);
                DateTimeOffset d2 = RxTypeUtil.Truncate((DateTimeOffset)obj, _precision);
                return now2.CompareTo(d2);
            }
        }

        #region text-transform

        /// <summary>
        /// Character-class rule: IsValid accepts or rejects text, and Convert maps convertible
        /// characters into the class before validation.
        /// </summary>
        protected interface ITextTransformer
        {
            bool IsValid(string s);
            string Convert(string s);
            string ErrorMessage { get; }
        }


        /// <summary>
        /// Coarse type category that selects parsing, validation and truncation behavior;
        /// initValueType sets it.
        /// </summary>
        private enum SimpleType
        {
            String,
            Boolean,
            DateTime,
            Integer,
            Decimal,
            Double,
            Binary,
        }

        /// <summary>
        /// Applies per-character rules to a whole string; null or empty text is always valid and
        /// returned unchanged. Convert allocates a buffer only at the first character that changes.
        /// It copies the untouched prefix, then appends every later character, so an unchanged
        /// input returns the same string instance.
        /// </summary>
        protected abstract class TextTransformer : ITextTransformer
        {

            public bool IsValid(string s)
            {
                if (string.IsNullOrEmpty(s))
                {
                    return true;
                }
                for (int i = 0, count = s.Length; i < count; i++)
                {
                    if (!IsValid(s[i]))
                    {
                        return false;
                    }
                }
                return true;
            }

            public string Convert(string s)
            {
                if (string.IsNullOrEmpty(s))
                {
                    return s;
                }
                StringBuilder buf = null;
                for (int i = 0, count = s.Length; i < count; i++)
                {
                    char c = s[i];
                    char c2 = Convert(c);
                    if (c != c2)
                    {
                        if (buf == null)
                        {
                            buf = new StringBuilder(count);
                            buf.Append(s, 0, i);
                        }
                        buf.Append(c2);
                    }
                    else if (buf != null)
                    {
                        buf.Append(c2);
                    }
                }
                if (buf == null)
                {
                    return s;
                }
                return buf.ToString();
            }

            public abstract bool IsValid(char c);
            public abstract char Convert(char c);
            public abstract string ErrorMessage { get; }
        }

        /// <summary>
        /// Accepts only ASCII a-z. Conversion first applies the full-width mapping of
        /// AlphaTransformer, then lowercases ASCII A-Z.
        /// </summary>
        private class AlphaLowerTransformer : TextTransformer
        {
            private AlphaLowerTransformer() { }
            public static readonly AlphaLowerTransformer Instance = new AlphaLowerTransformer();

            public override bool IsValid(char c)
            {
                return 'a' <= c && c <= 'z';
            }
            public override char Convert(char c)
            {
                c = AlphaTransformer.Instance.Convert(c);
                if ('A' <= c && c <= 'Z')
                {
                    c = (char)('a' + (c - 'A'));
                }
                return c;
            }
            public override string ErrorMessage
            {
                get { return RxTexts.Validation_Field_TextTypeAlphaLower; }
            }
        }
        /// <summary>
        /// Accepts only ASCII A-Z. Conversion first applies the full-width mapping of
        /// AlphaTransformer, then uppercases ASCII a-z.
        /// </summary>
        private class AlphaUpperTransformer : TextTransformer
        {
            private AlphaUpperTransformer() { }

            public static readonly AlphaUpperTransformer Instance = new AlphaUpperTransformer();

            public override bool IsValid(char c)
            {
                return 'A' <= c && c <= 'Z';
            }
            public override char Convert(char c)
            {
                c = AlphaTransformer.Instance.Convert(c);
                if ('a' <= c && c <= 'z')
                {
                    c = (char)('A' + (c - 'a'));
                }
                return c;
            }
            public override string ErrorMessage
            {
                get { return RxTexts.Validation_Field_TextTypeAlphaUpper; }
            }
        }
        /// <summary>
        /// Accepts ASCII letters of either case by delegating to the lower and upper transformers.
        /// Conversion shifts the two full-width Latin letter ranges onto ASCII by offset and keeps
        /// case.
        /// </summary>
        private class AlphaTransformer : TextTransformer
        {
            private AlphaTransformer() { }
            public static readonly AlphaTransformer Instance = new AlphaTransformer();

            public override bool IsValid(char c)
            {
                return AlphaLowerTransformer.Instance.IsValid(c) || AlphaUpperTransformer.Instance.IsValid(c);
            }
            public override char Convert(char c)
            {
                if ('\uff41' <= c && c <= '\uff5a') // a-z
                {
                    c = (char)('a' + (c - '\uff41'));
                }
                else if ('\uff21' <= c && c <= '\uff3a') // A-Z
                {
                    c = (char)('A' + (c - '\uff21'));
                }
                return c;
            }
            public override string ErrorMessage
            {
                get { return RxTexts.Validation_Field_TextTypeAlpha; }
            }
        }
        /// <summary>
        /// Accepts ASCII digits, and conversion shifts full-width digits onto '0'-'9' by offset.
        /// </summary>
        private class NumericTransformer : TextTransformer
        {
            private NumericTransformer() { }
            public static readonly NumericTransformer Instance = new NumericTransformer();

            public override bool IsValid(char c)
            {
                return '0' <= c && c <= '9';
            }
            public override char Convert(char c)
            {
                if ('\uff10' <= c && c <= '\uff19') // 0-9
                {
                    return (char)('0' + (c - '\uff10'));
                }
                return c;
            }
            public override string ErrorMessage
            {
                get { return RxTexts.Validation_Field_TextTypeNumeric; }
            }
        }
        /// <summary>
        /// Combines the letter and digit rules; conversion maps full-width letters and then
        /// full-width digits.
        /// </summary>
        private class AlphaNumericTransformer : TextTransformer
        {
            private AlphaNumericTransformer() { }
            public static readonly AlphaNumericTransformer Instance = new AlphaNumericTransformer();

            public override bool IsValid(char c)
            {
                return AlphaTransformer.Instance.IsValid(c) || NumericTransformer.Instance.IsValid(c);
            }
            public override char Convert(char c)
            {
                c = AlphaTransformer.Instance.Convert(c);
                c = NumericTransformer.Instance.Convert(c);
                return c;
            }
            public override string ErrorMessage
            {
                get { return RxTexts.Validation_Field_TextTypeAlphaNumeric; }
            }
        }

        /// <summary>
        /// Accepts characters from space through '~'. Conversion replaces characters found in the
        /// lookup table with their ASCII counterparts and leaves all others unchanged.
        /// </summary>
        private class AsciiPrintableTransformer : TextTransformer
        {
            private AsciiPrintableTransformer() { }
            public static readonly AsciiPrintableTransformer Instance = new AsciiPrintableTransformer();

            private static readonly IDictionary<char, char> ZenHanMapping = new Dictionary<char, char> {
                    //Space
                    {'\u3000', ' '},{'！', '!'},{'”', '"'},{'＃', '#'},{'＄', '$'},{'％', '%'},{'＆', '&'},{'’', '\''},{'（', '('},{'）', ')'},{'＊', '*'},{'＋', '+'},{'，', ','},
                    {'－', '-'},{'．', '.'},{'／', '/'},
                    {'０', '0'},{'１', '1'},{'２', '2'},{'３', '3'},{'４', '4'},{'５', '5'},{'６', '6'},{'７', '7'},{'８', '8'},{'９', '9'},
                    {'：', ':'},{'；', ';'},{'＜', '<'},{'＝', '='},{'＞', '>'},{'？', '?'},{'＠', '@'},
                    {'Ａ', 'A'},{'Ｂ', 'B'},{'Ｃ', 'C'},{'Ｄ', 'D'},{'Ｅ', 'E'},{'Ｆ', 'F'},{'Ｇ', 'G'},{'Ｈ', 'H'},{'Ｉ', 'I'},{'Ｊ', 'J'},{'Ｋ', 'K'},{'Ｌ', 'L'},{'Ｍ', 'M'},{'Ｎ', 'N'},
                    {'Ｏ', 'O'},{'Ｐ', 'P'},{'Ｑ', 'Q'},{'Ｒ', 'R'},{'Ｓ', 'S'},{'Ｔ', 'T'},{'Ｕ', 'U'},{'Ｖ', 'V'},{'Ｗ', 'W'},{'Ｘ', 'X'},{'Ｙ', 'Y'},{'Ｚ', 'Z'},
                    {'［', '['},{'\uffe5','\\'},{'］', ']'},{'＾', '^'},{'＿', '_'},{'｀', '`'},
                    {'ａ', 'a'},{'ｂ', 'b'},{'ｃ', 'c'},{'ｄ', 'd'},{'ｅ', 'e'},{'ｆ', 'f'},{'ｇ', 'g'},{'ｈ', 'h'},{'ｉ', 'i'},{'ｊ', 'j'},{'ｋ', 'k'},{'ｌ', 'l'},{'ｍ', 'm'},{'ｎ', 'n'},
                    {'ｏ', 'o'},{'ｐ', 'p'},{'ｑ', 'q'},{'ｒ', 'r'},{'ｓ', 's'},{'ｔ', 't'},{'ｕ', 'u'},{'ｖ', 'v'},{'ｗ', 'w'},{'ｘ', 'x'},{'ｙ', 'y'},{'ｚ', 'z'},
                    {'｛', '{'},{'｜', '|'},{'｝', '}'},{'￣', '~'},
                    {'—', '-'},{'―', '-'},{'−', '-'},{'〜', '~'},{'¥', '\\'},{'゠', '='}
                };

            public override bool IsValid(char c)
            {
                return c >= '\u0020' && c <= '\u007e';
            }
            public override char Convert(char c)
            {
                char c2;
                if (!ZenHanMapping.TryGetValue(c, out c2))
                {
                    return c;
                }
                return c2;
            }
            public override string ErrorMessage
            {
                get { return RxTexts.Validation_Field_TextTypeAsciiPrintable; }
            }
        }
        /// <summary>
        /// Accepts any char below 128, control characters included, and reuses the printable table
        /// for conversion.
        /// </summary>
        private class AsciiTransformer : TextTransformer
        {
            private AsciiTransformer() { }
            public static readonly AsciiTransformer Instance = new AsciiTransformer();

            public override bool IsValid(char c)
            {
                return c < 128;
            }
            public override char Convert(char c)
            {
                return AsciiPrintableTransformer.Instance.Convert(c);
            }

            public override string ErrorMessage
            {
                get { return RxTexts.Validation_Field_TextTypeAscii; }
            }
        }

        #endregion

        #region clone

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone shares Pattern, bounds and
        /// transformer with the original. Each message reference is replaced only when a non-blank
        /// path is given; otherwise the clone keeps the original's reference. A path without a
        /// colon throws as in the constructor.
        /// </summary>
        internal FieldValidator Clone(string message, string nullMessage)
        {
            var v = (FieldValidator)MemberwiseClone();
            string path = RxStringUtil.TrimToNull(message);
            if (path != null)
            {
                v.Message = new ResourceMessageReference(path);
            }
            path = RxStringUtil.TrimToNull(nullMessage);
            if (path != null)
            {
                v.NullMessage = new ResourceMessageReference(path);
            }
            return v;
        }
        #endregion

        /// <summary>
        /// Maps the configured TextType to its shared singleton transformer. Any TextType not
        /// listed returns null, which skips both conversion and validation.
        /// </summary>
        protected virtual ITextTransformer GetTextTransformer(ValidationAttribute config)
        {
            ITextTransformer tx = null;
            switch (config.TextType)
            {
                case TextType.AlphaLower:
                    tx = AlphaLowerTransformer.Instance;
                    break;
                case TextType.AlphaUpper:
                    tx = AlphaUpperTransformer.Instance;
                    break;
                case TextType.Alpha:
                    tx = AlphaTransformer.Instance;
                    break;
                case TextType.Numeric:
                    tx = NumericTransformer.Instance;
                    break;
                case TextType.AlphaNumeric:
                    tx = AlphaNumericTransformer.Instance;
                    break;
                case TextType.AsciiPrintable:
                    tx = AsciiPrintableTransformer.Instance;
                    break;
                case TextType.Ascii:
                    tx = AsciiTransformer.Instance;
                    break;
            }
            return tx;
        }
    }
}
