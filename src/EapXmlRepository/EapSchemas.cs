using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace EapXmlRepository
{
    /// <summary>
    /// Schema strings compiled into one set, with the prefix each schema binds to its target
    /// namespace, shared by the document classes.
    /// </summary>
    internal sealed class EapSchemas
    {
        private readonly List<KeyValuePair<string, string>> prefixes = new List<KeyValuePair<string, string>>();

        internal XmlSchemaSet Set { get; }

        internal EapSchemas(XmlNameTable nameTable, string[] schemas)
        {
            Set = new XmlSchemaSet(nameTable) { XmlResolver = null };
            foreach (string schemaText in schemas)
            {
                XmlSchema schema = XmlSchema.Read(new StringReader(schemaText), null);
                XmlQualifiedName binding = schema.Namespaces.ToArray().First(q => q.Name.Length > 0 && q.Namespace == schema.TargetNamespace);
                prefixes.Add(new KeyValuePair<string, string>(binding.Name, binding.Namespace));
                Set.Add(schema);
            }
            Set.Compile();
        }

        /// <summary>
        /// The prefix of the first schema.
        /// </summary>
        internal string DefaultPrefix
        {
            get { return prefixes[0].Key; }
        }

        internal IEnumerable<KeyValuePair<string, string>> Prefixes
        {
            get { return prefixes; }
        }

        internal XmlNamespaceManager CreateNamespaceManager(XmlNameTable nameTable)
        {
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(nameTable);
            foreach (KeyValuePair<string, string> binding in prefixes)
            {
                nsMgr.AddNamespace(binding.Key, binding.Value);
            }
            return nsMgr;
        }

        /// <summary>
        /// A reader that validates against the set; any error or warning throws, so a document
        /// whose elements the schemas do not declare is refused too.
        /// </summary>
        internal XmlReader CreateValidatingReader(string xml)
        {
            XmlReaderSettings settings = new XmlReaderSettings
            {
                ValidationType = ValidationType.Schema,
                Schemas = Set,
                ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings | XmlSchemaValidationFlags.AllowXmlAttributes,
                XmlResolver = null,
            };
            settings.ValidationEventHandler += (sender, e) => throw e.Exception;
            return XmlReader.Create(new StringReader(xml), settings);
        }

        internal XmlSchemaElement GlobalElement(XmlQualifiedName name)
        {
            return (XmlSchemaElement)Set.GlobalElements[name];
        }
    }
}
