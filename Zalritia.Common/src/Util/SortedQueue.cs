/*
 * Priority queue ordered by the comparer's order of keys, where items pushed with equal keys come
 * out in push order. Each dictionary value is either one TValue or, once a key has two or more
 * items, a list of them. _count tracks the total items across all keys, while ToString reports the
 * number of distinct keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Zalritia.Common.Util
{
	public class SortedQueue<TKey, TValue>
		where TValue : class
	{
		SortedDictionary<TKey, object> _queue;
		int _count;
		
		public SortedQueue( IComparer<TKey> comparer )
		{
			_queue = new SortedDictionary<TKey, object>( comparer );
		}

		public void Push( TKey sortKey, TValue item )
		{
			if ( item == null )
				throw new ArgumentNullException( "item" );

			object q;
			_queue.TryGetValue( sortKey, out q );
			if ( q != null )
			{
				IList<TValue> subQueue;
				// A second item for a key turns the single stored item into a list of two.
				if ( q is TValue )
				{
					subQueue = new List<TValue>(2);
					subQueue.Add( (TValue) q );
					_queue[sortKey] = subQueue;
				}
				else
				{
					subQueue = (IList<TValue>) q;
				}
				subQueue.Add( item );
			}
			else
			{
				_queue[sortKey] = item;
			}
			Interlocked.Increment( ref _count );
		}

		public TValue Pop()
		{
			// An empty queue returns null instead of throwing.
			if ( _queue.Count == 0 )
				return default(TValue);

			var pair = _queue.First();
			var l = pair.Value;
			TValue item = l as TValue;
			if ( item != null )
			{
				_queue.Remove( pair.Key );
			}
			else
			{
				var subQueue = (IList<TValue>) l;
				item = subQueue[0];
				// When two items remain, the survivor is stored alone, keeping lists for keys with
				// at least two items.
				if ( subQueue.Count == 2 )
					_queue[ pair.Key ] = subQueue[1];
				else
					subQueue.RemoveAt( 0 );
			}

			Interlocked.Decrement( ref _count );
			return item;
		}

		public TKey FirstKey
		{
			get	{ return _queue.Count == 0 ? default(TKey) : _queue.First().Key; }
		}

		public int Count
		{
			get { return _count; }
		}

		public override string ToString()
		{
			return _queue.Count + " items";
		}
		
		public int Remove( TKey key, Func<TValue,bool> pred )
		{
			object l;
			_queue.TryGetValue( key, out l );
			if ( l == null )
				return 0;

			int removed = 0;
			TValue item = l as TValue;
			if ( item != null )
			{
				if ( pred( item ) )
				{
					_queue.Remove( key );
					removed = 1;
				}
			}
			else
			{
				var subQueue = (IList<TValue>) l;
				// Walking backwards keeps indices not yet visited valid after RemoveAt.
				for ( int i=subQueue.Count -1 ; i >= 0 ; --i )
				{
					item = subQueue[i];
					if ( pred( item ) )
					{
						subQueue.RemoveAt( i );
						++ removed;
					}
				}
				// The list is collapsed back to a single item, or the key is removed when nothing
				// is left.
				if ( subQueue.Count == 1 )
					_queue[key] = subQueue[0];
				else if ( subQueue.Count == 0 )
					_queue.Remove( key );
			}
			_count -= removed;
			return removed;
		}

		public void Clear()
		{
			_queue.Clear();
			_count = 0;
		}
	}
}
