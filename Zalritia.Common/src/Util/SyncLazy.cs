using System;
using System.Threading;

namespace Zalritia.Common.Util {
  /// <summary>
  /// Provides thread-safe, on-demand initialization/reset/re-initialization for value types.
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class SyncLazy<T> {
    /// <summary>
    /// The wrapper object makes "not created" (null holder) distinct from a stored default(T).
    /// </summary>
    private class Holder<TValue> {
      public readonly TValue value;
      public Holder(TValue value) {
        this.value = value;
      }
    }

    private Holder<T> _holder;
    private Func<T> _factory;

    /// <summary>
    /// Constructs new thread-safe lazy container with given factory method.
    /// </summary>
    /// <param name="factory">the factory method to use for construct a container instance</param>
    public SyncLazy(Func<T> factory) {
      _factory = factory;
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
        // Reading a holder reference gives a consistent value even for T larger than a pointer.
        Holder<T> h = _holder;
        if (h != null) {
          return h.value;
        }

        // The lock lets only one thread call the factory at a time; Reset and Set do not take it.
        lock (this) {
          h = _holder;
          while (h == null) {
            h = new Holder<T>(_factory());
            // Publishes only into an empty slot; a holder stored by Set meanwhile is kept instead.
            if (null == Interlocked.CompareExchange(ref _holder, h, null)) {
              break;
            }
            // Takes the winner's holder; if a Reset cleared it, the loop calls the factory again.
            h = _holder;
          }
          return h.value;
        }
      }
    }

    /// <summary>
    /// Determines whether the value has been created.
    /// </summary>
    public bool IsCreated {
      get { return _holder != null; }
    }

    /// <summary>
    /// Resets the value and returns previous value.
    /// </summary>
    /// <returns></returns>
    public T Reset() {
      // When the value was never created, default(T) is returned, which cannot be told apart from
      // a stored default.
      Holder<T> h = Interlocked.Exchange(ref _holder, null);
      if (h != null) {
        return h.value;
      }
      return default(T);
    }

    /// <summary>
    /// Gets the previously created value or null if not created
    /// value will not be created if the value was not created previously.
    /// </summary>
    /// <returns></returns>
    public T GetIfCreated() {
      Holder<T> h = _holder;
      if (h != null) {
        return h.value;
      }
      return default(T);
    }

    /// <summary>
    /// Sets the new value.
    /// </summary>
    /// <param name="newValue">The new value.</param>
    /// <returns>the previous value</returns>
    public T Set(T newValue) {
      // A fresh holder is stored on every call, so setting default(T) still counts as created.
      Holder<T> h = Interlocked.Exchange(ref _holder, new Holder<T>(value: newValue));
      if (h != null) {
        return h.value;
      }
      return default(T);
    }

    /// <summary>
    /// Sets the value only if value has not been yet created.
    /// </summary>
    /// <param name="newValue">The new value.</param>
    /// <returns></returns>
    public bool SetIfAbsent(T newValue) {
      // Allocates a holder even when the call fails because a value is already present.
      return null == Interlocked.CompareExchange(ref _holder, new Holder<T>(value: newValue), null);
    }

    public override string ToString() {
      Holder<T> h = _holder;
      if (h != null) {
        return "Lazy[" + h.value + "]";
      }
      return "Lazy(unset)";
    }
  }
}
