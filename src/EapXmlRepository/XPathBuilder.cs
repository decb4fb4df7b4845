using System.Linq;

namespace EapXmlRepository
{
    /// <summary>
    /// Builds XPath expressions whose names are qualified with a prefix.
    /// </summary>
    public class XPathBuilder
    {
        public string DefaultNsPrefix { get; }

        public XPathBuilder(string defaultNsPrefix)
        {
            DefaultNsPrefix = defaultNsPrefix;
        }

        /// <summary>
        /// p:a/p:b
        /// </summary>
        public string QualifiedXPath(params string[] names)
        {
            return QualifiedXPath(DefaultNsPrefix, false, names);
        }

        /// <summary>
        /// /p:a/p:b from the root, p:a/p:b otherwise.
        /// </summary>
        public string QualifiedXPath(bool fromRoot, params string[] names)
        {
            return QualifiedXPath(DefaultNsPrefix, fromRoot, names);
        }

        public string QualifiedXPath(string prefix, bool fromRoot, params string[] names)
        {
            return (fromRoot ? "/" : string.Empty) + string.Join("/", names.Select(name => prefix + ":" + name));
        }

        /// <summary>
        /// //p:a/p:b from the root, .//p:a/p:b otherwise.
        /// </summary>
        public string QualifiedXPathRecursiveDescendant(bool fromRoot, params string[] names)
        {
            return (fromRoot ? "//" : ".//") + QualifiedXPath(false, names);
        }

        public string WildcardPathRecursiveDescendant
        {
            get { return "//*"; }
        }

        /// <summary>
        /// [prefix:elementName='value'], or [elementName='value'] when not qualified.
        /// </summary>
        public string ElementSearchString(string prefix, bool qualified, string value, string elementName)
        {
            return "[" + (qualified ? prefix + ":" : string.Empty) + elementName + "='" + value + "']";
        }
    }
}
