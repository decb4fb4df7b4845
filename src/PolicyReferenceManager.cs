/*
 * Indexes the item tree of a display document for one policy set and maps display items to the
 * policy identities that hold their values. The constructor has a PolicyReferenceParser read
 * per-item metadata keyed by name, and CreateIndexes builds the parent, child, display and group
 * lookups from it once; nothing in this class rebuilds them later. Tree queries walk the child
 * index recursively. The control-value methods turn a display item into its policy label, ask the
 * Policy for values, then rename the returned identities back to the display item.
 */
using System;
using System.Collections.Generic;
using Common;
using EapXmlRepository;

namespace PolicyFramework
{
    /// <summary>
    /// Per-item record produced by the parser: the item's display identity, its interface type, a
    /// read-only flag and a list of related ids.
    /// </summary>
    public class ItemMetaData
    {
        private List<ItemId> relatedItemIds = new List<ItemId>();

        /// <summary>
        /// There is no setter, so callers fill this list in place; the getter returns the same list
        /// instance every time.
        /// </summary>
        public List<ItemId> RelatedItemIds
        {
            get { return relatedItemIds; }
        }

        public ItemId DisplayItemId { get; set; }

        public bool IsReadOnly { get; set; }

        public InterfaceItemType ItemType { get; set; }
    }

    public class PolicyReferenceManager
    {
        #region String Constants

        public const string InvalidItemReference = "Item reference not found.  Check document.";

        public const string CategoryNamePolicyRoot = "CategoryPolicyRoot";
        public const string CategoryNameItemRoot = "CategoryItemRoot";
        public const string CategoryNameSharedRoot = "CategorySharedRoot";

        #endregion

        /// <summary>
        /// Kept after construction because CreateIndexes asks it for each item's parent.
        /// </summary>
        PolicyReferenceParser itemRelationshipParser;

        /// <summary>
        /// Set in CreateIndexes to a non-hidden item with no parent; if several qualify, the last
        /// one enumerated wins, and it stays null if none do.
        /// </summary>
        ItemMetaData itemRoot = null;
        /// <summary>
        /// Every item in the display document, keyed by name; Init replaces this empty dictionary
        /// with the parser's result.
        /// </summary>
        Dictionary<String, ItemMetaData> identityByName = new Dictionary<string, ItemMetaData>();
        /// <summary>
        /// Maps a child name to its parent's metadata, only for items whose parent is itself in
        /// identityByName.
        /// </summary>
        Dictionary<String, ItemMetaData> parentDataByItemName = new Dictionary<string, ItemMetaData>();
        /// <summary>
        /// Maps a parent name to its direct children, in identityByName enumeration order.
        /// </summary>
        Dictionary<String, List<ItemMetaData>> itemDataByParentName = new Dictionary<string, List<ItemMetaData>>();
        /// <summary>
        /// Items of type DisplayItem for which the parser reported a parent.
        /// </summary>
        List<ItemMetaData> displayItems = new List<ItemMetaData>();
        Dictionary<String, ItemMetaData> groupItems = new Dictionary<string, ItemMetaData>();

        #region Constructors

        public PolicyReferenceManager(EapXmlDocument displayDoc, String policySetId)
        {
            itemRelationshipParser = new PolicyReferenceParser(displayDoc, policySetId);

            Init();
        }

        void Init()
        {
            identityByName = itemRelationshipParser.GetItemMetaData();

            CreateIndexes();
        }

        void CreateIndexes()
        {
            ItemId parentItem;
            ItemMetaData parentItemData = null;
            List<ItemMetaData> itemDataChildren;

            foreach (var kvp in identityByName)
            {
                parentItem = itemRelationshipParser.GetParentItem(kvp.Value.DisplayItemId);
                if (parentItem != null)
                {
                    // On a miss, TryGetValue resets parentItemData to null, so a value from an
                    // earlier iteration never carries over; a parent named by the parser but
                    // absent from the document leaves the child unlinked.
                    identityByName.TryGetValue(parentItem.Name, out parentItemData);
                    if (parentItemData != null)
                    {
                        parentDataByItemName.Add(kvp.Key, parentItemData);

                        if (!itemDataByParentName.TryGetValue(parentItem.Name, out itemDataChildren))
                        {
                            itemDataChildren = new List<ItemMetaData>();
                            itemDataByParentName.Add(parentItem.Name, itemDataChildren);
                        }
                        itemDataChildren.Add(kvp.Value);
                    }
                    // Classification happens whenever the parser reports a parent, even one that
                    // was not found, but an item without a parent is never placed in displayItems
                    // or groupItems.
                    if (kvp.Value.ItemType == InterfaceItemType.DisplayItem)
                    {
                        displayItems.Add(kvp.Value);
                    }
                    else if (kvp.Value.ItemType == InterfaceItemType.GroupItem)
                    {
                        groupItems.Add(kvp.Key, kvp.Value);
                    }
                }
                else // no parent yet not hidden denotes root
                {   
                    if (kvp.Value.ItemType != InterfaceItemType.Hidden)
                    {
                        itemRoot = kvp.Value;
                    }
                }
            }
        }

        #endregion
        #region Item Access

        public List<ItemId> GetContainerChildren(ItemId root)
        {
            return GetContainerChildren(root, true);
        }

        public List<ItemId> GetDisplayChildren(ItemId root)
        {
            return GetContainerChildren(root, false);
        }

        /// <summary>
        /// Returns descendants at every depth, not only direct children, in depth-first pre-order;
        /// Hidden items are dropped, yet their own descendants are still returned.
        /// </summary>
        List<ItemId> GetContainerChildren(ItemId root, bool includeGroup) 
        {
            var children = new List<ItemId>();
            var descendantMetaData = new List<ItemMetaData>();
            GetChildMetaData(root, false, descendantMetaData);

            foreach (ItemMetaData idata in descendantMetaData)
            {
                if (idata.ItemType == InterfaceItemType.DisplayItem
                    || ((idata.ItemType == InterfaceItemType.GroupItem) && (includeGroup != false)))
                {
                    children.Add(idata.DisplayItemId);
                }
            }

            return children;
        }

        void GetChildMetaData(ItemId root, bool policyOnly, List<ItemMetaData> descendantMetaData)
        {
            List<ItemMetaData> children;

            if (itemDataByParentName.TryGetValue(root.Name, out children))
            {
                foreach (ItemMetaData child in children)
                {
                    // This test only decides whether the child is recorded; recursion into its
                    // children happens either way, so a descendant of a skipped item can still be
                    // listed.
                    if ((policyOnly && HasPolicyIdentity(child.DisplayItemId)) || !policyOnly)
                    {
                        descendantMetaData.Add(child);
                    }
                    GetChildMetaData(child.DisplayItemId, policyOnly, descendantMetaData);
                }
            }
        }

        public List<ItemId> GetDisplayChildReferences(ItemId root)
        {
            List<ItemId> children = new List<ItemId>();

            GetChildReferences(root, children);

            return children;
        }

        void GetChildReferences(ItemId root, List<ItemId> descendantIds)
        {
            ItemMetaData rootMetaData;
            identityByName.TryGetValue(root.Name, out rootMetaData);
            // A group item's children are not listed, so a group root returns an empty list and
            // nested groups are not expanded. A name not in the display document has no children.
            if (rootMetaData == null || rootMetaData.ItemType == InterfaceItemType.GroupItem)
            {
                return;
            }

            List<ItemMetaData> children;

            if (itemDataByParentName.TryGetValue(root.Name, out children))
            {
                foreach (ItemMetaData child in children)
                {
                    // No type filter here, so hidden and group children are both listed, each
                    // parent ahead of its own descendants.
                    descendantIds.Add(child.DisplayItemId);
                    GetChildReferences(child.DisplayItemId, descendantIds);
                }
            }
        }

        /// <summary>
        /// Unknown names are reported through CreateAndProcessPolicyException; if that call
        /// returns, the method returns null.
        /// </summary>
        public ItemMetaData GetMetaData(ItemId item)
        {
            ItemMetaData metaData;

            if (!identityByName.TryGetValue(item.Name, out metaData))
            {
                String errorMessage = String.Format("{0}: {1}", InvalidItemReference, item.Name);
                LocksmithPolicyException.CreateAndProcessPolicyException(errorMessage);
            }

            return metaData;
        }

        public bool GetParentData(ItemId childId, out ItemMetaData parentData)
        {
            parentData = null;

            bool exists = parentDataByItemName.TryGetValue(childId.Name, out parentData);

            return exists;
        }

        /// <summary>
        /// Only items linked in CreateIndexes have an entry, so the root and any item whose parent
        /// is missing from the document take the error path.
        /// </summary>
        public ItemId GetParentId(ItemId childId)
        {
            ItemMetaData parentData = null;

            if (!parentDataByItemName.TryGetValue(childId.Name, out parentData))
            {
                String errorMessage = String.Format("{0}: {1}", InvalidItemReference, childId.Name);
                LocksmithPolicyException.CreateAndProcessPolicyException(errorMessage);
            }

            return parentData.DisplayItemId;
        }

        /// <summary>
        /// A name counts as valid if the display document knows it or, failing that, if the policy
        /// recognises it as a reference.
        /// </summary>
        public bool IsValidReference(ItemId id, Policy pol)
        {
            bool valid = identityByName.ContainsKey(id.Name);
            if (!valid)
            {
                valid = pol.IsPolicyReference(id.Name);
            }

            return valid;
        }

        public bool IsDisplayedReference(ItemId id)
        {
            bool annotated = identityByName.ContainsKey(id.Name);

            return annotated;
        }

        /// <summary>
        /// Returns the manager's own dictionary, so changes made by callers are seen by later
        /// lookups.
        /// </summary>
        public Dictionary<string, ItemMetaData> GroupItemMetaData
        {
            get { return groupItems; }
        }

        /// <summary>
        /// True for any PolicyLabel, and for a PolicyEnum only when its id carries the enum type
        /// descriptor.
        /// </summary>
        public bool ItemHasValue(ItemId item)
        {
            if (HasPolicyIdentity(item)
                || ((item.Resource == ResourceType.PolicyEnum) 
                   && item.IsSet(ItemIdType.TypeDescriptorPolicyEnum)))
            {
                return true;
            }

            return false;
        }

        public bool HasPolicyIdentity(ItemId item)
        {
            if (item.Resource == ResourceType.PolicyLabel)
            {
                return true;
            }

            return false;
        }

        public ItemId GetPolicyIdentity(ItemId id) 
        {
            ItemMetaData metaDataforId;
            var retItem = GetPolicyIdentity(id, out metaDataforId);
            return retItem;
        }

        /// <summary>
        /// Works on a copy of id. If the metadata's display id is a PolicyEnum, the copy becomes a
        /// PolicyLabel named after that enum's Usage; for example, an enum with Usage
        /// "PLCaCertificate" yields label "PLCaCertificate" with an empty Usage. Any other label
        /// passes through unchanged, and any other resource yields null.
        /// </summary>
        ItemId GetPolicyIdentity(ItemId id, out ItemMetaData dispData)
        {
            dispData = GetMetaData(id);
            ItemId pid = new ItemId(id);

            if ((dispData != null) && (dispData.DisplayItemId.Resource == ResourceType.PolicyEnum))
            {
                pid.Name = dispData.DisplayItemId.Usage;
                pid.Usage = String.Empty;
                pid.Resource = ResourceType.PolicyLabel;
            }
            else if (id.Resource != ResourceType.PolicyLabel)
            {
                pid = null; 
            }

            return pid;
        }

        /// <summary>
        /// Looks up the value under the policy identity, then renames the result's identity back to
        /// the display item, so the caller sees the name it asked for.
        /// </summary>
        public PolicyControlValue GetControlValue(ItemId id, PolicyControlValueType pcvType, Policy pol)
        {
            ItemMetaData dispData;
            ItemId pid = GetPolicyIdentity(id, out dispData);

            PolicyControlValue pcv = pol.GetControlValue(pid, pcvType);

            if (dispData != null)
            { 
                ConvertPolicyToDisplayIdentity(pcv.ControlValueIdentity, dispData);
            }

            return pcv;
        }

        public List<PolicyControlValue> GetControlValues(ItemId id, PolicyControlValueType pcvType, Policy pol)
        {
            ItemMetaData dispData;
            ItemId pid = GetPolicyIdentity(id, out dispData);

            List<PolicyControlValue> pcvs = pol.GetControlValues(pid, pcvType);
            foreach (PolicyControlValue pcv in pcvs)
            {
                ConvertPolicyToDisplayIdentity(pcv.ControlValueIdentity, dispData);
            }

            return pcvs;
        }
        
        /// <summary>
        /// Changes identity in place and only when the names differ, so a label that is its own
        /// display item keeps PolicyLabel; otherwise it takes the display item's name and Usage and
        /// becomes a PolicyEnum, reversing GetPolicyIdentity.
        /// </summary>
        void ConvertPolicyToDisplayIdentity(ItemId identity, ItemMetaData dispMetaData)
        {
            if (!dispMetaData.DisplayItemId.Name.Equals(identity.Name))
            {
                identity.Name = dispMetaData.DisplayItemId.Name;
                identity.Usage = dispMetaData.DisplayItemId.Usage;
                identity.Resource = ResourceType.PolicyEnum;
            }
        }
        #endregion
    }
}
