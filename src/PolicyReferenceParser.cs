/*
 * Builds per-item metadata for a policy set by matching the policy names in a policy types
 * document against items in a display document, and answers name-based lookups on that display
 * document. The constructor loads the policy types document and creates XPath builders for each
 * document's default prefix. GetItemMetaData looks up each selected policy name in the display
 * document: a match yields displayed metadata, and no match yields a hidden read-only entry. It
 * then adds display-resource items that have not been keyed yet. GetParentItem and
 * GetInterfaceItemType use the same name lookup through GetInterfaceItemNav.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

using EapXmlRepository;

using Common;
using PolicyManager;

namespace PolicyFramework
{
	public class PolicyReferenceParser
	{

		//
		// Constants
		//

		public static readonly string ReadOnlyAttribute = "ReadOnly";
		protected const string InvalidPolicyValueError = "Value requested for non-policy Item";
		public const string UnknownPolicyReferenceTypeError = "Unknown policy reference type.  Policy may be corrupt.";
		private const string PolicyRootElement = "UserInterfaceComponents";
		private const string SharedSettingRootElement = "SharedSettingRoot";
		private const string DisplayCategoryElement = "DisplayCategory";
		public const string DisplayItemElement = "DisplayItem";
		private const string GroupItemElement = "GroupItem";
		private const string SharedItemElement = "SharedItem";
		private const string ConfigItemElement = "ConfigItem";
		public const string RelatedItemsElement = "RelatedItems";
		public const string RelatedItemElement = "RelatedItem";
		public const string ResolvingItemNameElement = "ResolvingItemName";
		public const string FindItemPrefix = "//*[lscommon:ItemIdentity/@lscommon:Name='";
		public const string FindItemSuffix = "']";
		public const string FindConfigItem = "/display:ConfigItems/display:ConfigItem";

		//
		// Instance members
		//
		EapXmlDocument displayDocument;
		EapXDocument policyTypesDoc;
		XPathBuilder displayBuild;
		XPathBuilder policyBuild;

		#region Constructors

		internal PolicyReferenceParser(EapXmlDocument displayDoc, string policySetId)
		{
			displayDocument = displayDoc;
			// Loads the policy types data, checked against the policy and common schemas, once per
			// parser, so every later metadata query reads this same instance.
			policyTypesDoc = EapXmlRepository.EapXml.LoadEapXDocument(PolicyMgr.GetPolicyTypesData(policySetId), PolicyMgr.GetPolicySchema(policySetId), PolicyMgr.GetCommonSchema());

			displayBuild = new XPathBuilder(displayDoc.DefaultPrefix);
			policyBuild = new XPathBuilder(policyTypesDoc.DefaultNsPrefix);
		}

		#endregion //Constructors

		#region Methods

		internal ItemId CreateHiddenPolicyIdentity(string name)
		{
			var id = new ItemId();
			id.Name = name;
			id.Resource = ResourceType.policyvalue;
			return id;
		}

		internal Dictionary<string, ItemMetaData> GetItemMetaData()
		{
			var metaDataList = new Dictionary<string, ItemMetaData>();
			ItemMetaData metaData = null;
			// Get policy names
			var xPath = policyBuild.QualifiedXPathRecursiveDescendant(true, "Name");

			// For each policy name, get corresponding item and store data
			var names = policyTypesDoc.XPathSelectElements(xPath, policyTypesDoc.NsMgr);
			foreach (var n in names)
			{
				var itemNav = GetInterfaceItemNav(n.Value);
				if (itemNav != null)
				{
					metaData = InitDisplayedMetaDataValues(itemNav);
				}
				else
				{
					metaData = InitHiddenMetaDataValues(n.Value);
				}
				// Dictionary.Add throws if two policy names resolve to the same display item name;
				// a hidden entry is keyed by the policy name itself.
				metaDataList.Add(metaData.DisplayItemId.Name, metaData);
			}

			// Now get all display items, in case they aren't referenced in the policy file
			xPath = "//*[lscommon:ItemIdentity/@lscommon:ResourceType='display']";
			foreach (XmlNode n in displayDocument.SelectNodes(xPath, displayDocument.NsMgr))
			{
				metaData = InitDisplayedMetaDataValues(n.CreateNavigator());
				// A display item also named in the policy types document was already added in the
				// first loop, so it is not added again.
				metaDataList.TryAdd(metaData.DisplayItemId.Name, metaData);
			}
			return metaDataList;
		}

		private ItemMetaData InitDisplayedMetaDataValues(XPathNavigator itemNav)
		{
			ItemMetaData metaData = new ItemMetaData();

			// Get Item type
			metaData.DisplayItemId = CommonObjectParser.ParseContainedItemId(itemNav);
			metaData.ItemType = SetItemType(itemNav, metaData);

			// On success, the navigator sits on the attribute, not the element.
			if (itemNav.MoveToAttribute(ReadOnlyAttribute, displayDocument.NsMgr.LookupNamespace(displayBuild.DefaultNsPrefix)))
			{
				metaData.IsReadOnly = itemNav.ValueAsBoolean;
				// Returns to the element, so the RelatedItems selection below is relative to the
				// item and not to its ReadOnly attribute.
				itemNav.MoveToParent();
			}
			else
			{
				metaData.IsReadOnly = false;
			}

			// get related items
			var relatedItems = itemNav.Select(displayBuild.QualifiedXPath(RelatedItemsElement, RelatedItemElement), displayDocument.NsMgr);
			foreach (XPathNavigator relItemNav in relatedItems)
			{
				metaData.RelatedItemIds.Add(CommonObjectParser.ParseItemId(relItemNav));
			}

			return metaData;
		}

		private ItemMetaData InitHiddenMetaDataValues(string name)
		{
			var metaData = new ItemMetaData();

			// Get Item type
			metaData.DisplayItemId = CreateHiddenPolicyIdentity(name);
			metaData.ItemType = InterfaceItemType.Hidden;

			// A policy with no display element cannot be edited through the interface, so it is
			// always read-only and typed Hidden.
			metaData.IsReadOnly = true;

			return metaData;
		}

		/// <summary>
		/// Maps the element's local name to a type; the three root-like names all count as
		/// categories, and any unlisted name stays None.
		/// </summary>
		private InterfaceItemType SetItemType(XPathNavigator itemNav, ItemMetaData itemData)
		{
			var type = InterfaceItemType.None;

			if (itemNav.LocalName.Equals(SharedSettingRootElement) || itemNav.LocalName.Equals(DisplayCategoryElement) || itemNav.LocalName.Equals(PolicyRootElement))
			{
				type = InterfaceItemType.DisplayCategory;
			}
			else if (itemNav.LocalName.Equals(DisplayItemElement))
			{
				type = InterfaceItemType.DisplayItem;
			}
			else if (itemNav.LocalName.Equals(GroupItemElement))
			{
				type = InterfaceItemType.GroupItem;
			}
			else if (itemNav.LocalName.Equals(SharedItemElement))
			{
				type = InterfaceItemType.SharedItem;
			}
			else if (itemNav.LocalName.Equals(ConfigItemElement))
			{
				type = InterfaceItemType.ConfigItem;
			}
			return type;
		}

		internal ItemId GetParentItem(ItemId item)
		{
			ItemId parent = null;
			XPathNavigator itemNav = GetInterfaceItemNav(item.Name);
			if (itemNav != null)
			{
				// Each pass climbs one level first and stops at the first ancestor that yields a
				// non-null id, so a nearer container wins over the root. The result is null when
				// the item is not found or no ancestor has an identity.
				while (itemNav.MoveToParent() && parent == null)
				{
					parent = CommonObjectParser.ParseContainedItemId(itemNav);
				}
			}
			return parent;
		}

		internal string GetInterfaceItemType(ItemId item)
		{
			XPathNavigator itemNav = GetInterfaceItemNav(item.Name);
			if (itemNav != null)
			{
				// Gives the element name, such as "DisplayItem"; an unknown item gives an empty
				// string rather than null.
				return itemNav.LocalName;
			}
			return string.Empty;
		}

		private XPathNavigator GetInterfaceItemNav(string itemName)
		{
			var xPath = XPathForItem(itemName);
			// When several elements carry the name, only the first in document order is used.
			var node = displayDocument.SelectSingleNode(xPath, displayDocument.NsMgr);
            if (node != null)
            {
                return node.CreateNavigator();
            }
            return null;
		}

		public static string XPathForItem(string itemName)
		{
			return FindItemPrefix + itemName + FindItemSuffix;
		}

		#endregion
	}
}
