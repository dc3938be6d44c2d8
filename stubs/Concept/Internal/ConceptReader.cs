// Stand-in for the Concept HMI framework: reading a saved element back into an existing tree.
using System;
using System.Collections.Generic;
using System.Linq;
using Concept.Model;

namespace Concept.Internal
{
    /// <summary>
    /// Reads one element (ConceptElement.ReadFrom): Name, scalars by property name, walked
    /// children into the existing child objects, a saved list cleared and refilled with items made by
    /// the factories, a saved dynamic component, a saved link (resolved once the whole file is
    /// read). Problems become messages; nothing is thrown.
    /// </summary>
    internal static class ConceptReader
    {
        public static void ReadElement(ConceptElement element, IDataStoreNode node, ConceptFactories factories, IMessageCollector messages)
        {
            string name = node.GetAttribute(ConceptXml.NameAttribute);
            if (name != null)
            {
                element.Name = name;
            }

            foreach (IDataStoreNode child in node.Children)
            {
                switch (child.Kind)
                {
                    case ConceptXml.PropertyNode:
                        ReadScalar(element, child, messages);
                        break;
                    case ConceptXml.ElementNode:
                        ReadChild(element, child, factories, messages);
                        break;
                    case ConceptXml.ItemsNode when element is ConceptList list:
                        ReadItems(list, child, factories, messages);
                        break;
                    case ConceptXml.ComponentNode when element is ConceptDynamicComponent slot:
                        ReadComponent(slot, child, factories, messages);
                        break;
                    case ConceptXml.TargetNode when element is ConceptSingleLink link:
                        ReadTarget(link, child, messages);
                        break;
                    default:
                        Report(messages, element, $"unexpected '{child.Kind}' data ignored");
                        break;
                }
            }
        }

        private static void ReadScalar(ConceptElement element, IDataStoreNode node, IMessageCollector messages)
        {
            string name = node.GetAttribute(ConceptXml.NameAttribute);
            ConceptProperty property = ConceptTypeInfo.FindProperty(element.GetType(), name ?? string.Empty);
            if (property == null || !property.IsSavedScalar)
            {
                Report(messages, element, $"no serialized property '{name}', its value is ignored");
                return;
            }
            string text = node.GetAttribute(ConceptXml.ValueAttribute);
            object value;
            try
            {
                value = ConceptValues.Parse(text, property.Type);
            }
            catch (Exception e)
            {
                Report(messages, element, $"value '{text}' of property {name} is not a valid {property.Type.Name}: {e.Message}");
                return;
            }
            try
            {
                property.SetValue(element, value);
            }
            catch (Exception e)
            {
                Report(messages, element, $"property {name} could not be set to '{text}': {ConceptTypeInfo.Unwrap(e).Message}");
            }
        }

        private static void ReadChild(ConceptElement owner, IDataStoreNode node, ConceptFactories factories, IMessageCollector messages)
        {
            string name = node.GetAttribute(ConceptXml.PropertyAttribute);
            ConceptProperty property = ConceptTypeInfo.FindProperty(owner.GetType(), name ?? string.Empty);
            if (property == null || !property.IsWalkedElement)
            {
                Report(messages, owner, $"no saved element property '{name}', its data is ignored");
                return;
            }

            string typeName = node.GetAttribute(ConceptXml.TypeAttribute);
            ConceptElement child;
            try
            {
                child = (ConceptElement)property.GetValue(owner);
            }
            catch (Exception e)
            {
                Report(messages, owner, $"property {name} could not be read: {ConceptTypeInfo.Unwrap(e).Message}");
                return;
            }

            // The existing child is read into; only a missing child, or one of another type, is replaced.
            if (child == null || (typeName != null && ConceptTypeInfo.TypeName(child.GetType()) != typeName))
            {
                ConceptElement created = Create(typeName, property.Type, factories, messages, owner);
                if (created == null)
                {
                    return;
                }
                try
                {
                    property.SetValue(owner, created);
                }
                catch (Exception e)
                {
                    Report(messages, owner, $"property {name} could not be set: {ConceptTypeInfo.Unwrap(e).Message}");
                    return;
                }
                created.Container = owner;
                child = created;
            }
            ReadSafely(child, node, factories, messages);
        }

        private static void ReadItems(ConceptList list, IDataStoreNode node, ConceptFactories factories, IMessageCollector messages)
        {
            list.Clear();
            foreach (IDataStoreNode itemNode in node.Children)
            {
                if (itemNode.Kind != ConceptXml.ElementNode)
                {
                    Report(messages, list, $"unexpected '{itemNode.Kind}' data in the items ignored");
                    continue;
                }
                ConceptElement item = Create(itemNode.GetAttribute(ConceptXml.TypeAttribute), list.ItemType, factories, messages, list);
                if (item == null)
                {
                    continue;
                }
                // The item sees its list as Container while it is read, and joins it afterwards.
                item.Container = list;
                ReadSafely(item, itemNode, factories, messages);
                list.Add(item);
            }
        }

        private static void ReadComponent(ConceptDynamicComponent slot, IDataStoreNode node, ConceptFactories factories, IMessageCollector messages)
        {
            IDataStoreNode componentNode = node.Children.FirstOrDefault(c => c.Kind == ConceptXml.ElementNode);
            if (componentNode == null)
            {
                slot.Clear();
                return;
            }
            ConceptElement component = Create(componentNode.GetAttribute(ConceptXml.TypeAttribute), slot.ComponentType, factories, messages, slot);
            if (component == null)
            {
                return;
            }
            component.Container = slot;
            ReadSafely(component, componentNode, factories, messages);
            slot.ComponentElement = component;
        }

        private static void ReadTarget(ConceptSingleLink link, IDataStoreNode node, IMessageCollector messages)
        {
            if (node.GetAttribute(ConceptXml.NullAttribute) == "true")
            {
                link.TargetElement = null;
                return;
            }
            List<IDataStoreNode> steps = node.Children.Where(c => c.Kind == ConceptXml.StepNode).ToList();
            if (messages is ConceptLoadContext context)
            {
                context.AddLink(link, steps);
            }
            else
            {
                // Read outside LoadFromFile: resolved at once from the top of the link's tree.
                ConceptElement root = link;
                while (root.Container != null)
                {
                    root = root.Container;
                }
                ConceptLoadContext.ResolveLink(link, steps, root, messages);
            }
        }

        private static void ReadSafely(ConceptElement element, IDataStoreNode node, ConceptFactories factories, IMessageCollector messages)
        {
            try
            {
                element.ReadFrom(node, factories, messages);
            }
            catch (Exception e)
            {
                Report(messages, element, $"reading failed: {ConceptTypeInfo.Unwrap(e).Message}");
            }
        }

        /// <summary>
        /// Creates an element of a saved type through its factory (the expected type itself needs
        /// none); null, with a message, when that is not possible.
        /// </summary>
        private static ConceptElement Create(string typeName, Type expectedType, ConceptFactories factories, IMessageCollector messages, ConceptElement where)
        {
            ConceptElement element;
            try
            {
                ConceptFactory factory = factories?.FindFactory(typeName);
                if (factory == null && typeName == ConceptTypeInfo.TypeName(expectedType))
                {
                    factory = new ConceptFactory(expectedType);
                }
                if (factory == null)
                {
                    Report(messages, where, $"unknown type '{typeName}', element not loaded");
                    return null;
                }
                element = factory.CreateElement();
            }
            catch (Exception e)
            {
                Report(messages, where, $"a '{typeName}' could not be created: {ConceptTypeInfo.Unwrap(e).Message}");
                return null;
            }
            if (!expectedType.IsInstanceOfType(element))
            {
                Report(messages, where, $"a '{typeName}' is not a '{expectedType.FullName}', element not loaded");
                return null;
            }
            return element;
        }

        private static void Report(IMessageCollector messages, ConceptElement element, string text)
        {
            messages?.Add($"{ConceptTypeInfo.PathOf(element)}: {text}");
        }
    }
}
