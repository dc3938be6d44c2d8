// Stand-in for the Concept HMI framework (Concept.Model): a reference to an element held elsewhere
// in the tree.
using System;

namespace Concept.Model
{
    public abstract class ConceptSingleLink : ConceptElement
    {
        private ConceptElement _target;

        /// <summary>The type the linked element must have.</summary>
        public abstract Type TargetType { get; }

        internal ConceptElement TargetElement
        {
            get { return _target; }
            set
            {
                if (value != null && !TargetType.IsInstanceOfType(value))
                {
                    throw new ArgumentException($"A '{value.GetType().FullName}' cannot be linked as a '{TargetType.FullName}'");
                }
                _target = value;
            }
        }

        /// <summary>True when the link has a reference.</summary>
        public bool ValidReference => _target != null;
    }

    public class ConceptSingleLink<T> : ConceptSingleLink where T : ConceptElement
    {
        public override Type TargetType => typeof(T);

        /// <summary>The linked element, or null.</summary>
        public T Reference
        {
            get { return (T)TargetElement; }
            set { TargetElement = value; }
        }

        /// <summary>The linked element; throws when there is none.</summary>
        public T CheckedReference
        {
            get
            {
                T reference = Reference;
                if (reference == null)
                {
                    throw new InvalidOperationException($"Link '{Name}' has no reference");
                }
                return reference;
            }
        }
    }
}
