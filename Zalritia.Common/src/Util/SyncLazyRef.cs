using System;
using System.Threading;

namespace Zalritia.Common.Util {
  /// <summary>
  /// Provides thread-safe, on-demand initialization/reset/re-initialization for reference types.
  /// </summary>
  /// <typeparam name="T">the type of the value to contain</typeparam>
  public class SyncLazyRef<T> where T : class {
    /// <summary>
    /// Sentinel meaning "not created", so that a null value set through Set can still count as
    /// created.
    /// </summary>
    private static readonly object Null = new object();
    private object _value;
    private Func<T> _factory;

    /// <summary>
    /// Constructs new thread-safe lazy container with given factory method.
    /// </summary>
    /// <param name="factory">the factory method to use for construct a container instance</param>
    public SyncLazyRef(Func<T> factory) {
      _factory = factory;
      _value = Null;
    }

    /// <summary>
    /// Gets the value, if the value is not created, create it via factory method.<br/>
    /// (thread-safe)
    /// </summary>
    /// <value>
    /// The value.
    /// </value>
    public T Value {
      get {
        // Fast path without a lock; once set, the value is read without locking.
        object v = _value;
        if (v != Null) {
          return (T)v;
        } else {
          // The lock lets only one thread call the factory at a time; Reset and Set do not take
          // it.
          lock (this) {
            v = _value;
            while (v == Null) {
              v = _factory();
              // Publishes the value only if the slot still holds the sentinel; if Set ran
              // meanwhile, its value wins and the factory result is dropped.
              if (Object.ReferenceEquals(Interlocked.CompareExchange(ref _value, v, Null), Null)) {
                break;
              }
              // Another thread stored a value first, so that value is taken; a Reset in between
              // sends the loop back to the factory.
              v = _value;
            }
          }
          return (T)v;
        }
      }
    }

    /// <summary>
    /// Determines whether the value has been created.
    /// </summary>
    public bool IsCreated {
      get { return !ReferenceEquals(_value, Null); }
    }

    /// <summary>
    /// Resets the value and returns previous value.
    /// </summary>
    /// <returns></returns>
    public T Reset() {
      // The previous value is swapped out atomically; the next Value call runs the factory again.
      object v = Interlocked.Exchange(ref _value, Null);
      if (v != Null) {
        return (T)v;
      }
      return null;
    }

    /// <summary>
    /// Gets the previously created value or null if not created
    /// value will not be created if the value was not created previously.
    /// </summary>
    /// <returns></returns>
    public T GetIfCreated() {
      object v = _value;
      if (v != Null) {
        return (T)v;
      }
      return null;
    }

    /// <summary>
    /// Sets the new value.
    /// </summary>
    /// <param name="newValue">The new value.</param>
    /// <returns>the previous value</returns>
    public T Set(T newValue) {
      // A null newValue is stored as is and counts as created; Value then returns null without
      // calling the factory.
      object v = Interlocked.Exchange(ref _value, newValue);
      if (v != Null) {
        return (T)v;
      }
      return null;
    }

    /// <summary>
    /// Sets the value only if value has not been yet created.
    /// </summary>
    /// <param name="newValue">The new value.</param>
    /// <returns></returns>
    public bool SetIfAbsent(T newValue) {
      // Fails once any value is present, including one stored by Set.
      return Object.ReferenceEquals(Interlocked.CompareExchange(ref _value, newValue, Null), Null);
    }

    public override string ToString() {
      object v = _value;
      if (v != Null) {
        return "Lazy[" + v + "]";
      }
      return "Lazy(unset)";
    }
  }
}
