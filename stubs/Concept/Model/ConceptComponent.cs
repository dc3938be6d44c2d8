// Stand-in for the Concept HMI framework (Concept.Model): a component, with the XML persistence of
// its tree.
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Concept.Internal;

namespace Concept.Model
{
    public class ConceptComponent : ConceptElement
    {
        /// <summary>
        /// Reads a file written by SaveToFile into this (already created) tree. A missing file
        /// loads nothing; every problem is added to the messages and nothing is thrown.
        /// </summary>
        public void LoadFromFile(string path, ConceptFactories factories, IMessageCollector messages)
        {
            if (!File.Exists(path))
            {
                return;
            }

            XElement rootNode;
            try
            {
                XDocument document;
                // Texts read from instruments may hold control characters, written as character references.
                using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { CheckCharacters = false }))
                {
                    document = XDocument.Load(reader);
                }
                rootNode = document.Root?.Element(ConceptXml.ElementNode);
                if (document.Root?.Name.LocalName != ConceptXml.DocumentNode || rootNode == null)
                {
                    messages?.Add($"File '{path}' holds no Concept data");
                    return;
                }
            }
            catch (Exception e) when (e is IOException || e is XmlException || e is UnauthorizedAccessException)
            {
                messages?.Add($"File '{path}' could not be read: {e.Message}");
                return;
            }

            string savedType = (string)rootNode.Attribute(ConceptXml.TypeAttribute);
            if (savedType != ConceptTypeInfo.TypeName(GetType()))
            {
                messages?.Add($"File '{path}' was saved from a '{savedType}', it is read into a '{GetType().FullName}'");
            }

            var context = new ConceptLoadContext(this, messages);
            try
            {
                ReadFrom(new XmlDataStoreNode(rootNode), factories, context);
            }
            catch (Exception e)
            {
                context.Add($"{ConceptTypeInfo.PathOf(this)}: reading failed: {e.Message}");
            }
            context.ResolveLinks();
        }

        /// <summary>
        /// Writes this tree to an XML file, creating its folder.
        /// </summary>
        public void SaveToFile(string path)
        {
            XDocument document = ConceptWriter.Write(this);
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // Written beside the target first, so a failed write leaves the previous file whole.
            string temporaryPath = path + ".tmp";
            using (XmlWriter writer = XmlWriter.Create(temporaryPath, new XmlWriterSettings { CheckCharacters = false, Indent = true }))
            {
                document.Save(writer);
            }
            File.Copy(temporaryPath, path, true);
            File.Delete(temporaryPath);
        }
    }
}
