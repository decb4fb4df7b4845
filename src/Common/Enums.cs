using System;

namespace Common
{
    public enum SeverityType
    {
        Low,
        Medium,
        High,
    }

    public enum RemediationType
    {
        Warn,
        Fix,
    }

    public enum ValueTypeType
    {
        String,
        Boolean,
        Guid,
        SignedList,
    }

    public enum ValueContentsType
    {
        Value,
        Display,
        List,
    }

    /// <summary>
    /// The kind of resource an item identity refers to; documents name it ignoring case.
    /// </summary>
    public enum ResourceType
    {
        Policy,
        PolicyLabel,
        PolicyEnum,
        PolicyItemContainerEntry,
        policyvalue,
        Display,
    }

    /// <summary>
    /// The parts of an item identity that are set, and the type descriptors it may carry.
    /// </summary>
    [Flags]
    public enum ItemIdType
    {
        None = 0,
        Name = 1,
        Guid = 2,
        Usage = 4,
        Index = 8,
        Set = 16,
        TypeDescriptorPolicyEnum = 32,
    }
}
