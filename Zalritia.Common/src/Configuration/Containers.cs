/*
 * Holds one process-wide root container plus a per-thread stack of containers that override it.
 * Current returns the most recently pushed container on the calling thread, or Root when none is
 * pushed. Each PushContainer needs a matching PopContainer on the same thread, and the popped
 * container is disposed when it implements IDisposable. The extension methods turn TryResolve into
 * calls that throw or return a default value.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zalritia.Common.Logging;

namespace Zalritia.Common.Configuration
{
	public class Containers
	{
		private static IRxContainer _root;
		[ThreadStatic]
		private static LinkedList<IRxContainer> _current;


		public static IRxContainer Root
		{
			get { return _root; }
		}

		public static void Initialize(IRxContainer root)
		{
			if (root == null)
			{
				throw new ArgumentNullException("root");
			}
			// Only the first call sets the root. A later call throws unless it passes the same
			// instance, which is accepted again without error.
			Interlocked.CompareExchange(ref _root, root, null);
			if (_root != root)
			{
				throw new InvalidOperationException("Already initialized.");
			}
		}

		public static bool IsInitialized
		{
			get { return _root != null; }
		}

		public static IRxContainer Current
		{
			get
			{
				var v = _current;
				if (v == null)
				{
					return Root;
				}
				return v.First.Value;
			}
		}

		public static void PushContainer(IRxContainer container)
		{
			if (_current == null)
			{
				_current = new LinkedList<IRxContainer>();
			}
			// The newest container is kept at the head of the list, so Current reads First.
			_current.AddFirst(container);
		}

		public static void PopContainer()
		{
			if (_current == null)
			{
				throw new InvalidOperationException("Container is not pushed.");
			}
			var container = _current.First.Value;
			_current.RemoveFirst();
			// Emptying the stack sets the list back to null, so Current falls back to Root.
			if (_current.Count == 0)
			{
				_current = null;
			}
			var disposable = container as IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}
	}

	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class ObjectMappingAttribute : Attribute
	{
		public ObjectMappingAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	public class ResolveFailedException : InvalidOperationException
	{
		public ResolveFailedException()
		{
		}

		public ResolveFailedException(string message)
			: base(message)
		{
		}

		public ResolveFailedException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	public static class RxContainerExtensions
	{
		public static T Resolve<T>(this IRxContainer container)
		{
			object result;
			// A successful lookup that yields null still counts as a failure and throws
			// ResolveFailedException.
			if (container.TryResolve(typeof (T), out result) && result != null)
			{
				return (T) result;
			}
			throw new ResolveFailedException();
		}

		public static T ResolveOrDefault<T>(this IRxContainer container)
		{
			object result;
			if (container.TryResolve(typeof (T), out result) && result != null)
			{
				return (T) result;
			}
			return default(T);
		}

		public static object Resolve(this IRxContainer container, Type type)
		{
			object result;
			if (container.TryResolve(type, out result) && result != null)
			{
				return result;
			}
			throw new ResolveFailedException();
		}
	}
}
