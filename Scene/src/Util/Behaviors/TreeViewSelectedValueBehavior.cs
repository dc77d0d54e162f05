/*
 * Attached to a TreeView, copies the tree's SelectedValue into the bindable Target property each
 * time the selected item changes; setting Target does not change the tree's selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace Scene.Util.Behaviors
{
    /// <summary>
    /// TreeView固有の事象をビヘイビアー化したもの。
    /// </summary>
    public class TreeViewSelectedValueBehavior : Behavior<TreeView>
    {

        /// <summary>
        /// Not written until the first selection change, so it keeps its prior value until then.
        /// </summary>
        public static readonly DependencyProperty TargetProperty =
            DependencyProperty.Register("Target", typeof(object), typeof(TreeViewSelectedValueBehavior));

        

        private TreeView _target;

        public object Target
        {
            get { return GetValue(TargetProperty); }
            set { SetValue(TargetProperty, value); }
        }


        protected override void OnAttached()
        {
            base.OnAttached();
            _target = this.AssociatedObject;
            if (_target == null) return;

            _target.SelectedItemChanged += onSelectedItemChanged;
        }

        /// <summary>
        /// SelectedValue is read rather than e.NewValue, so Target follows the tree's
        /// SelectedValuePath when one is set.
        /// </summary>
        private void onSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            Target = _target.SelectedValue;
        }


        protected override void OnDetaching()
        {
            detach();
            base.OnDetaching();
        }


        private void detach()
        {
            if (_target != null)
            {
                _target.SelectedItemChanged -= onSelectedItemChanged;

            }
        }

    }
}
