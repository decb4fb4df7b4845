using System.Xml;
using System.Xml.Schema;

namespace EapXmlRepository
{
    /// <summary>
    /// An element of a document together with its schema declaration.
    /// </summary>
    public class ParticleTreeNode
    {
        public XmlElement DocumentNode { get; }

        internal XmlSchemaElement Declaration { get; }

        internal ParticleTreeNode(XmlElement documentNode, XmlSchemaElement declaration)
        {
            DocumentNode = documentNode;
            Declaration = declaration;
        }
    }
}
