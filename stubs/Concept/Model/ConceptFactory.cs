// Stand-in for the Concept HMI framework (Concept.Model): creation of elements from the type names
// found in saved data.
using System;
using System.Collections.Generic;
using Concept.Internal;

namespace Concept.Model
{
    /// <summary>
    /// Creates elements of one type, through its parameterless constructor.
    /// </summary>
    public class ConceptFactory
    {
        public ConceptFactory(Type type)
        {
            Type = type ?? throw new ArgumentNullException(nameof(type));
        }

        public Type Type { get; }

        /// <summary>The name saved files use for the type.</summary>
        public string TypeName => ConceptTypeInfo.TypeName(Type);

        public ConceptElement CreateElement()
        {
            if (Type.IsAbstract || Type.ContainsGenericParameters || !typeof(ConceptElement).IsAssignableFrom(Type))
            {
                throw new InvalidOperationException($"Type '{Type.FullName}' cannot be instantiated as a Concept element");
            }
            return (ConceptElement)Activator.CreateInstance(Type, true);
        }
    }

    /// <summary>
    /// The factories known by type name; a later registration of the same name replaces the earlier one.
    /// </summary>
    public class ConceptFactories
    {
        private readonly Dictionary<string, ConceptFactory> _factories = new Dictionary<string, ConceptFactory>();

        public void RegisterFactory(ConceptFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }
            lock (_factories)
            {
                _factories[factory.TypeName] = factory;
            }
        }

        /// <summary>The factory registered for this type name, or null.</summary>
        public ConceptFactory FindFactory(string typeName)
        {
            if (typeName == null)
            {
                return null;
            }
            lock (_factories)
            {
                _factories.TryGetValue(typeName, out ConceptFactory factory);
                return factory;
            }
        }
    }
}
