// Stand-in for System.Windows.Interactivity, which is not served here: only what the behaviours in
// Scene/src/Util/Behaviors and the views' XAML use. A behaviour is attached to an element through
// the attached Interaction.Behaviors collection; the collection is a Freezable, so the behaviours'
// bindings see the element's DataContext.
using System.Collections.Specialized;
using System.Windows.Media.Animation;

namespace System.Windows.Interactivity
{
	public abstract class Behavior : Animatable
	{
		internal abstract void Attach(DependencyObject target);

		internal abstract void Detach();

		protected override Freezable CreateInstanceCore()
		{
			return (Freezable)Activator.CreateInstance(GetType());
		}
	}

	public abstract class Behavior<T> : Behavior where T : DependencyObject
	{
		protected T AssociatedObject { get; private set; }

		protected virtual void OnAttached()
		{
		}

		protected virtual void OnDetaching()
		{
		}

		internal override void Attach(DependencyObject target)
		{
			AssociatedObject = (T)target;
			OnAttached();
		}

		internal override void Detach()
		{
			OnDetaching();
			AssociatedObject = null;
		}
	}

	public sealed class BehaviorCollection : FreezableCollection<Behavior>
	{
		private readonly DependencyObject _owner;

		internal BehaviorCollection(DependencyObject owner)
		{
			_owner = owner;
			((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
		}

		private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
			{
				foreach (Behavior behavior in e.OldItems) behavior.Detach();
			}
			if (e.NewItems != null)
			{
				foreach (Behavior behavior in e.NewItems) behavior.Attach(_owner);
			}
		}

		protected override Freezable CreateInstanceCore()
		{
			return new BehaviorCollection(_owner);
		}
	}

	public static class Interaction
	{
		// Registered under another name than the getter's, so that XAML adds to the collection that
		// GetBehaviors creates instead of setting a new one.
		private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
			"ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

		public static BehaviorCollection GetBehaviors(DependencyObject obj)
		{
			var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
			if (behaviors == null)
			{
				behaviors = new BehaviorCollection(obj);
				obj.SetValue(BehaviorsProperty, behaviors);
			}
			return behaviors;
		}
	}
}
