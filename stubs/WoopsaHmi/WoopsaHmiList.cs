// Stand-in for the WoopsaHmi library (WPF part): the items of a remote list as an observable
// collection that WPF lists can show.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

namespace WoopsaHmiWpf
{
    /// <summary>
    /// The adapters of a remote list's items, in order. Its changes happen on the thread of the
    /// synchronization context it was made with (the WPF dispatcher), as WPF requires.
    /// </summary>
    public class WoopsaHmiList : ObservableCollection<object>
    {
        private readonly SynchronizationContext _context;
        private List<object> _items = new List<object>();

        public WoopsaHmiList(SynchronizationContext context, IEnumerable<object> items)
            : base(items)
        {
            _context = context;
            _items.AddRange(this);
        }

        /// <summary>
        /// The latest items, readable from any thread.
        /// </summary>
        public IReadOnlyList<object> Snapshot => Volatile.Read(ref _items);

        /// <summary>
        /// Makes the collection hold these items, changing only the places that differ.
        /// </summary>
        public void Update(IList<object> items)
        {
            var copy = new List<object>(items);
            Volatile.Write(ref _items, copy);
            if (_context == null)
            {
                Apply(copy);
            }
            else
            {
                _context.Post(_ => Apply(copy), null);
            }
        }

        private void Apply(List<object> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (i >= Count)
                {
                    Add(items[i]);
                }
                else if (!ReferenceEquals(this[i], items[i]))
                {
                    this[i] = items[i];
                }
            }

            while (Count > items.Count)
            {
                RemoveAt(Count - 1);
            }
        }
    }
}
