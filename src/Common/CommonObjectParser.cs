using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

using EapXmlRepository;

namespace Common
{
    /// <summary>
    /// Reads and writes the parts of documents that live in the common namespace: label values
    /// and item identities.
    /// </summary>
    public static class CommonObjectParser
    {
        private const string LabelValueElement = "LabelValue";
        private const string ValueElement = "Value";
        private const string ValueTypeAttribute = "ValueType";
        private const string ValueContentsAttribute = "ValueContents";
        private const string ItemIdentityElement = "ItemIdentity";

        /// <summary>
        /// Reads the LabelValue element that nav is on; nav is left there.
        /// </summary>
        public static LabelValue ParseLabelValue(XPathNavigator nav)
        {
            XPathNavigator el = nav.Clone();
            ValueTypeType valueType = ParseEnum(el.GetAttribute(ValueTypeAttribute, LocksmithXml.CommonUri), ValueTypeType.String);
            ValueContentsType contents = ParseEnum(el.GetAttribute(ValueContentsAttribute, LocksmithXml.CommonUri), ValueContentsType.Value);

            List<string> values = new List<string>();
            foreach (XPathNavigator valueNav in el.SelectChildren(ValueElement, LocksmithXml.CommonUri))
            {
                values.Add(valueNav.Value);
            }
            return new LabelValue(values, contents, valueType);
        }

        /// <summary>
        /// Writes the value as a LabelValue element under parent.
        /// </summary>
        public static void WriteLabelValueToDoc(LabelValue val, EapXmlDocument doc, ParticleTreeNode parent)
        {
            ParticleTreeNode labelNode;
            doc.InsertNode(new XmlQualifiedName(LabelValueElement, LocksmithXml.CommonPrefix), parent, out labelNode);
            doc.InsertNodeValue(ValueTypeAttribute, labelNode, val.ValueType.ToString().ToLowerInvariant());
            doc.InsertNodeValue(ValueContentsAttribute, labelNode, val.ValueContents.ToString().ToLowerInvariant());
            foreach (string value in val.Values)
            {
                doc.InsertNodeValue(ValueElement, labelNode, value);
            }
        }

        /// <summary>
        /// Builds the LabelValue element of the value in a document of its own.
        /// </summary>
        public static XPathNavigator CreateLabelValueNavigator(LabelValue val)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement labelEl = doc.CreateElement(LocksmithXml.CommonPrefix, LabelValueElement, LocksmithXml.CommonUri);
            labelEl.SetAttribute(ValueTypeAttribute, LocksmithXml.CommonUri, val.ValueType.ToString().ToLowerInvariant());
            labelEl.SetAttribute(ValueContentsAttribute, LocksmithXml.CommonUri, val.ValueContents.ToString().ToLowerInvariant());
            foreach (string value in val.Values)
            {
                XmlElement valueEl = doc.CreateElement(LocksmithXml.CommonPrefix, ValueElement, LocksmithXml.CommonUri);
                valueEl.InnerText = value;
                labelEl.AppendChild(valueEl);
            }
            doc.AppendChild(labelEl);
            return labelEl.CreateNavigator();
        }

        /// <summary>
        /// Reads the identity in the common attributes of nav's element; nav is left where it was.
        /// </summary>
        public static ItemId ParseItemId(XPathNavigator nav)
        {
            ItemId id = new ItemId(nav.GetAttribute("Name", LocksmithXml.CommonUri));
            id.Usage = nav.GetAttribute("Usage", LocksmithXml.CommonUri);
            id.Resource = ParseEnum(nav.GetAttribute("ResourceType", LocksmithXml.CommonUri), id.Resource);
            string index = nav.GetAttribute("Index", LocksmithXml.CommonUri);
            if (index.Length > 0)
            {
                id.Index = XmlConvert.ToInt32(index);
            }
            id.TypeDescriptor = ParseEnum(nav.GetAttribute("TypeDescriptor", LocksmithXml.CommonUri), ItemIdType.None);
            return id;
        }

        /// <summary>
        /// The identity of nav's ItemIdentity child, or null when it has none.
        /// </summary>
        public static ItemId ParseContainedItemId(XPathNavigator nav)
        {
            XPathNavigator child = nav.Clone();
            if (!child.MoveToChild(ItemIdentityElement, LocksmithXml.CommonUri))
            {
                return null;
            }
            return ParseItemId(child);
        }

        private static T ParseEnum<T>(string text, T defVal) where T : struct
        {
            return text.Length == 0 ? defVal : Enum.Parse<T>(text, true);
        }
    }
}
