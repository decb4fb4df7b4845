using System;

namespace Common
{
    /// <summary>
    /// The identity of an item: its name, the group or usage it is looked up in, its unique id,
    /// its index among the instances of its name and the kind of resource it is.
    /// </summary>
    public class ItemId
    {
        public string Name { get; set; } = string.Empty;

        public string Usage { get; set; } = string.Empty;

        public Guid UniqueId { get; set; } = Guid.Empty;

        public ResourceType Resource { get; set; }

        public int Index { get; set; } = -1;

        public ItemIdType TypeDescriptor { get; set; } = ItemIdType.None;

        public ItemId() { }

        public ItemId(string name)
        {
            Name = name;
        }

        public ItemId(string name, ResourceType resource) : this(name)
        {
            Resource = resource;
        }

        public ItemId(string name, string usage, ResourceType resource) : this(name, resource)
        {
            Usage = usage;
        }

        public ItemId(ItemId other)
        {
            Name = other.Name;
            Usage = other.Usage;
            UniqueId = other.UniqueId;
            Resource = other.Resource;
            Index = other.Index;
            TypeDescriptor = other.TypeDescriptor;
        }

        /// <summary>
        /// The parts that are set: Name, Guid, Usage and Index only, never a type descriptor.
        /// </summary>
        public ItemIdType ItemContentMask
        {
            get
            {
                ItemIdType mask = ItemIdType.None;
                if (!string.IsNullOrEmpty(Name))
                    mask |= ItemIdType.Name;
                if (UniqueId != Guid.Empty)
                    mask |= ItemIdType.Guid;
                if (HasUsage)
                    mask |= ItemIdType.Usage;
                if (Index >= 0)
                    mask |= ItemIdType.Index;
                return mask;
            }
        }

        public bool HasUsage
        {
            get { return !string.IsNullOrEmpty(Usage); }
        }

        /// <summary>
        /// True when every flag of the type is among the set parts and the type descriptors.
        /// </summary>
        public bool IsSet(ItemIdType type)
        {
            return ((ItemContentMask | TypeDescriptor) & type) == type;
        }
    }
}
