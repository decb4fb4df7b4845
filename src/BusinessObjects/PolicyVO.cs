/*
 * Pairs a policy's metadata with the text of its XML.
 */
namespace BusinessObjects
{
    public class PolicyVO
    {
        public PolicyMetaDataVO PolicyMetaDataVO { get; set; }

        public string PolicyXML { get; set; }
    }
}
