/*
 * Parses an XML string into an EapXDocument, validating it against schema strings as it is read.
 * The result carries a namespace manager and the first schema's prefix.
 */
using System.Xml;
using System.Xml.Linq;

namespace EapXmlRepository
{
    public static class EapXml
    {
        /// <summary>
        /// Parses data, validating it against the schemas; an invalid document throws.
        /// </summary>
        public static EapXDocument LoadEapXDocument(string data, params string[] schemas)
        {
            NameTable nameTable = new NameTable();
            EapSchemas eapSchemas = new EapSchemas(nameTable, schemas);
            using (XmlReader reader = eapSchemas.CreateValidatingReader(data))
            {
                // XDocument.Load reads the whole input here, so any validation error throws before
                // the reader is disposed.
                return new EapXDocument(XDocument.Load(reader))
                {
                    NsMgr = eapSchemas.CreateNamespaceManager(nameTable),
                    DefaultNsPrefix = eapSchemas.DefaultPrefix,
                };
            }
        }
    }
}
