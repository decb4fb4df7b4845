namespace Common
{
    /// <summary>
    /// The namespace of the common document parts and the prefix that queries use for it.
    /// </summary>
    public static class LocksmithXml
    {
        public const string CommonUri = "urn:locksmith:common";

        public const string CommonPrefix = "lscommon";
    }
}
