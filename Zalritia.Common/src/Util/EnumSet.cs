/*
 * Wraps an enum value as a mutable set of bit flags. The static constructor picks a prototype
 * IBitOp once per enum type from the enum's underlying integer type: unsigned types are held as
 * ulong, signed types as long. Each EnumSet gets its own op from the prototype's Create. Every
 * operation converts the flag to that integer through IConvertible and applies bitwise logic, and
 * GetValue converts the stored integer back through RxTypeUtil.Convert.
 */
using System;
using System.Text;
using System.Globalization;

namespace Zalritia.Common.Util
{
    public class EnumSet<T> where T: struct, IComparable, IFormattable
    {
        /// <summary>
        /// Create lets the single static prototype produce a separate op for each instance; Set
        /// returns whether all bits of the flag were on before the change.
        /// </summary>
        interface IBitOp
        {
            IBitOp Create(T value);
            T GetValue();
            bool IsSet(T flag);
            bool Set(T flag, bool on);
            void SetValue(T flag);
        }

        class UInt64Op : IBitOp
        {
            ulong _value;

            internal UInt64Op() : this(default(T)) { }

            UInt64Op(T value)
            {
                SetValue(value);
            }

            public T GetValue()
            {
                return RxTypeUtil.Convert<T>(_value);
            }

            public bool IsSet(T flag)
            {
                ulong n = ToValue(flag);
                // True only when every bit of the flag is present: with value 0b0101 and flag
                // 0b0110, the AND is 0b0100, which differs from the flag, so false. A zero flag is
                // reported as set.
                return (_value & n) == n;
            }

            public bool Set(T flag, bool on)
            {
                ulong n = ToValue(flag);
                // The old state is taken before the change, so Set and Clear report what was there
                // before.
                bool old = (_value & n) == n;
                if (on)
                {
                    _value |= n;
                    return old;
                }
                // Clearing removes every bit of the flag, including bits that were on when others
                // were not.
                _value &= ~n;
                return old;
            }

            public void SetValue(T flag)
            {
                _value = ToValue(flag);
            }

            ulong ToValue(T flag)
            {
                return ((IConvertible)flag).ToUInt64(CultureInfo.InvariantCulture);
            }

            public override string ToString()
            {
                return GetValue().ToString();
            }

            public IBitOp Create(T value)
            {
                return new UInt64Op(value);
            }
        }

        class Int64Op : IBitOp
        {
            long _value;
            internal Int64Op() : this(default(T)) { }

            Int64Op(T value)
            {
                SetValue(value);
            }

            public T GetValue()
            {
                return RxTypeUtil.Convert<T>(_value);
            }

            public bool IsSet(T flag)
            {
                long n = ToValue(flag);
                return (_value & n) == n;
            }

            public bool Set(T flag, bool on)
            {
                long n = ToValue(flag);
                bool old = (_value & n) == n;
                if (on)
                {
                    _value |= n;
                    return old;
                }
                _value &= ~n;
                return old;
            }

            public void SetValue(T flag)
            {
                _value = ToValue(flag);
            }

            long ToValue(T flag)
            {
                // Signed enums use the long path, so negative member values keep their sign
                // through the conversion.
                return ((IConvertible)flag).ToInt64(CultureInfo.InvariantCulture);
            }

            public override string ToString()
            {
                return GetValue().ToString();
            }

            public IBitOp Create(T value)
            {
                return new Int64Op(value);
            }
        }

        static readonly IBitOp _factory;
        /// <summary>
        /// Runs once per enum type T. An underlying type not listed here throws, and that surfaces
        /// as a TypeInitializationException on first use of EnumSet&lt;T&gt;.
        /// </summary>
        static EnumSet()
        {
            var underlyingType = Enum.GetUnderlyingType(typeof(T));
            switch (System.Type.GetTypeCode(underlyingType))
            {
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    _factory = new UInt64Op();
                    break;
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                    _factory = new Int64Op();
                    break;
                default:
                    throw new InvalidOperationException("Unknown underlying type=" + typeof(T) + "->" + underlyingType);
            }
        }

        IBitOp _op;
        /// <summary>
        /// Starts from default(T), the value with no bits set.
        /// </summary>
        public EnumSet() : this(default(T)) { }
        public EnumSet(T value)
        {
            _op = _factory.Create(value);
        }

        public T GetValue() { return _op.GetValue(); }
        public bool IsSet(T flag)
        {
            return _op.IsSet(flag);
        }

        /// <summary>
        /// Returns true if the flag was already fully set before this call.
        /// </summary>
        public bool Set(T flag)
        {
            return _op.Set(flag, true);
        }

        /// <summary>
        /// Returns true if the flag was fully set before it was cleared.
        /// </summary>
        public bool Clear(T flag)
        {
            return _op.Set(flag, false);
        }

        /// <summary>
        /// Replaces the whole value, not just one flag.
        /// </summary>
        public void SetValue(T flag)
        {
            _op.SetValue(flag);
        }

        public override string ToString()
        {
            return _op.ToString();
        }

        /// <summary>
        /// A null EnumSet throws here, because GetValue is called on it.
        /// </summary>
        public static implicit operator T(EnumSet<T> e) { return e.GetValue(); }
    }
}
