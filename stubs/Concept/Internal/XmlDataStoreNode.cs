// Stand-in for the Concept HMI framework: an IDataStoreNode over an XML element of a saved file.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Concept.Model;

namespace Concept.Internal
{
    /// <summary>
    /// Names of the saved file's XML. The file is:
    /// ConceptData > Element (the root) and, inside an Element, Property (Name, Value: a scalar, no
    /// Value when null), Element (Property: a walked child), Items > Element (list items),
    /// Component > Element (a dynamic component's component; empty when none) and Target (Null="true",
    /// or the steps Step Property="..." / Step Item="name" Index="n" / Step Component="true" from the root).
    /// </summary>
    internal static class ConceptXml
    {
        public const string DocumentNode = "ConceptData";
        public const string ElementNode = "Element";
        public const string PropertyNode = "Property";
        public const string ItemsNode = "Items";
        public const string ComponentNode = "Component";
        public const string TargetNode = "Target";
        public const string StepNode = "Step";

        public const string TypeAttribute = "Type";
        public const string NameAttribute = "Name";
        public const string PropertyAttribute = "Property";
        public const string ValueAttribute = "Value";
        public const string ItemAttribute = "Item";
        public const string IndexAttribute = "Index";
        public const string ComponentAttribute = "Component";
        public const string NullAttribute = "Null";
    }

    internal sealed class XmlDataStoreNode : IDataStoreNode
    {
        private readonly XElement _element;

        public XmlDataStoreNode(XElement element)
        {
            _element = element;
        }

        public string Kind => _element.Name.LocalName;

        public string GetAttribute(string name)
        {
            return (string)_element.Attribute(name);
        }

        public IEnumerable<IDataStoreNode> Children => _element.Elements().Select(e => new XmlDataStoreNode(e)).ToList();
    }
}
