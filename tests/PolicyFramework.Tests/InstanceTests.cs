/*
 * Covers creating, deleting and addressing instances of labels, groups and usages.
 * CreateNewInstance adds an instance until the name's maximum is reached, throws past it, and
 * returns null for an unknown name. Creating a group also creates new instances of its member
 * labels. When DeleteInstance removes the last instance of a name, a fresh instance with a new id
 * and the default value replaces it, and a replacement group also takes over the usage. Most tests
 * reopen PolicyXml afterwards to check that the document still loads with the expected labels.
 */
using System;
using System.Linq;

using Common;
using PolicyFramework;
using Xunit;

namespace PolicyFramework.Tests
{
    public class InstanceTests
    {
        private readonly Policy policy = Policies.New();

        /// <summary>
        /// Counts the instances of a name through their Value control values, one per instance.
        /// </summary>
        private int Count(string name)
        {
            return policy.GetControlValues(new ItemId(name), PolicyControlValueType.Value).Count;
        }

        [Fact]
        public void InstancesAreCreatedUpToTheirMaximum()
        {
            // The new policy has one alert; two more fit, and a third create goes past the maximum
            // and throws, leaving three.
            policy.CreateNewInstance(new ItemId("PLEmailAlert"));
            policy.CreateNewInstance(new ItemId("PLEmailAlert"));
            Assert.Throws<LocksmithPolicyException>(() => policy.CreateNewInstance(new ItemId("PLEmailAlert")));
            // PLSmtpMaxAttach already holds its single allowed instance, so even the first create
            // throws.
            Assert.Throws<LocksmithPolicyException>(() => policy.CreateNewInstance(new ItemId("PLSmtpMaxAttach")));
            Assert.Null(policy.CreateNewInstance(new ItemId("PLUnknown")));

            // A new group instance brings new instances of both its member labels, which is why
            // each member count below is two.
            policy.CreateNewInstance(new ItemId("ILJobRetrieval"));
            policy.CreateNewInstance(new ItemId("FGUJobStorage"));

            Assert.Equal(3, Count("PLEmailAlert"));
            Assert.Equal(2, Count("PLJobStorageSignin"));
            Assert.Equal(2, Count("PLCopySignin"));
            Assert.Equal(2, Count("FGUJobStorage"));
            var members = policy.GetControlValues(new ItemId("PLCopySignin"), PolicyControlValueType.Value);
            // The two PLCopySignin instances sit in different groups: one reports the name "New",
            // the other an empty name.
            Assert.Equal(new[] { "", "New" }, members.Select(m => policy.GetGroupNameForResource(new ItemId { UniqueId = m.ControlValueIdentity.UniqueId })).OrderBy(n => n));
            Policy reopened = Policies.Open(policy.PolicyXml);
            // Eight starting labels plus two extra alerts make ten, plus the two members of the
            // new group.
            Assert.Equal(10 + 2, reopened.PolicyLabels.Count);
        }

        [Fact]
        public void ASettingAddressedByIndexIsSetAndRead()
        {
            policy.CreateNewInstance(new ItemId("PLEmailAlert"));
            // Index 1 addresses the second PLEmailAlert instance, which exists only because of the
            // create above.
            Policies.SetAndFinalize(policy, new ItemId("PLEmailAlert") { Index = 1 }, PolicyControlValueType.Value, "ops@example.com");

            Policy reopened = Policies.Open(policy.PolicyXml);
            Assert.Equal("ops@example.com", Policies.Value(reopened, new ItemId("PLEmailAlert") { Index = 1 }));
            // Name, usage and Index 0 together address the first PLCopySignin reached through
            // FGUJobStorage.
            ItemId member = new ItemId("PLCopySignin", "FGUJobStorage", ResourceType.PolicyLabel) { Index = 0 };
            Assert.True(reopened.GetControlValue(member, PolicyControlValueType.Include).Value.ValueAsBool());
        }

        [Fact]
        public void InstancesAreDeletedAndTheXmlStillOpens()
        {
            PolicyControlValue alert = policy.CreateNewInstance(new ItemId("PLEmailAlert"));
            PolicyControlValue usage = policy.CreateNewInstance(new ItemId("FGUJobStorage"));
            PolicyControlValue group = policy.CreateNewInstance(new ItemId("ILJobRetrieval"));

            // Deleting the alert, the usage and then the group also removes the member labels the
            // group brought, so PLCopySignin is back to one.
            policy.DeleteInstance(alert);
            policy.DeleteInstance(usage);
            policy.DeleteInstance(group);

            Assert.Equal(1, Count("PLEmailAlert"));
            Assert.Equal(1, Count("FGUJobStorage"));
            Assert.Equal(1, Count("PLCopySignin"));
            Policy reopened = Policies.Open(policy.PolicyXml);
            // The label count is back to the starting eight, and the remaining group is still
            // active.
            Assert.Equal(8, reopened.PolicyLabels.Count);
            Assert.True(reopened.GroupIsActive("ILJobRetrieval"));
        }

        [Fact]
        public void DeletingTheLastInstanceOfANameMakesANewOne()
        {
            // The ids are captured before the only instances are deleted, so the replacements can
            // be shown to carry new ids.
            Guid label = policy.GetControlValue(new ItemId("PLSmtpMaxAttach"), PolicyControlValueType.Value).ControlValueIdentity.UniqueId;
            Guid usage = policy.GetControlValue(new ItemId("FGUJobStorage"), PolicyControlValueType.Value).ControlValueIdentity.UniqueId;

            policy.DeleteInstance(policy.GetControlValue(new ItemId("PLSmtpMaxAttach"), PolicyControlValueType.Value));
            policy.DeleteInstance(policy.GetControlValue(new ItemId("FGUJobStorage"), PolicyControlValueType.Value));

            Assert.NotEqual(label, policy.GetControlValue(new ItemId("PLSmtpMaxAttach"), PolicyControlValueType.Value).ControlValueIdentity.UniqueId);
            Assert.NotEqual(usage, policy.GetControlValue(new ItemId("FGUJobStorage"), PolicyControlValueType.Value).ControlValueIdentity.UniqueId);
            // Creating the replacements counts as an edit.
            Assert.True(policy.IsDirty);
            Policy reopened = Policies.Open(policy.PolicyXml);
            // The replacement label carries the default value 8 again.
            Assert.Equal("8", Policies.Value(reopened, new ItemId("PLSmtpMaxAttach")));
        }

        [Fact]
        public void DeletingTheLastGroupMovesItsUsageToTheReplacement()
        {
            Guid old = policy.GetControlValue(new ItemId("ILJobRetrieval"), PolicyControlValueType.Value).ControlValueIdentity.UniqueId;

            // Deleting the only group creates a replacement, and the usage's value is rewritten to
            // the replacement's id both in memory and in the saved document.
            policy.DeleteInstance(policy.GetControlValue(new ItemId("ILJobRetrieval"), PolicyControlValueType.Value));

            Guid replacement = policy.GetControlValue(new ItemId("ILJobRetrieval"), PolicyControlValueType.Value).ControlValueIdentity.UniqueId;
            Assert.NotEqual(old, replacement);
            Assert.Equal(replacement.ToString(), Policies.Value(policy, new ItemId("FGUJobStorage")));
            Policy reopened = Policies.Open(policy.PolicyXml);
            Assert.Equal(replacement.ToString(), Policies.Value(reopened, new ItemId("FGUJobStorage")));
            Assert.Equal(8, reopened.PolicyLabels.Count);
        }

        [Fact]
        public void GroupsAndUsages()
        {
            ItemId copy = new ItemId("PLCopySignin");
            // Instance ids used by the membership and reference lookups below.
            Guid copyId = policy.GetPolicyLabelInstance(copy).Id;
            Guid smtpId = policy.GetPolicyLabelInstance(new ItemId("PLSmtpMaxAttach")).Id;

            Assert.True(policy.IsGroupMember(copy));
            Assert.False(policy.IsGroupMember(new ItemId("PLSmtpMaxAttach")));
            Assert.Equal("New", policy.GetGroupNameForResource(copy));
            // Usage membership is checked by instance id: the copy label is in FGUJobStorage
            // through its group, while the SMTP label belongs to no group.
            Assert.True(policy.IsFeatureUsageGroupMember(copyId, new ItemId("FGUJobStorage")));
            Assert.False(policy.IsFeatureUsageGroupMember(smtpId, new ItemId("FGUJobStorage")));
            Assert.Equal("FGUJobStorage", Assert.Single(policy.GetActiveFeatureUsagesForReference(copyId)).Name);
            Assert.Empty(policy.GetActiveFeatureUsagesForReference(smtpId));
            Assert.True(policy.GroupIsActive("ILJobRetrieval"));

            PolicyControlValue group = policy.GetControlValue(new ItemId("ILJobRetrieval"), PolicyControlValueType.Value);
            group.SetValue("Storage");
            // Renaming the group returns the one usage that refers to it, whose group value now
            // holds the new name.
            PolicyControlValue usage = Assert.Single(policy.RenameGroup(group));

            Assert.Equal("Storage", Assert.Single(usage.GroupValues).Value.ValueAsString());
            Assert.Single(policy.GetFeatureUsagesForGroup(group));
            Assert.Equal("Storage", Policies.Open(policy.PolicyXml).GetGroupNameForResource(copy));
        }
    }
}
