using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace EapXmlRepository
{
    /// <summary>
    /// A document bound to schemas. A node added through it goes where the schema's content
    /// model puts it, so the document stays valid against those schemas.
    /// </summary>
    public class EapXmlDocument : XmlDocument
    {
        private EapSchemas schemas;

        public XmlNamespaceManager NsMgr { get; private set; }

        public string DefaultPrefix { get; private set; }

        private void UseSchemas(string[] schemaStrings)
        {
            schemas = new EapSchemas(NameTable, schemaStrings);
            NsMgr = schemas.CreateNamespaceManager(NameTable);
            DefaultPrefix = schemas.DefaultPrefix;
        }

        /// <summary>
        /// Replaces the content with one empty root element, declared by the first schema.
        /// </summary>
        public void LoadEmptyDocument(string rootElement, params string[] schemaStrings)
        {
            UseSchemas(schemaStrings);
            RemoveAll();
            XmlElement root = CreateElement(DefaultPrefix, rootElement, NsMgr.LookupNamespace(DefaultPrefix));
            foreach (KeyValuePair<string, string> binding in schemas.Prefixes)
            {
                root.SetAttribute("xmlns:" + binding.Key, binding.Value);
            }
            AppendChild(root);
        }

        /// <summary>
        /// Loads the xml, validated against the schemas; an invalid document throws.
        /// </summary>
        public void LoadAndValidateStrings(string xml, params string[] schemaStrings)
        {
            UseSchemas(schemaStrings);
            using (XmlReader reader = schemas.CreateValidatingReader(xml))
            {
                Load(reader);
            }
        }

        public void AddNodeValueToDoc(string name, string value)
        {
            InsertNodeValue(name, RootNode(), value);
        }

        public void AddNodeToDoc(string name, out ParticleTreeNode node)
        {
            InsertNode(new XmlQualifiedName(name, DefaultPrefix), RootNode(), out node);
        }

        /// <summary>
        /// Sets the attribute of that local name, or else adds the element of that local name
        /// holding the value; a name that the parent's type does not have throws.
        /// </summary>
        public void InsertNodeValue(string name, ParticleTreeNode parent, string value)
        {
            XmlSchemaComplexType type = (XmlSchemaComplexType)parent.Declaration.ElementSchemaType;
            XmlSchemaAttribute attr = type.AttributeUses.Values.Cast<XmlSchemaAttribute>().FirstOrDefault(a => a.QualifiedName.Name == name);
            if (attr != null)
            {
                XmlAttribute node = CreateAttribute(NsMgr.LookupPrefix(attr.QualifiedName.Namespace), name, attr.QualifiedName.Namespace);
                node.Value = value;
                parent.DocumentNode.SetAttributeNode(node);
                return;
            }

            XmlSchemaElement decl = ContentElements(parent).FirstOrDefault(e => e.QualifiedName.Name == name);
            if (decl == null)
            {
                throw new ArgumentException(string.Format("{0} is not declared in {1}", name, parent.DocumentNode.Name));
            }
            InsertElement(parent, decl).DocumentNode.InnerText = value;
        }

        /// <summary>
        /// Adds an empty child element; name.Namespace holds the prefix of its namespace.
        /// </summary>
        public void InsertNode(XmlQualifiedName name, ParticleTreeNode parent, out ParticleTreeNode node)
        {
            XmlQualifiedName qname = new XmlQualifiedName(name.Name, NsMgr.LookupNamespace(name.Namespace));
            XmlSchemaElement decl = ContentElements(parent).FirstOrDefault(e => e.QualifiedName == qname);
            if (decl == null)
            {
                throw new ArgumentException(string.Format("{0} is not declared in {1}", qname, parent.DocumentNode.Name));
            }
            node = InsertElement(parent, decl);
        }

        /// <summary>
        /// Adds an empty element of the same name and declaration right after existing.
        /// </summary>
        public void AddRepeatedElement(ParticleTreeNode existing, ref ParticleTreeNode added)
        {
            XmlElement el = CreateElement(existing.DocumentNode.Prefix, existing.DocumentNode.LocalName, existing.DocumentNode.NamespaceURI);
            existing.DocumentNode.ParentNode.InsertAfter(el, existing.DocumentNode);
            added = new ParticleTreeNode(el, existing.Declaration);
        }

        private ParticleTreeNode RootNode()
        {
            XmlElement root = DocumentElement;
            return new ParticleTreeNode(root, schemas.GlobalElement(new XmlQualifiedName(root.LocalName, root.NamespaceURI)));
        }

        /// <summary>
        /// The element declarations of the parent's content model, depth first, in order.
        /// </summary>
        private static List<XmlSchemaElement> ContentElements(ParticleTreeNode parent)
        {
            List<XmlSchemaElement> elements = new List<XmlSchemaElement>();
            Flatten(((XmlSchemaComplexType)parent.Declaration.ElementSchemaType).ContentTypeParticle, elements);
            return elements;
        }

        private static void Flatten(XmlSchemaParticle particle, List<XmlSchemaElement> elements)
        {
            if (particle is XmlSchemaElement element)
            {
                elements.Add(element);
            }
            else if (particle is XmlSchemaGroupBase group)
            {
                foreach (XmlSchemaParticle item in group.Items.OfType<XmlSchemaParticle>())
                {
                    Flatten(item, elements);
                }
            }
        }

        /// <summary>
        /// Creates the element and puts it after the last child whose name stands at or before
        /// its own in the content model, else before the first child element.
        /// </summary>
        private ParticleTreeNode InsertElement(ParticleTreeNode parent, XmlSchemaElement decl)
        {
            List<XmlQualifiedName> order = ContentElements(parent).Select(e => e.QualifiedName).ToList();
            int position = order.IndexOf(decl.QualifiedName);
            XmlElement el = CreateElement(NsMgr.LookupPrefix(decl.QualifiedName.Namespace), decl.QualifiedName.Name, decl.QualifiedName.Namespace);

            List<XmlElement> children = parent.DocumentNode.ChildNodes.OfType<XmlElement>().ToList();
            XmlElement after = children.LastOrDefault(c => order.IndexOf(new XmlQualifiedName(c.LocalName, c.NamespaceURI)) is int i && i >= 0 && i <= position);
            if (after != null)
            {
                parent.DocumentNode.InsertAfter(el, after);
            }
            else if (children.Count > 0)
            {
                parent.DocumentNode.InsertBefore(el, children[0]);
            }
            else
            {
                parent.DocumentNode.AppendChild(el);
            }
            return new ParticleTreeNode(el, decl);
        }
    }
}
