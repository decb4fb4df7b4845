/*
 * Holds a setting value as an ordered list of texts, with a value type and a contents kind fixed
 * at construction. The texts can be replaced, read as one comma-joined string or as a boolean, and
 * compared either alone or together with type and kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Common
{
    /// <summary>
    /// The value of a setting: its type, the kind of contents and the ordered texts it holds.
    /// </summary>
    public class LabelValue
    {
        private List<string> values = new List<string>();

        public ValueTypeType ValueType { get; }

        public ValueContentsType ValueContents { get; }

        internal IReadOnlyList<string> Values
        {
            get { return values; }
        }

        public LabelValue(object contents, ValueContentsType contentsType, ValueTypeType valueType)
        {
            ValueContents = contentsType;
            ValueType = valueType;
            // Skipping null leaves the list empty; otherwise Convert.ToString would store one
            // empty text.
            if (contents != null)
            {
                SetValue(contents);
            }
        }

        public LabelValue(bool value) : this(XmlConvert.ToString(value), ValueContentsType.Value, ValueTypeType.Boolean) { }

        public LabelValue(Guid value) : this(value.ToString(), ValueContentsType.Value, ValueTypeType.Guid) { }

        /// <summary>
        /// The other's list reaches SetValue, which copies it, so the two values never share a
        /// list.
        /// </summary>
        public LabelValue(LabelValue other) : this(other.values, other.ValueContents, other.ValueType) { }

        /// <summary>
        /// Replaces the texts; the value type and the kind of contents stay as they were.
        /// </summary>
        public void SetValue(object contents)
        {
            if (contents is LabelValue other)
            {
                values = new List<string>(other.values);
            }
            else if (contents is IEnumerable<string> list && !(contents is string))
            {
                values = new List<string>(list);
            }
            else
            {
                values = new List<string> { Convert.ToString(contents) };
            }
        }

        public string ValueAsString()
        {
            // Texts a and b give "a,b"; an empty list gives an empty string.
            return string.Join(",", values);
        }

        public bool ValueAsBool()
        {
            // Throws FormatException unless the joined text is an XML boolean such as true, false,
            // 1 or 0, so two or more texts always throw.
            return XmlConvert.ToBoolean(ValueAsString());
        }

        public bool ValuesMatch(LabelValue other)
        {
            // Order and case of the texts count; type and kind do not.
            return values.SequenceEqual(other.values);
        }

        public bool LabelsMatch(LabelValue other)
        {
            return ValuesMatch(other) && ValueType == other.ValueType && ValueContents == other.ValueContents;
        }
    }
}
