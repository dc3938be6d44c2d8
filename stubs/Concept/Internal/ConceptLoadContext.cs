// Stand-in for the Concept HMI framework: state of one LoadFromFile (its messages and the links
// to resolve once the whole file is read).
using System;
using System.Collections.Generic;
using Concept.Model;

namespace Concept.Internal
{
    internal sealed class ConceptLoadContext : IMessageCollector
    {
        private readonly IMessageCollector _messages;
        private readonly List<KeyValuePair<ConceptSingleLink, List<IDataStoreNode>>> _links = new List<KeyValuePair<ConceptSingleLink, List<IDataStoreNode>>>();

        public ConceptLoadContext(ConceptElement root, IMessageCollector messages)
        {
            Root = root;
            _messages = messages;
        }

        public ConceptElement Root { get; }

        public void Add(string message)
        {
            _messages?.Add(message);
        }

        public void AddLink(ConceptSingleLink link, List<IDataStoreNode> steps)
        {
            _links.Add(new KeyValuePair<ConceptSingleLink, List<IDataStoreNode>>(link, steps));
        }

        public void ResolveLinks()
        {
            foreach (KeyValuePair<ConceptSingleLink, List<IDataStoreNode>> pending in _links)
            {
                ResolveLink(pending.Key, pending.Value, Root, this);
            }
            _links.Clear();
        }

        /// <summary>Follows the steps from the root and sets the link; a failure becomes a message.</summary>
        public static void ResolveLink(ConceptSingleLink link, List<IDataStoreNode> steps, ConceptElement root, IMessageCollector messages)
        {
            ConceptElement current = root;
            foreach (IDataStoreNode step in steps)
            {
                current = Follow(current, step);
                if (current == null)
                {
                    messages?.Add($"{ConceptTypeInfo.PathOf(link)}: link target not found ({Describe(steps)})");
                    return;
                }
            }
            try
            {
                link.TargetElement = current;
            }
            catch (Exception e)
            {
                messages?.Add($"{ConceptTypeInfo.PathOf(link)}: link target not set: {e.Message}");
            }
        }

        private static ConceptElement Follow(ConceptElement current, IDataStoreNode step)
        {
            string property = step.GetAttribute(ConceptXml.PropertyAttribute);
            string item = step.GetAttribute(ConceptXml.ItemAttribute);
            if (property != null)
            {
                ConceptProperty holder = ConceptTypeInfo.FindProperty(current.GetType(), property);
                if (holder == null || !holder.IsElement || holder.Getter == null)
                {
                    return null;
                }
                try
                {
                    return (ConceptElement)holder.GetValue(current);
                }
                catch
                {
                    return null;
                }
            }
            if (item != null)
            {
                if (!(current is ConceptList list))
                {
                    return null;
                }
                var items = new List<ConceptElement>();
                foreach (ConceptElement e in list)
                {
                    items.Add(e);
                }
                // The saved position is taken when the item there still has the saved name.
                if (int.TryParse(step.GetAttribute(ConceptXml.IndexAttribute), out int index)
                    && index >= 0 && index < items.Count && items[index].Name == item)
                {
                    return items[index];
                }
                return items.Find(e => e.Name == item);
            }
            if (step.GetAttribute(ConceptXml.ComponentAttribute) != null)
            {
                return (current as ConceptDynamicComponent)?.ComponentElement;
            }
            return null;
        }

        private static string Describe(List<IDataStoreNode> steps)
        {
            var parts = new List<string>();
            foreach (IDataStoreNode step in steps)
            {
                parts.Add(step.GetAttribute(ConceptXml.PropertyAttribute)
                    ?? step.GetAttribute(ConceptXml.ItemAttribute)
                    ?? ConceptXml.ComponentAttribute);
            }
            return "/" + string.Join("/", parts);
        }
    }
}
