namespace Common
{
    /// <summary>
    /// One choice of a choices list.
    /// </summary>
    public class ChoiceValue
    {
        public string Value { get; }

        internal ChoiceValue(string value)
        {
            Value = value;
        }
    }
}
