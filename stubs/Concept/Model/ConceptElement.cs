// Stand-in for the Concept HMI framework (Concept.Model): the base of every element of a component
// tree (components, lists, dynamic components, links).
using System;
using Concept.Internal;

namespace Concept.Model
{
    /// <summary>
    /// An element of the tree. Creating one (by new, by a factory or by a list's AddNew) creates its
    /// [ConceptAutoCreate] properties and applies its [ConceptDefaultValue]s.
    /// </summary>
    public abstract class ConceptElement : IDisposable
    {
        private bool _disposed;

        protected ConceptElement()
        {
            Name = ConceptTypeInfo.DefaultName(GetType());
            ConceptTypeInfo.InitializeElement(this);
        }

        /// <summary>The element's name; by default its class name.</summary>
        public string Name { get; set; }

        /// <summary>The element holding this one: its owner component, list or dynamic component.</summary>
        public ConceptElement Container { get; set; }

        /// <summary>
        /// Reads this element from a saved node: its Name, its serialized properties and the
        /// children walked when saving. Problems go to the message collector.
        /// </summary>
        public virtual void ReadFrom(IDataStoreNode node, ConceptFactories factories, IMessageCollector messageCollector)
        {
            ConceptReader.ReadElement(this, node, factories, messageCollector);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the elements this one holds (those whose Container is this element).
        /// </summary>
        public virtual void Dispose(bool disposeManagedResources)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (disposeManagedResources)
            {
                foreach (ConceptElement child in ConceptTypeInfo.GetOwnedChildren(this))
                {
                    child.Dispose();
                }
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
