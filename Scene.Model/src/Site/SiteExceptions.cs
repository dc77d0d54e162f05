/*
 * Declares site-side user exceptions with default localized messages, and provides
 * PhotoPropertiesUtil, which turns integers, booleans and rationals into text and parses them
 * back. The To methods always format with the invariant culture, so their output parses back
 * through the matching From method. Every From method throws ArgumentNullException on null or
 * empty input and ArgumentException (with the input as its message) on text it cannot parse.
 */
using Scene.Resources;
using System;

namespace Scene.Model.Site
{
    /// <summary>
    /// The parameterless and inner-exception constructors fall back to the generic site text.
    /// </summary>
    [Serializable]
    public class SiteException : Zalritia.Common.UserException 
    {
        public SiteException() : this(ModelTexts.Site) {}
        public SiteException(Exception innerException) : this(ModelTexts.Site, innerException) {}
        public SiteException(String message) : base(message) {}
        public SiteException(String message, Exception innerException) : base(message, innerException) {}
    }

    /// <summary>
    /// A site error for a deleted folder, with its own default text and no extra state.
    /// </summary>
    [Serializable]
    public class SiteFolderDeletedException : SiteException
    {
        public SiteFolderDeletedException() : this(ModelTexts.Site_FolderDeleted) { }
        public SiteFolderDeletedException(Exception innerException) : this(ModelTexts.Site_FolderDeleted, innerException) { }
        public SiteFolderDeletedException(String message) : base(message) { }
        public SiteFolderDeletedException(String message, Exception innerException) : base(message, innerException) { }
    }

    public static class PhotoPropertiesUtil 
    {
        /// <summary>
        /// The "D" format gives plain digits with an optional minus sign and no group separators,
        /// so -5 becomes "-5" whatever the current culture is.
        /// </summary>
        public static String ToInt8String(sbyte value) 
        {
            return value.ToString("D", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NumberStyles.Any also allows surrounding whitespace, signs, separators and similar
        /// forms. Values outside -128 to 127, such as "128", fail to parse and throw
        /// ArgumentException.
        /// </summary>
        public static sbyte FromInt8String(String s) 
        {
            if (String.IsNullOrEmpty(s))
            {
                throw new ArgumentNullException();
            }
            sbyte value;
            if (!SByte.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                throw new ArgumentException(s);
            }
            return value;
        }

        public static String ToInt32String(int value) 
        {
            return value.ToString("D", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same rules as the 8-bit version, but the range is that of a 32-bit int.
        /// </summary>
        public static int FromInt32String(String s) 
        {
            if (String.IsNullOrEmpty(s))
            {
                throw new ArgumentNullException();
            }
            int value;
            if (!Int32.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                throw new ArgumentException(s);
            }
            return value;
        }

        public static String ToInt64String(long value) 
        {
            return value.ToString("D", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same rules as the 8-bit version, but the range is that of a 64-bit long.
        /// </summary>
        public static long FromInt64String(String s) 
        {
            if (String.IsNullOrEmpty(s))
            {
                throw new ArgumentNullException();
            }
            long value;
            if (!Int64.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                throw new ArgumentException(s);
            }
            return value;
        }

        /// <summary>
        /// Always lower case, which FromBoolString accepts after trimming.
        /// </summary>
        public static String ToBoolString(bool value) 
        {
            return value ? "true" : "false";
        }

        /// <summary>
        /// Trims and compares without regard to case, so " TRUE " gives true. Any other word,
        /// including "1", throws ArgumentException.
        /// </summary>
        public static bool FromBoolString(String s) 
        {
            if (String.IsNullOrEmpty(s))
            {
                throw new ArgumentNullException();
            }
            s = s.Trim();
            if ("true".Equals(s, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if ("false".Equals(s, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            throw new ArgumentException(s);
        }

        /// <summary>
        /// Writes "numerator/denominator", so (3, 2) becomes "3/2".
        /// </summary>
        public static String ToRational8String(sbyte numerator, sbyte denominator)
        {
            return ToInt8String(numerator) + "/" + ToInt8String(denominator);
        }

        /// <summary>
        /// Splits at the first '/' and parses each side as an 8-bit value, so "3/2" gives 1.5. A
        /// second slash, as in "1/2/3", leaves "2/3" as the denominator, which fails to parse.
        /// </summary>
        public static double FromRational8String(String s) 
        {
            if (String.IsNullOrEmpty(s))
            {
                throw new ArgumentNullException();
            }
            int i = s.IndexOf('/');
            if (i < 0)
            {
                throw new ArgumentException(s);
            }
            sbyte ax = FromInt8String(s.Substring(0, i));
            sbyte ay = FromInt8String(s.Substring(i + 1));
            // The division is in double, so a zero denominator gives infinity or NaN instead of
            // throwing.
            return (double) ax / ay;
        }

        public static String ToRational32String(int numerator, int denominator)
        {
            return ToInt32String(numerator) + "/" + ToInt32String(denominator);
        }

        /// <summary>
        /// Same parsing as the 8-bit rational, with 32-bit sides. A zero denominator also yields
        /// infinity or NaN.
        /// </summary>
        public static double FromRational32String(String s) 
        {
            if (String.IsNullOrEmpty(s))
            {
                throw new ArgumentNullException();
            }
            int i = s.IndexOf('/');
            if (i < 0) 
            {
                throw new ArgumentException(s);
            }
            int ax = FromInt32String(s.Substring(0, i));
            int ay = FromInt32String(s.Substring(i + 1));
            return (double) ax / ay;
        }

        public static String ToRational64String(long numerator, long denominator)
        {
            return ToInt64String(numerator) + "/" + ToInt64String(denominator);
        }

        /// <summary>
        /// Same parsing as the 8-bit rational, with 64-bit sides, and the result is divided in
        /// double.
        /// </summary>
        public static double FromRational64String(String s) 
        {
            if (String.IsNullOrEmpty(s))
            {
                throw new ArgumentNullException();
            }
            int i = s.IndexOf('/');
            if (i < 0) 
            {
                throw new ArgumentException(s);
            }
            long ax = FromInt64String(s.Substring(0, i));
            long ay = FromInt64String(s.Substring(i + 1));
            return (double) ax / ay;
        }
    }
}
