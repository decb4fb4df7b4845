using System.Xml;
using System.Xml.Linq;

namespace EapXmlRepository
{
    /// <summary>
    /// A validated document with the namespace manager of its schemas.
    /// </summary>
    public class EapXDocument : XDocument
    {
        public XmlNamespaceManager NsMgr { get; internal set; }

        public string DefaultNsPrefix { get; internal set; }

        internal EapXDocument(XDocument loaded) : base(loaded) { }
    }
}
