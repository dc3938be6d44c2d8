// Stand-in for the Concept HMI framework (Concept.Model): a slot holding one component, or none,
// that is swapped at run time.
using System;

namespace Concept.Model
{
    public abstract class ConceptDynamicComponent : ConceptElement
    {
        private ConceptElement _component;

        /// <summary>The type the held component must have.</summary>
        public abstract Type ComponentType { get; }

        /// <summary>
        /// The held component. Setting gives it this slot as Container; the component replaced
        /// loses its Container if it was this slot.
        /// </summary>
        internal ConceptElement ComponentElement
        {
            get { return _component; }
            set
            {
                if (value != null && !ComponentType.IsInstanceOfType(value))
                {
                    throw new ArgumentException($"A '{value.GetType().FullName}' cannot be held as a '{ComponentType.FullName}'");
                }
                ConceptElement previous = _component;
                _component = value;
                if (previous != null && !ReferenceEquals(previous, value) && ReferenceEquals(previous.Container, this))
                {
                    previous.Container = null;
                }
                if (value != null)
                {
                    value.Container = this;
                }
            }
        }

        /// <summary>Empties the slot.</summary>
        public void Clear()
        {
            ComponentElement = null;
        }
    }

    public class ConceptDynamicComponent<T> : ConceptDynamicComponent where T : ConceptElement
    {
        public override Type ComponentType => typeof(T);

        public T Component
        {
            get { return (T)ComponentElement; }
            set { ComponentElement = value; }
        }
    }
}
