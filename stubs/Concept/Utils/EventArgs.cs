// Stand-in for the Concept HMI framework (Concept.Utils): event arguments carrying one value.
using System;

namespace Concept.Utils
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
