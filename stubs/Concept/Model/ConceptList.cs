// Stand-in for the Concept HMI framework (Concept.Model): lists of elements.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Concept.Model
{
    /// <summary>
    /// An ordered list of elements. An added item gets the list as Container (and leaves the list
    /// that held it before); a removed item whose Container is the list loses it. Enumeration works
    /// on a copy, so the list may change meanwhile.
    /// </summary>
    public abstract class ConceptList : ConceptElement, IEnumerable
    {
        private readonly List<ConceptElement> _items = new List<ConceptElement>();

        /// <summary>The type every item must have.</summary>
        public abstract Type ItemType { get; }

        public int Count
        {
            get
            {
                lock (_items)
                {
                    return _items.Count;
                }
            }
        }

        public void Add(ConceptElement item)
        {
            Insert(Count, item);
        }

        /// <summary>
        /// Inserts an item (clamped to the list). An element is in one list at a time: an item held
        /// by another list is taken out of it, and one already in this list is moved.
        /// </summary>
        public void Insert(int index, ConceptElement item)
        {
            CheckItem(item);
            if (item.Container is ConceptList previous && !ReferenceEquals(previous, this))
            {
                previous.Remove(item);
            }
            lock (_items)
            {
                _items.Remove(item);
                _items.Insert(Math.Max(0, Math.Min(index, _items.Count)), item);
            }
            item.Container = this;
        }

        public bool Remove(ConceptElement item)
        {
            bool removed;
            lock (_items)
            {
                removed = _items.Remove(item);
            }
            if (removed)
            {
                Release(item);
            }
            return removed;
        }

        public void RemoveAt(int index)
        {
            ConceptElement item;
            lock (_items)
            {
                item = _items[index];
                _items.RemoveAt(index);
            }
            Release(item);
        }

        public void Clear()
        {
            List<ConceptElement> removed;
            lock (_items)
            {
                removed = new List<ConceptElement>(_items);
                _items.Clear();
            }
            foreach (ConceptElement item in removed)
            {
                Release(item);
            }
        }

        public bool Contains(ConceptElement item)
        {
            return IndexOf(item) >= 0;
        }

        public int IndexOf(ConceptElement item)
        {
            lock (_items)
            {
                return _items.IndexOf(item);
            }
        }

        /// <summary>Moves an item of the list to a new position (clamped to the list).</summary>
        public void Move(ConceptElement item, int newIndex)
        {
            lock (_items)
            {
                if (!_items.Remove(item))
                {
                    throw new ArgumentException($"'{item?.Name}' is not in the list", nameof(item));
                }
                _items.Insert(Math.Max(0, Math.Min(newIndex, _items.Count)), item);
            }
        }

        protected ConceptElement GetItem(int index)
        {
            lock (_items)
            {
                return _items[index];
            }
        }

        /// <summary>A copy of the items, in order.</summary>
        protected List<ConceptElement> Snapshot()
        {
            lock (_items)
            {
                return new List<ConceptElement>(_items);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Snapshot().GetEnumerator();
        }

        private void CheckItem(ConceptElement item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            if (!ItemType.IsInstanceOfType(item))
            {
                throw new ArgumentException($"A '{item.GetType().FullName}' cannot be added to a list of '{ItemType.FullName}'", nameof(item));
            }
        }

        private void Release(ConceptElement item)
        {
            if (item != null && ReferenceEquals(item.Container, this))
            {
                item.Container = null;
            }
        }
    }

    /// <summary>
    /// A list whose items are of type T (or derived from it).
    /// </summary>
    public abstract class ConceptList<T> : ConceptList, IEnumerable<T> where T : ConceptElement
    {
        public override Type ItemType => typeof(T);

        public T this[int index] => (T)GetItem(index);

        /// <summary>Creates an item of the given type, adds it and returns it.</summary>
        public TItem AddNew<TItem>() where TItem : T
        {
            var item = (TItem)Activator.CreateInstance(typeof(TItem), true);
            Add(item);
            return item;
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (ConceptElement item in Snapshot())
            {
                yield return (T)item;
            }
        }
    }

    /// <summary>
    /// A list held by its component for its whole life.
    /// </summary>
    public class ConceptStaticList<T> : ConceptList<T> where T : ConceptElement
    {
    }

    /// <summary>
    /// A list whose items come and go at run time.
    /// </summary>
    public class ConceptDynamicList<T> : ConceptList<T> where T : ConceptElement
    {
    }
}
