using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Scene.Model.UI {
    public static class UIModelUtil {
        /// <summary>
        /// Returns the property that a getter expression such as () =&gt; Name reads. Anything
        /// else (a field, a method call, a constant) throws ArgumentException, so a wrong
        /// expression fails at the first notification rather than raising a wrong name.
        /// </summary>
        public static PropertyInfo EnsureProperty<T>(Expression<Func<T>> propGet) {
            if (propGet == null)
                throw new ArgumentNullException("propGet");

            Expression body = propGet.Body;
            // A property read converted to T (e.g. boxed to object) is unwrapped to the read itself.
            var unary = body as UnaryExpression;
            if (unary != null && (unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked))
                body = unary.Operand;

            var member = body as MemberExpression;
            var prop = member == null ? null : member.Member as PropertyInfo;
            if (prop == null)
                throw new ArgumentException("Expression should be ()=>PropertyName. " + propGet);

            return prop;
        }
    }
}
