// Stand-in for the Concept HMI framework (Concept.Model): one node of saved data, as handed to
// ConceptElement.ReadFrom.
using System.Collections.Generic;

namespace Concept.Model
{
    /// <summary>
    /// A node of the saved tree. Kinds: "Element" (attributes Type, Name, Property), "Property"
    /// (attributes Name, Value), "Items", "Component", "Target" and "Step".
    /// </summary>
    public interface IDataStoreNode
    {
        string Kind { get; }

        /// <summary>The attribute's text, or null when the node has none.</summary>
        string GetAttribute(string name);

        IEnumerable<IDataStoreNode> Children { get; }
    }
}
