/*
 * Tests the display reference manager of the Standard set against a new policy: the root's
 * children, item metadata and parents, which references are valid, displayed or have values, and
 * how a group item stands for the label that controls it. Each instance builds its manager from
 * the set's Display.xml, validated against the display and common schemas. A helper may edit that
 * XML first.
 */
using System;
using System.IO;
using System.Linq;

using Common;
using EapXmlRepository;
using PolicyFramework;
using PolicyManager;
using Xunit;

namespace PolicyFramework.Tests
{
    public class DisplayTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test starts from a fresh policy and a value
        /// set in one test never reaches another.
        /// </summary>
        private readonly Policy policy = Policies.New();
        private readonly PolicyReferenceManager references;

        private static readonly ItemId Root = new ItemId(PolicyReferenceManager.CategoryNamePolicyRoot);
        private static readonly ItemId JobRetrieval = new ItemId("ILJobRetrieval");

        public DisplayTests()
        {
            references = References(xml => xml);
        }

        private static PolicyReferenceManager References(Func<string, string> edit)
        {
            string data = Path.Combine(AppContext.BaseDirectory, "PolicyData");
            EapXmlDocument display = new EapXmlDocument();
            // An edit that breaks the schemas makes validation throw here, so a variant must stay
            // valid against the display schema.
            display.LoadAndValidateStrings(edit(File.ReadAllText(Path.Combine(data, "Standard", "Display.xml"))), File.ReadAllText(Path.Combine(data, "Display.xsd")), PolicyMgr.GetCommonSchema());
            return new PolicyReferenceManager(display, "Standard");
        }

        private static string[] Names(System.Collections.Generic.IEnumerable<ItemId> ids)
        {
            // Ordinal sorting keeps the assertions independent of the order the manager returns
            // ids in.
            return ids.Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void ChildrenOfTheRoot()
        {
            // Each lookup of the root is expected to differ: container children include
            // ILJobRetrieval, display children leave it out, and display child references add the
            // two categories but drop PLCopySignin.
            Assert.Equal(new[] { "ILJobRetrieval", "PLCopySignin", "PLKerberosDomain", "PLSmtpMaxAttach" }, Names(references.GetContainerChildren(Root)));
            Assert.Equal(new[] { "PLCopySignin", "PLKerberosDomain", "PLSmtpMaxAttach" }, Names(references.GetDisplayChildren(Root)));
            Assert.Equal(new[] { "CategoryJobs", "CategoryNetwork", "ILJobRetrieval", "PLKerberosDomain", "PLSmtpMaxAttach" }, Names(references.GetDisplayChildReferences(Root)));
            // ILJobRetrieval has no display child references, though PLCopySignin has it as parent
            // below.
            Assert.Empty(references.GetDisplayChildReferences(JobRetrieval));
        }

        [Fact]
        public void MetadataAndParents()
        {
            ItemMetaData kerberos = references.GetMetaData(new ItemId("PLKerberosDomain"));
            Assert.Equal(InterfaceItemType.DisplayItem, kerberos.ItemType);
            Assert.False(kerberos.IsReadOnly);
            ItemId related = Assert.Single(kerberos.RelatedItemIds);
            Assert.Equal(("PLSmtpMaxAttach", ResourceType.PolicyLabel), (related.Name, related.Resource));
            Assert.True(references.GetMetaData(new ItemId("PLSmtpMaxAttach")).IsReadOnly);
            ItemMetaData hidden = references.GetMetaData(new ItemId("PLJobStorageSignin"));
            Assert.Equal((InterfaceItemType.Hidden, true, ResourceType.policyvalue), (hidden.ItemType, hidden.IsReadOnly, hidden.DisplayItemId.Resource));
            Assert.Equal(InterfaceItemType.GroupItem, Assert.Single(references.GroupItemMetaData).Value.ItemType);

            Assert.Equal("ILJobRetrieval", references.GetParentId(new ItemId("PLCopySignin")).Name);
            Assert.Equal("CategoryPolicyRoot", references.GetParentId(new ItemId("CategoryJobs")).Name);
            ItemMetaData parent;
            Assert.True(references.GetParentData(new ItemId("PLSmtpMaxAttach"), out parent));
            Assert.Equal("CategoryNetwork", parent.DisplayItemId.Name);
            // False is expected both for the root, which has no parent, and for PLEmailAlert,
            // which is still a valid reference for the policy.
            Assert.False(references.GetParentData(Root, out parent));
            Assert.False(references.GetParentData(new ItemId("PLEmailAlert"), out parent));

            // A display-typed item that shares a policy setting's name is indexed once.
            string smtp = "lscommon:Name=\"PLSmtpMaxAttach\" lscommon:ResourceType=";
            // Rewrites the resource type of PLSmtpMaxAttach's identity from PolicyLabel to
            // display; the name lookup must still give the read-only entry.
            PolicyReferenceManager shared = References(xml => xml.Replace("<lscommon:ItemIdentity " + smtp + "\"PolicyLabel\"", "<lscommon:ItemIdentity " + smtp + "\"display\""));
            Assert.True(shared.GetMetaData(new ItemId("PLSmtpMaxAttach")).IsReadOnly);
        }

        [Fact]
        public void ReferencesAndValues()
        {
            Assert.True(references.IsValidReference(new ItemId("PLEmailAlert"), policy));
            Assert.False(references.IsValidReference(new ItemId("PLUnknown"), policy));
            Assert.True(references.IsDisplayedReference(new ItemId("CategoryJobs")));
            Assert.False(references.IsDisplayedReference(new ItemId("PLUnknown")));

            // The group item's display identity comes from its metadata; it is expected to have a
            // value, while the root's display identity has none.
            ItemId groupItem = references.GetMetaData(JobRetrieval).DisplayItemId;
            Assert.True(references.ItemHasValue(groupItem));
            Assert.True(references.ItemHasValue(new ItemId("PLSmtpMaxAttach", ResourceType.PolicyLabel)));
            Assert.False(references.ItemHasValue(references.GetMetaData(Root).DisplayItemId));
            Assert.Null(references.GetPolicyIdentity(new ItemId("CategoryJobs", ResourceType.Display)));
        }

        [Fact]
        public void GroupItemStandsForItsControllingLabel()
        {
            ItemId policyId = references.GetPolicyIdentity(JobRetrieval);
            Assert.Equal(("PLJobStorageSignin", "", ResourceType.PolicyLabel), (policyId.Name, policyId.Usage, policyId.Resource));

            // The group's control value reads the label's value, pin in a new policy. Its identity
            // still keeps the group name, with the label as usage and PolicyEnum as resource.
            PolicyControlValue pcv = references.GetControlValue(JobRetrieval, PolicyControlValueType.Value, policy);

            Assert.Equal("pin", pcv.Value.ValueAsString());
            Assert.Equal(("ILJobRetrieval", "PLJobStorageSignin", ResourceType.PolicyEnum), (pcv.ControlValueIdentity.Name, pcv.ControlValueIdentity.Usage, pcv.ControlValueIdentity.Resource));
            // Setting goes through the label identity rather than the group's. Afterwards the
            // group lists one value, and both that value and a direct read of the label show card.
            Policies.SetAndFinalize(policy, references.GetPolicyIdentity(JobRetrieval), PolicyControlValueType.Value, "card");
            PolicyControlValue listed = Assert.Single(references.GetControlValues(JobRetrieval, PolicyControlValueType.Value, policy));
            Assert.Equal("card", listed.Value.ValueAsString());
            Assert.Equal(ResourceType.PolicyEnum, listed.ControlValueIdentity.Resource);
            Assert.Equal("card", Policies.Value(policy, new ItemId("PLJobStorageSignin")));
        }
    }
}
