/*
 * Collects static UI helpers. The static constructor detects design mode once and looks up the
 * static AddValidationError and RemoveValidationError methods on WPF's Validation class by
 * reflection, including non-public members. SetError and ResetError use those methods to attach
 * and detach a hand-made ValidationError on any DependencyObject. An attached property remembers
 * the last such error per object. The remaining helpers work with property expressions, map
 * exceptions to user-facing messages, cache frozen dialog icons, and create async operations that
 * raise completion on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Zalritia.Common;
using Zalritia.Common.Async;
using Scene.Model.UI;
using Scene.Mvvm.View;
using Scene.Resources;
using Scene.Util.Converters;

namespace Scene.Util {
    /// <summary>
    /// Utility methods for UI.
    /// </summary>
    public static class UIUtil {
        /// <summary>
        /// Read once in the static constructor, so it cannot change for the lifetime of the
        /// process.
        /// </summary>
        private static readonly bool _isInDesignMode;

        private static readonly MethodInfo _addValidationError;
        private static readonly MethodInfo _removeValidationError;

        static UIUtil() {
            try {
                // The designer overrides this property's default metadata to true, while at run
                // time it stays false; any failure to read it counts as run time.
                _isInDesignMode = (bool)DependencyPropertyDescriptor.FromProperty(DesignerProperties.IsInDesignModeProperty, typeof(FrameworkElement)).Metadata.DefaultValue;
            }
            catch {
                _isInDesignMode = false;
            }

            MethodInfo mi = null;
            try {
                // Matched by name and by the exact signature (ValidationError, DependencyObject,
                // bool). If nothing matches or the lookup throws, the field stays null and
                // SetError and ResetError skip that step.
                mi = typeof(Validation).GetMethod("AddValidationError", 
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, 
                    null, 
                    new Type[] { typeof(ValidationError), typeof(DependencyObject), typeof(bool) }, 
                    null);
            }
            catch { }
            _addValidationError = mi;

            mi = null;
            try {
                mi = typeof(Validation).GetMethod("RemoveValidationError",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(ValidationError), typeof(DependencyObject), typeof(bool) },
                    null);
            }
            catch { }
            _removeValidationError = mi;
        }

        /// <summary>
        /// Gets whether the app is in the design-time or not.
        /// </summary>
        public static bool IsInDesignMode {
            get { return _isInDesignMode; }
        }

        /// <summary>
        /// Copies a value from the property chain to the target object.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="propGet"></param>
        /// <param name="dst"></param>
        /// <returns>
        /// true if the value changed.
        /// </returns>
        public static bool TryCopy<T>(Expression<Func<T>> propGet, object dst) {
            // The PropertyInfo comes from the expression through UIModelUtil.EnsureProperty, and
            // the same PropertyInfo then reads and writes dst. Example: TryCopy(() => src.Name,
            // dst) compiles and evaluates src.Name, compares it with dst.Name, and assigns only if
            // they differ.
            var pi = UIModelUtil.EnsureProperty(propGet);
            var value = propGet.Compile()();
            var origValue = pi.GetValue(dst, null);
            // object.Equals copes with nulls and compares boxed values by value, so two nulls, or
            // two equal ints, count as unchanged.
            if (Equals(value, origValue)) {
                return false;
            }

            pi.SetValue(dst, value, null);
            return true;
        }

        /// <summary>
        /// Accepts only a body that is a property access, such as () =&gt; Foo.Bar, and returns the
        /// last property name, here "Bar". Field access or method calls are rejected with
        /// ArgumentException.
        /// </summary>
        public static string PropertyName<T>(Expression<Func<T>> propGet) {
            var exp = propGet.Body as MemberExpression;
            if (exp == null) {
                throw new ArgumentException("Expression should be ()=>PropertyName." + exp);
            }
            var pi = exp.Member as PropertyInfo;
            if (pi == null) {
                throw new ArgumentException("Expression should be ()=>PropertyName." + exp);
            }

            return pi.Name;
        }

        /// <summary>
        /// Expects the form () =&gt; holder.Prop, where holder is a field read from a constant:
        /// either a captured local's closure object or "this". It walks property, then field, then
        /// constant to recover the object that owns Prop. Any other shape makes the cast below or a
        /// null dereference throw.
        /// </summary>
        public static bool TryUpdate<T>(Expression<Func<T>> propGet, object value) {
            var outerExp = propGet.Body as MemberExpression;
            if (outerExp == null) {
                throw new ArgumentException("Expression should be ()=>PropertyName." + outerExp);
            }
            var outerPi = outerExp.Member as PropertyInfo;
            if (outerPi == null) {
                throw new ArgumentException("Expression should be ()=>PropertyName." + outerExp);
            }

            var innerExp = outerExp.Expression as MemberExpression;
            var constExp = (ConstantExpression)innerExp.Expression;
            // The field is looked up by name on the runtime type of the constant, with public and
            // non-public instance flags, and its current value becomes the target object.
            var tgt = constExp.Value.GetType().GetField(innerExp.Member.Name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(constExp.Value);

            // The current value is read by evaluating the compiled expression; if it equals the
            // new value, nothing is written and false is returned.
            var origValue = propGet.Compile()();
            if (Equals(origValue, value)) {
                return false;
            }

            outerPi.SetValue(tgt, value, null);
            return true;
        }

        /// <summary>
        /// Per-object slot for the ValidationError that SetError added most recently, so a later
        /// SetError or ResetError can find and remove it.
        /// </summary>
        private static readonly DependencyProperty LastErrorProperty = DependencyProperty.RegisterAttached("LastError", typeof(ValidationError), typeof(UIUtil));

        /// <summary>
        /// Does nothing when no error has been recorded or when the reflected remove method was not
        /// found.
        /// </summary>
        public static void ResetError(this DependencyObject obj, bool shouldRaiseEvent = true) {
            var lastError = obj.GetValue(LastErrorProperty) as ValidationError;
            removeError(obj, lastError, shouldRaiseEvent);
        }

        private static void removeError(DependencyObject obj, ValidationError error, bool shouldRaiseEvent) {
            if (error != null && _removeValidationError != null) {
                // Static method, hence the null target; the argument order matches the signature
                // used in the lookup.
                _removeValidationError.Invoke(null, new object[] { error, obj, shouldRaiseEvent });
            }
        }

        /// <summary>
        /// The new error is added before the previous one is removed, so the element's error state
        /// stays set throughout the swap. The old error's removal always raises the event, whatever
        /// shouldRaiseEvent says.
        /// </summary>
        public static void SetError(this DependencyObject obj, string errorMessage, bool shouldRaiseEvent = true) {
            var lastError = obj.GetValue(LastErrorProperty) as ValidationError;

            // A ValidationError needs a rule and a binding group to be constructed; the rule here
            // always reports valid.
            var error = new ValidationError(NullValidationRule.Instance, new BindingGroup(), errorMessage, null);
            if (_addValidationError != null) {
                _addValidationError.Invoke(null, new object[] { error, obj, shouldRaiseEvent });
                // Recorded only when the add method exists, since an error that was never attached
                // has nothing to remove later.
                obj.SetValue(LastErrorProperty, error);
            }
            if (lastError != null) {
                removeError(obj, lastError, true);
            }
        }

        public static string GetErrorMessage(Exception error) {
            return GetErrorMessage(error, null);
        }

        public static string GetErrorMessage(Exception error, string defaultMessage) {
            var userEx = error as UserException;
            if (userEx != null) {
                return userEx.Message;
            }

            // Only a UserException's own message reaches the caller. Any other exception,
            // including null, gives defaultMessage or, when that is null, ModelTexts.Model.
            defaultMessage = defaultMessage ?? ModelTexts.Model;
            return defaultMessage;
        }

        /// <summary>
        /// Process-wide icon cache guarded by a lock, because ToBitmapSource can be called from any
        /// thread.
        /// </summary>
        private static readonly IDictionary<AlertDialogIcon, BitmapSource> _icons = new Dictionary<AlertDialogIcon, BitmapSource>();

        private static BitmapSource createBitmap(AlertDialogIcon icon) {
            switch (icon) {
                case AlertDialogIcon.Error:
                    return ImageSourceConverter.ToBitmapSource(UIIcons.Error);
                case AlertDialogIcon.Warning:
                    return ImageSourceConverter.ToBitmapSource(UIIcons.Warning);
                case AlertDialogIcon.Info:
                    return ImageSourceConverter.ToBitmapSource(UIIcons.Info);
            }
            return null;
        }

        public static BitmapSource ToBitmapSource(AlertDialogIcon icon) {
            if (icon == AlertDialogIcon.None) {
                return null;
            }

            lock (_icons) {
                BitmapSource bmi;
                // Misses are stored as well, so an icon with no mapping in createBitmap is cached
                // as null and not rebuilt on every call.
                if (!_icons.TryGetValue(icon, out bmi)) {
                    bmi = createBitmap(icon);
                    if (bmi != null) {
                        // A frozen bitmap is read-only and can be used from threads other than the
                        // one that created it, which the shared cache needs.
                        bmi.Freeze();
                    }
                    _icons[icon] = bmi;
                }
                return bmi;
            }
        }

        /// <summary>
        /// Creates a new instance of <see cref="DelegatingAsyncOperation&lt;T>"/>
        /// with UI thread support.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static DelegatingAsyncOperation<T> CreateAsyncOperation<T>() {
            // Completion callbacks of the returned operation are marshalled to the UI thread by
            // UIDelegatingOperation.
            return new UIDelegatingOperation<T>();
        }

        private class NullValidationRule : ValidationRule
        {
            public static readonly NullValidationRule Instance = new NullValidationRule();

            public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo) {
                return ValidationResult.ValidResult;
            }
        }

        class UIDelegatingOperation<T> : DelegatingAsyncOperation<T> {
            protected override void RaiseCompleted(Action action) {
                // Each completion goes through UIExecutors.Dispatch, so it runs later on the UI
                // thread even when raised there already, and exceptions from it are caught and
                // logged rather than rethrown.
                UIExecutors.Dispatch(() => base.RaiseCompleted(action));
            }
        }
    }
}
