/*
 * Copies a configured list of property pairs between objects of two types, in either direction,
 * and compares two objects of one type on those properties. Each Property call resolves two
 * properties from expressions through RxTypeUtil.EnsureProperty and stores a PropertyCopy with
 * optional converters; it returns this, so calls chain. CopyTo reads each source property,
 * converts the value with the pair's delegate or defaultConvert, and writes the target only when
 * the result differs per RxTypeUtil.Equals. It returns whether any property was written.
 * IsModified returns true at the first mapped property whose values differ.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq.Expressions;
using System.Reflection;

namespace Zalritia.Common.Util
{
    public class ObjectCopy<T1, T2>
    {
        interface ICopy
        {
            bool CopyTo(T1 src, T2 dst);
            bool CopyTo(T2 src, T1 dst);
            bool IsModified(T1 value1, T1 value2);
            bool IsModified(T2 value1, T2 value2);
        }

        /// <summary>
        /// One mapped property pair; the converters are stored untyped and run through
        /// DynamicInvoke, which wraps an exception they throw in a TargetInvocationException.
        /// </summary>
        class PropertyCopy : ICopy
        {
            PropertyInfo _t1;
            PropertyInfo _t2;
            Delegate _t1ToT2;
            Delegate _t2ToT1;

            public PropertyCopy(PropertyInfo t1, PropertyInfo t2, Delegate t1ToT2, Delegate t2ToT1)
            {
                _t1 = t1;
                _t2 = t2;
                _t1ToT2 = t1ToT2;
                _t2ToT1 = t2ToT1;
            }

            public bool CopyTo(T1 src, T2 dst)
            {
                var v = _t1.GetValue(src, null);
                if (_t1ToT2 != null) { v = _t1ToT2.DynamicInvoke(v); }
                else { v = defaultConvert(v, _t2.PropertyType); }
                var overwritten = _t2.GetValue(dst, null);
                // An equal value is not written, so the result reports a real change and the
                // setter is not called.
                if (RxTypeUtil.Equals(v, overwritten)) { return false; }

                _t2.SetValue(dst, v, null);
                return true;
            }

            public bool CopyTo(T2 src, T1 dst)
            {
                var v = _t2.GetValue(src, null);
                if (_t2ToT1 != null) { v = _t2ToT1.DynamicInvoke(v); }
                else { v = defaultConvert(v, _t1.PropertyType); }
                var overwritten = _t1.GetValue(dst, null);
                if (RxTypeUtil.Equals(v, overwritten)) { return false; }

                _t1.SetValue(dst, v, null);
                return true;
            }

            public bool IsModified(T1 lh, T1 rh)
            {
                // Only the T1 side of the pair is compared; the T2 property plays no part here.
                var first = _t1.GetValue(lh, null);
                var second = _t1.GetValue(rh, null);

                if (!RxTypeUtil.Equals(first, second)) { return true; }
                return false;
            }

            public bool IsModified(T2 lh, T2 rh)
            {
                var first = _t2.GetValue(lh, null);
                var second = _t2.GetValue(rh, null);

                if (!RxTypeUtil.Equals(first, second)) { return true; }
                return false;
            }
        }

        readonly IList<ICopy> _copies = new List<ICopy>();

        /// <summary>
        /// Either converter may be null, in which case defaultConvert handles that direction.
        /// </summary>
        public ObjectCopy<T1, T2> Property<R1, R2>(Expression<Func<R1>> t1, Expression<Func<R2>> t2,
            Func<R1, R2> t1ToT2, Func<R2, R1> t2ToT1)
        {
            // Only the PropertyInfo named in each expression is kept; the object the expression
            // refers to is not.
            var prop1 = RxTypeUtil.EnsureProperty<R1>(t1);
            var prop2 = RxTypeUtil.EnsureProperty<R2>(t2);
            var c = new PropertyCopy(prop1, prop2, t1ToT2, t2ToT1);
            _copies.Add(c);
            return this;
        }

        public ObjectCopy<T1, T2> Property<R1, R2>(Expression<Func<R1>> t1, Expression<Func<R2>> t2)
        {
            var prop1 = RxTypeUtil.EnsureProperty<R1>(t1);
            var prop2 = RxTypeUtil.EnsureProperty<R2>(t2);
            var c = new PropertyCopy(prop1, prop2, null, null);
            _copies.Add(c);
            return this;
        }

        /// <summary>
        /// Falls back to the given defaults: a null going into a value-type property yields the
        /// default, and so does any conversion that throws. For example, a null copied into an int
        /// property receives default2.
        /// </summary>
        public ObjectCopy<T1, T2> Property<R1, R2>(Expression<Func<R1>> t1, Expression<Func<R2>> t2, R1 default1, R2 default2)
        {
            var prop1 = RxTypeUtil.EnsureProperty<R1>(t1);
            var prop2 = RxTypeUtil.EnsureProperty<R2>(t2);
            var c = new PropertyCopy(prop1, prop2,
                new Func<R1, R2>(v1 =>
                {
                    if ((v1 == null) && prop2.PropertyType.IsValueType) { return default2; }
                    try
                    { return (R2)defaultConvert(v1, prop2.PropertyType); }
                    catch { return default2; }
                }),
                new Func<R2, R1>(v2 =>
                {
                    if ((v2 == null) && prop1.PropertyType.IsValueType) { return default1; }
                    try
                    { return (R1)defaultConvert(v2, prop1.PropertyType); }
                    catch { return default1; }
                }));
            _copies.Add(c);
            return this;
        }

        public bool CopyTo(T1 src, T2 dst)
        {
            if (src == null) { throw new ArgumentNullException("src"); }
            if (dst == null) { throw new ArgumentNullException("dst"); }

            bool modified = false;
            // The non-short-circuit |= runs every pair even after one has reported a change.
            foreach (var p in _copies) { modified |= p.CopyTo(src, dst); }
            return modified;
        }

        public bool CopyTo(T2 src, T1 dst)
        {
            if (src == null) { throw new ArgumentNullException("src"); }
            if (dst == null) { throw new ArgumentNullException("dst"); }

            bool modified = false;
            foreach (var p in _copies) { modified |= p.CopyTo(src, dst); }
            return modified;
        }

        public bool IsModified(T1 value1, T1 value2)
        {
            if (value1 == null) { throw new ArgumentNullException("value1"); }
            if (value2 == null) { throw new ArgumentNullException("value2"); }

            foreach (var p in _copies)
            {
                if (p.IsModified(value1, value2)) { return true; }
            }

            return false;
        }

        public bool IsModified(T2 value1, T2 value2)
        {
            if (value1 == null) { throw new ArgumentNullException("value1"); }
            if (value2 == null) { throw new ArgumentNullException("value2"); }
            foreach (var p in _copies)
            {
                if (p.IsModified(value1, value2)) { return true; }
            }

            return false;
        }

        public override string ToString()
        {
            return typeof(T1).FullName + "<=>" + typeof(T2).FullName;
        }

        /// <summary>
        /// Null stays null. A value from a different enum type is converted by its name from
        /// ToString("G"), so a Red member maps to the target member parsed from "Red". Everything
        /// else goes to RxTypeUtil.Convert.
        /// </summary>
        static object defaultConvert(object value, Type type)
        {
            if (value == null) { return null; }
            if (type.IsEnum)
            {
                var sctype = value.GetType();
                if ((type != sctype) && sctype.IsEnum)
                {
                    return RxTypeUtil.Convert(((System.Enum)value).ToString("G"), type);
                }
            }

            return RxTypeUtil.Convert(value, type);
        }
    }
}
