/*
 * Stores items in one linked list per level, from 0 to maxLevel, and hands them out highest level
 * first. Within a level items come out first in, first out, unless AddFirst is used. Each item
 * keeps its own list node in QueueCookie; this lets Remove and UpdateLevel unlink it without
 * searching and detect an item that is not in the named level. Every path that takes an item out
 * sets the cookie back to null. _empty caches the result of IsEmpty, and the class does no locking
 * of its own.
 */
using System;
using System.Collections.Generic;

namespace Zalritia.Common.Util
{
    /// <summary>
    /// 優先順位付きキュークラスです。
    /// </summary>
    /// <typeparam name="T">アイテムの型です。</typeparam>
    public class PriorityQueue<T> where T : class, IPriorityQueueItem
    {
        /// <summary>
        /// キューです。
        /// </summary>
        readonly LinkedList<T>[] _queues;

        /// <summary>
        /// <see cref="PriorityQueue{T}"/> クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="maxLevel">最大レベルです。</param>
        public PriorityQueue(int maxLevel)
        {
            // maxLevel 3, for example, gives four lists, for levels 0 to 3. A level outside that
            // range throws IndexOutOfRangeException when the array is indexed.
            _queues = new LinkedList<T>[maxLevel + 1];
            for (var i = 0; i < _queues.Length; ++i)
                _queues[i] = new LinkedList<T>();
        }

        /// <summary>
        /// 値のない状態。
        /// </summary>
        private const int Unknown = -1;

        /// <summary>
        /// 空ではない状態。
        /// </summary>
        private const int NotEmpty = 0;

        /// <summary>
        /// 空の状態。
        /// </summary>
        private const int Empty = 1;

        /// <summary>
        /// Adds set this to NotEmpty and Clear sets it to Empty. Removals set it to Unknown because
        /// they may or may not have emptied the queue.
        /// </summary>
        private int _empty = Unknown;

        /// <summary>
        /// キューからアイテムを順序の最も高いものから削除し取得します。
        /// </summary>
        /// <returns>アイテムです。</returns>
        public T Poll()
        {
            // Scanning from the last index down means a higher level always wins. For example,
            // with items at levels 1 and 3, level 3 comes out first.
            for (var i = _queues.Length - 1; i >= 0; --i)
            {
                var queue = _queues[i];
                var first = queue.First;
                if (first != null)
                {
                    // -1 is Unknown, which makes the next IsEmpty rescan the lists.
                    _empty = -1;
                    var item = first.Value;
                    queue.Remove(first);
                    // With a null cookie, a later Remove or UpdateLevel for this item returns
                    // false instead of touching another list.
                    item.QueueCookie = null;
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// キューからアイテムを順序の最も高いものから取得します。
        /// </summary>
        /// <returns>アイテムです。</returns>
        public T Peek()
        {
            // Peek leaves the item and its cookie in place, and returns null when every level is
            // empty.
            for (var i = _queues.Length - 1; i >= 0; --i)
            {
                var first = _queues[i].First;
                if (first != null)
                    return first.Value;
            }
            return null;
        }

        /// <summary>
        /// キューからアイテムを順序の最も高いものから削除し取得します。
        /// </summary>
        /// <param name="level">レベルです。</param>
        /// <returns>アイテムです。</returns>
        public T Poll(int level)
        {
            // Only the given level is checked; the other levels are not searched even when this
            // one is empty.
            var queue = _queues[level];
            var first = queue.First;
            if (first != null)
            {
                _empty = -1;
                var item = first.Value;
                queue.Remove(first);
                item.QueueCookie = null;
                return item;
            }
            return null;
        }

        /// <summary>
        /// キューからアイテムを順序の最も高いものから取得します。
        /// </summary>
        /// <param name="level">レベルです。</param>
        /// <returns>アイテムです。</returns>
        public T Peek(int level)
        {
            var first = _queues[level].First;
            if (first != null)
                return first.Value;
            return null;
        }

        /// <summary>
        /// 指定レベルのキューからアイテムを削除します。
        /// </summary>
        /// <param name="item">アイテムです。</param>
        /// <param name="level">レベルです。</param>
        /// <returns>削除に成功すれば真、なければ偽。</returns>
        public bool Remove(T item, int level)
        {
            // An item that was never added, or has already been taken out, has a null cookie and
            // is rejected here.
            var node = (LinkedListNode<T>)item.QueueCookie;
            if (node == null)
                return false;

            var queue = _queues[level];
            // The caller must pass the level the item is in; if the node belongs to another
            // level's list, nothing is removed.
            if (node.List != queue)
                return false;

            queue.Remove(item);
            // The cookie is cleared so the item is known to be out of every list.
            item.QueueCookie = null;
            _empty = -1;
            return true;
        }

        /// <summary>
        /// 指定したレベルのキューの最後にアイテムを追加する。
        /// </summary>
        /// <param name="item">アイテムです。</param>
        /// <param name="level">キューのレベルです。</param>
        public void AddLast(T item, int level)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            _empty = NotEmpty;
            // The returned node is stored as the cookie. The cookie only holds the node from the
            // latest add, so it refers to the most recent list the item was added to.
            item.QueueCookie = _queues[level].AddLast(item);
        }

        /// <summary>
        /// 指定したレベルのキューの最初にアイテムを追加する。
        /// </summary>
        /// <param name="item">アイテムです。</param>
        /// <param name="level">キューのレベルです。</param>
        public void AddFirst(T item, int level)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            _empty = NotEmpty;
            // The item goes ahead of every existing item at this level, so the next Poll at this
            // level returns it.
            item.QueueCookie = _queues[level].AddFirst(item);
        }

        /// <summary>
        /// 指定したアイテムのキューレベルを変更します。
        /// </summary>
        /// <param name="item">アイテムです。</param>
        /// <param name="newLevel">新しいレベルです。</param>
        /// <param name="oldLevel">古いレベルです。</param>
        /// <param name="moveToFirst">変更後のキュー先頭に移動するかどうか</param>
        /// <returns>変更に成功すれば真、なければ偽。</returns>
        public bool UpdateLevel(T item, int newLevel, int oldLevel, bool moveToFirst)
        {
            // The node from the cookie and the old level are checked in the same way as in Remove,
            // and false is returned without changes if either check fails.
            var node = (LinkedListNode<T>)item.QueueCookie;
            if (node == null)
                return false;

            var queue = _queues[oldLevel];
            if (node.List != queue)
                return false;

            // The node is unlinked directly, and the item is added again as a new node. The new
            // node replaces the cookie.
            queue.Remove(node);
            if (moveToFirst)
                item.QueueCookie = _queues[newLevel].AddFirst(item);
            else
                item.QueueCookie = _queues[newLevel].AddLast(item);

            // A move leaves the total count unchanged, so the cached empty state stays valid and
            // is not touched.
            return true;
        }

        /// <summary>
        /// 含まれているアイテムを全て削除します。
        /// </summary>
        /// <returns>削除したアイテムのリストです。</returns>
        public IList<T> Clear()
        {
            // When the queue is already empty, an empty list is returned and the cache is left
            // alone.
            var count = Count;
            var result = new List<T>(count);
            if (count == 0)
                return result;

            // Items are collected level by level from 0 upward, in list order, which is not the
            // order Poll would return them.
            foreach (var queue in _queues)
            {
                for (var i = queue.First; i != null; i = i.Next)
                {
                    var item = i.Value;
                    result.Add(item);
                    // Clearing each cookie keeps Remove and UpdateLevel from acting on items that
                    // are no longer queued.
                    item.QueueCookie = null;
                }
                queue.Clear();
            }
            _empty = Empty;
            return result;
        }

        /// <summary>
        /// 含まれているアイテムの数を取得します。
        /// </summary>
        public int Count
        {
            get
            {
                // The count is recomputed from every level on each read rather than kept as a
                // counter.
                var result = 0;
                foreach (var queue in _queues)
                    result += queue.Count;
                return result;
            }
        }

        /// <summary>
        /// 指定の件数よりも多いかどうか確認する。
        /// </summary>
        /// <param name="count">件数</param>
        /// <returns>含まれているアイテムの数が指定の件数より多い場合は真</returns>
        public bool GreaterThan(int count)
        {
            // The sum stops as soon as it passes the limit. With levels of size 1, 2 and 5 and
            // count 2, it returns true after the second level (1 + 2 = 3 > 2).
            var result = 0;
            foreach (var queue in _queues)
            {
                result += queue.Count;
                if (result > count)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// キューが空かどうかを調べます。
        /// </summary>
        /// <returns>キューが空なら真、何かあれば偽。</returns>
        public bool IsEmpty()
        {
            // A negative value means Unknown, so the lists are rescanned once and the answer is
            // cached until the next add or removal.
            if (_empty < 0)
                _empty = isEmptyImpl() ? Empty : NotEmpty;
            return _empty == Empty;
        }

        /// <summary>
        /// 指定したレベル以上のキューが空かどうかを調べます。
        /// </summary>
        /// <param name="minLevel">最低レベルです。</param>
        /// <returns>キューが空なら真、何かあれば偽。</returns>
        public bool IsEmpty(int minLevel)
        {
            // Level 0 covers every list, so the cached check is used for it.
            if (minLevel == 0)
                return IsEmpty();

            // Only levels from minLevel up are checked. For example, minLevel 2 with maxLevel 3
            // looks at lists 2 and 3.
            for (var i = minLevel; i < _queues.Length; ++i)
                if (_queues[i].Count > 0)
                    return false;

            return true;
        }

        /// <summary>
        /// キューが空かどうかを調べます。
        /// </summary>
        /// <returns>キューが空なら真、何かあれば偽。</returns>
        private bool isEmptyImpl()
        {
            // Stops at the first list that is not empty.
            foreach (var queue in _queues)
                if (queue.Count > 0)
                    return false;

            return true;
        }
    }
}
