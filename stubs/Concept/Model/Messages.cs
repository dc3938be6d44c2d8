// Stand-in for the Concept HMI framework (Concept.Model): where loading reports its problems.
using System.Collections;
using System.Collections.Generic;

namespace Concept.Model
{
    /// <summary>
    /// Receives the problems met while reading data; reading goes on after each one.
    /// </summary>
    public interface IMessageCollector
    {
        void Add(string message);
    }

    /// <summary>
    /// Keeps the messages in the order they were added.
    /// </summary>
    public class MessageCollection : IMessageCollector, IEnumerable<string>
    {
        private readonly List<string> _messages = new List<string>();
        private readonly object _sync = new object();

        public int Count
        {
            get
            {
                lock (_sync)
                {
                    return _messages.Count;
                }
            }
        }

        public void Add(string message)
        {
            lock (_sync)
            {
                _messages.Add(message);
            }
        }

        public IEnumerator<string> GetEnumerator()
        {
            List<string> snapshot;
            lock (_sync)
            {
                snapshot = new List<string>(_messages);
            }
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
