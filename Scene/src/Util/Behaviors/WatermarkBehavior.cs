/*
 * Shows placeholder text inside an empty text box, password box, rich text box or selector. The
 * control's Background is replaced with a VisualBrush of a Label holding Text in Style, and the
 * original background is put back when the control gets focus. The original brush is captured once
 * on attach; focus events then toggle the watermark, and Text or Style changes rebuild it only
 * while it is shown. Because the control may have no size yet when attached, a polling loop
 * retries showing it for a bounded number of attempts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interactivity;
using System.Windows.Media;
using Zalritia.Common;
using Zalritia.Common.Util;

namespace Scene.Util.Behaviors {
    /// <summary>
    /// textboxなどにウォーターマークを表示します。
    /// 
    /// ウインドウの表示前にウォーターマークの指定をすると、背景色の指定が再描画されず、透過背景なままになってしまいます。
    /// そのため、Visibility==Visibleになるまで指示を遅延実行しています。 
    /// ただし、どのイベントをフックするのが良いか分からないため、手詰まりで、非同期にポーリングしています。
    /// </summary>
    public class WatermarkBehavior : Behavior<Control> {

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
           "Text", typeof(string), typeof(WatermarkBehavior),
           new FrameworkPropertyMetadata (string.Empty, FrameworkPropertyMetadataOptions.AffectsRender, (c, e) => { 
               var w = c as WatermarkBehavior; 
               if (w != null) w.TryUpdateWatermark(); 
           }));

        public static readonly DependencyProperty StyleProperty = DependencyProperty.Register(
            "Style", typeof(Style), typeof(WatermarkBehavior), 
            new FrameworkPropertyMetadata ((Style)null, FrameworkPropertyMetadataOptions.AffectsRender, (c, e) => { 
                var w = c as WatermarkBehavior; 
                if (w != null) w.TryUpdateWatermark(); 
            }));

        public string Text {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public Style Style {
            get { return (Style)GetValue(StyleProperty); }
            set { SetValue(StyleProperty, value); }
        }

        /// <summary>
        /// True while Background holds the watermark brush; keeps show and hide idempotent.
        /// </summary>
        private bool _watermark;
        private Control _target;
        /// <summary>
        /// Background as it was at attach time; every hide restores this brush.
        /// </summary>
        private Brush _defaultBrush;

        protected override void OnAttached() {
            base.OnAttached();
            _target = AssociatedObject;
            if (_target == null) {
                return;
            }

            _defaultBrush = _target.Background;

            _target.GotFocus += OnGotFocus;
            _target.LostFocus += OnLostFocus;

            // First attempt after 250, then every 100, at most 20 attempts in all: the last try
            // comes 250 + 19 × 100 = 2150 after attach, in UIExecutors.Schedule delay units.
            tryShowWatermarkLater(250, 100, 20);
        }

        /// <summary>
        /// rest counts the remaining attempts; each failed attempt schedules the next with rest -
        /// 1, and nothing is scheduled once it reaches 0. Polling also stops for good as soon as a
        /// check finds the control focused or the watermark shown.
        /// </summary>
        private void tryShowWatermarkLater(int initialDelay, int nextDelay, int rest) {
            if (rest == 0) {
                return;
            }
            UIExecutors.Schedule(() => {
                if (_target == null || _target.IsFocused) {
                    return;
                }

                if (TryShowWatermark()) {
                    return;
                }

                tryShowWatermarkLater(nextDelay, nextDelay, rest - 1);
            }, initialDelay);
        }

        protected void OnLostFocus(object sender, RoutedEventArgs e)
        {
            TryShowWatermark();
        }

        protected void OnGotFocus(object sender, RoutedEventArgs e)
        {
            TryHideWatermark();
        }


        /// <summary>
        /// Returns false while the control has no layout size or already has content, which makes
        /// polling retry; returns true when the watermark was shown now or was already showing.
        /// </summary>
        public bool TryShowWatermark()
        {
            if (_target == null || _target.ActualWidth == 0d || _target.ActualHeight == 0d)
            {
                return false;
            }
            if (_watermark)
            {
                return true;
            }
            if (!IsWatermarkRequired(_target))
            {
                return false;
            }

            _watermark = true;
            updateWatermark();

            return true;
        }

        /// <summary>
        /// Emptiness test per control type. For RichTextBox, whitespace-only text counts as empty,
        /// so a document holding only paragraph breaks shows the watermark. Any control that is not
        /// one of the three text controls is cast to Selector, so this cast throws for other
        /// control types.
        /// </summary>
        protected virtual bool IsWatermarkRequired(Control c) {
            var text = c as TextBox;
            if (text != null) {
                return string.IsNullOrEmpty(text.Text);
            }

            var pass = c as PasswordBox;
            if (pass != null) {
                return string.IsNullOrEmpty(pass.Password);
            }

            var rich = c as RichTextBox;
            if (rich != null) {
                var doc = rich.Document;
                if (doc == null) {
                    return true;
                }
                return string.IsNullOrWhiteSpace(new TextRange(doc.ContentStart, doc.ContentEnd).Text);
            }

            // Treat selctor.
            return ((Selector)c).SelectedItem == null;
        }

        /// <summary>
        /// Returns true when the watermark is not showing afterwards; false only when no control is
        /// attached.
        /// </summary>
        public bool TryHideWatermark()
        {
            if (_target == null)
            {
                return false;
            }
            if (!_watermark)
            {
                return true;
            }

            _watermark = false;
            this._target.Background = this._defaultBrush;

            return true;
        }

        /// <summary>
        /// Called from the Text and Style change callbacks; while the watermark is hidden, new
        /// values take effect at the next show.
        /// </summary>
        public bool TryUpdateWatermark()
        {
            if (!_watermark)
            {
                return false;
            }

            updateWatermark();
            return true;
        }

        private void updateWatermark()
        {
            // A new Label is built on every update, sized to the control's current ActualWidth;
            // its height is left unset.
            var control = new Label();
            // Style is referred by Label. (doesn't refer by VisualBrush)
            var style = this.Style;
            if (style != null)
            {
                control.Style = style;
            }
            control.Width = this._target.ActualWidth;
            control.Content = this.Text;
            
            // It cannot be transparent brush.
            var b = new VisualBrush(control);
            // Stretch.None keeps the label at its natural size instead of scaling it over the
            // whole control.
            b.Stretch = Stretch.None;
            this._target.Background = b;
        }


        protected override void OnDetaching()
        {
            detach();
            base.OnDetaching();
        }


        /// <summary>
        /// Restores the original background before unsubscribing, so a detached control is not left
        /// showing placeholder text.
        /// </summary>
        private void detach()
        {
            if (_target != null)
            {
                TryHideWatermark();

                _target.GotFocus -= OnGotFocus;
                _target.LostFocus -= OnLostFocus;
            }
        }

    }
}
