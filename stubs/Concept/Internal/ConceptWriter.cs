// Stand-in for the Concept HMI framework: writing a component tree to XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Concept.Model;
using Concept.Utils;

namespace Concept.Internal
{
    /// <summary>
    /// Writes an element with its type and Name, its [ConceptSerialized] scalars, and the element
    /// properties marked [ConceptAutoCreate] or [ConceptSerialized]. A list's items, a dynamic
    /// component's component and a link's target are written only when the property holding the
    /// list, slot or link is [ConceptSerialized].
    /// </summary>
    internal sealed class ConceptWriter
    {
        private readonly ConceptElement _root;
        private readonly HashSet<ConceptElement> _written = new HashSet<ConceptElement>();

        private ConceptWriter(ConceptElement root)
        {
            _root = root;
        }

        public static XDocument Write(ConceptElement root)
        {
            var writer = new ConceptWriter(root);
            return new XDocument(new XElement(ConceptXml.DocumentNode, writer.WriteElement(root, null, true)));
        }

        private XElement WriteElement(ConceptElement element, string propertyName, bool withContent)
        {
            var node = new XElement(ConceptXml.ElementNode);
            if (propertyName != null)
            {
                node.Add(new XAttribute(ConceptXml.PropertyAttribute, propertyName));
            }
            node.Add(new XAttribute(ConceptXml.TypeAttribute, ConceptTypeInfo.TypeName(element.GetType())));
            if (element.Name != null)
            {
                node.Add(new XAttribute(ConceptXml.NameAttribute, element.Name));
            }
            if (!_written.Add(element))
            {
                Diagnostic(element, "is met twice in the tree, written once");
                return node;
            }

            foreach (ConceptProperty property in ConceptTypeInfo.GetProperties(element.GetType()))
            {
                if (property.IsSavedScalar)
                {
                    WriteScalar(node, element, property);
                }
                else if (property.IsWalkedElement)
                {
                    ConceptElement child;
                    try
                    {
                        child = (ConceptElement)property.GetValue(element);
                    }
                    catch (Exception e)
                    {
                        Diagnostic(element, $"property {property.Name} not saved: {ConceptTypeInfo.Unwrap(e).Message}");
                        continue;
                    }
                    if (child != null)
                    {
                        node.Add(WriteElement(child, property.Name, property.Serialized));
                    }
                }
            }

            if (withContent)
            {
                switch (element)
                {
                    case ConceptList list:
                        node.Add(new XElement(ConceptXml.ItemsNode,
                            list.Cast<ConceptElement>().Select(item => WriteElement(item, null, true))));
                        break;
                    case ConceptDynamicComponent slot:
                        ConceptElement component = slot.ComponentElement;
                        node.Add(new XElement(ConceptXml.ComponentNode,
                            component == null ? null : WriteElement(component, null, true)));
                        break;
                    case ConceptSingleLink link:
                        node.Add(WriteTarget(link));
                        break;
                }
            }
            return node;
        }

        private void WriteScalar(XElement node, ConceptElement element, ConceptProperty property)
        {
            object value;
            try
            {
                value = property.GetValue(element);
            }
            catch (Exception e)
            {
                Diagnostic(element, $"property {property.Name} not saved: {ConceptTypeInfo.Unwrap(e).Message}");
                return;
            }
            var propertyNode = new XElement(ConceptXml.PropertyNode, new XAttribute(ConceptXml.NameAttribute, property.Name));
            string text = ConceptValues.Format(value);
            if (text != null)
            {
                propertyNode.Add(new XAttribute(ConceptXml.ValueAttribute, text));
            }
            node.Add(propertyNode);
        }

        /// <summary>The steps from the root down to the link's target.</summary>
        private XElement WriteTarget(ConceptSingleLink link)
        {
            var node = new XElement(ConceptXml.TargetNode);
            ConceptElement target = link.TargetElement;
            if (target == null)
            {
                node.Add(new XAttribute(ConceptXml.NullAttribute, "true"));
                return node;
            }

            var steps = new List<XElement>();
            for (ConceptElement current = target; !ReferenceEquals(current, _root); current = current.Container)
            {
                XElement step = current.Container == null || steps.Count > 1000 ? null : StepTo(current.Container, current);
                if (step == null)
                {
                    Diagnostic(link, $"target '{target.Name}' cannot be reached from '{_root.Name}', saved as no reference");
                    node.Add(new XAttribute(ConceptXml.NullAttribute, "true"));
                    return node;
                }
                steps.Insert(0, step);
            }
            node.Add(steps);
            return node;
        }

        private static XElement StepTo(ConceptElement parent, ConceptElement child)
        {
            switch (parent)
            {
                case ConceptList list:
                    int index = list.IndexOf(child);
                    return index < 0 ? null : new XElement(ConceptXml.StepNode,
                        new XAttribute(ConceptXml.ItemAttribute, child.Name ?? string.Empty),
                        new XAttribute(ConceptXml.IndexAttribute, index));
                case ConceptDynamicComponent slot:
                    return ReferenceEquals(slot.ComponentElement, child)
                        ? new XElement(ConceptXml.StepNode, new XAttribute(ConceptXml.ComponentAttribute, "true"))
                        : null;
                default:
                    // Walked properties first: they exist again once the file is loaded.
                    ConceptProperty[] properties = ConceptTypeInfo.GetProperties(parent.GetType());
                    ConceptProperty holder = properties.Where(p => p.IsWalkedElement).Concat(properties.Where(p => p.IsElement && !p.IsWalkedElement && p.Getter != null))
                        .FirstOrDefault(p => ReferenceEquals(SafeGet(p, parent), child));
                    return holder == null ? null : new XElement(ConceptXml.StepNode, new XAttribute(ConceptXml.PropertyAttribute, holder.Name));
            }
        }

        private static object SafeGet(ConceptProperty property, ConceptElement owner)
        {
            try
            {
                return property.GetValue(owner);
            }
            catch
            {
                return null;
            }
        }

        private static void Diagnostic(ConceptElement element, string text)
        {
            ConceptUtilsUtils.RaiseDiagnosticMessage($"Saving {ConceptTypeInfo.PathOf(element)}: {text}");
        }
    }
}
