using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Common
{
    /// <summary>
    /// The choices lists of PolicyData/Choices.xml, read once on first use.
    /// </summary>
    public class ChoiceManager
    {
        private static readonly Lazy<ChoiceManager> instance = new Lazy<ChoiceManager>(() => new ChoiceManager());

        private readonly Dictionary<string, ReadOnlyCollection<ChoiceValue>> choicesById;

        public static ChoiceManager Instance
        {
            get { return instance.Value; }
        }

        private ChoiceManager()
        {
            XDocument doc = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "PolicyData", "Choices.xml"));
            choicesById = doc.Root.Elements("ChoiceList").ToDictionary(
                list => (string)list.Attribute("Id"),
                list => list.Elements("Choice").Select(c => new ChoiceValue(c.Value)).ToList().AsReadOnly());
        }

        /// <summary>
        /// The choices of the list in file order; empty for an unknown or empty id.
        /// </summary>
        public ReadOnlyCollection<ChoiceValue> GetChoicesById(string id)
        {
            ReadOnlyCollection<ChoiceValue> choices;
            if (string.IsNullOrEmpty(id) || !choicesById.TryGetValue(id, out choices))
            {
                return new List<ChoiceValue>().AsReadOnly();
            }
            return choices;
        }
    }
}
