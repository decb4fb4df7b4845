/*
 * Checks reading from a new policy. A setting can be found by name, by instance id, by name with a
 * group or usage, by index, or by a group instance id, and an unknown or ambiguous identity
 * throws. Other tests check include and active state through a usage set, which labels start
 * active, and whether a name refers to a label or a group.
 */
using System;
using System.Linq;

using Common;
using PolicyFramework;
using Xunit;

namespace PolicyFramework.Tests
{
    public class ReadTests
    {
        private readonly Policy policy = Policies.New();

        /// <summary>
        /// Returns the label instance for a name; the tests use it for the label's Id.
        /// </summary>
        private PolicyLabel Label(string name)
        {
            return policy.GetPolicyLabelInstance(new ItemId(name));
        }

        [Fact]
        public void SettingIsReadByEveryIdentityForm()
        {
            // The group instance id is used below to reach a member label through its group.
            Guid groupId = policy.GetControlValue(new ItemId("ILJobRetrieval"), PolicyControlValueType.Value).ControlValueIdentity.UniqueId;

            Assert.Equal("8", Policies.Value(policy, new ItemId("PLSmtpMaxAttach")));
            Assert.Equal("8", Policies.Value(policy, new ItemId { UniqueId = Label("PLSmtpMaxAttach").Id }));
            // A name plus a group or usage, with resource type PolicyLabel, reaches the group
            // member label.
            Assert.Equal("pin", Policies.Value(policy, new ItemId("PLCopySignin", "ILJobRetrieval", ResourceType.PolicyLabel)));
            Assert.Equal("pin", Policies.Value(policy, new ItemId("PLCopySignin", "FGUJobStorage", ResourceType.PolicyLabel)));
            Assert.Equal("admin@example.com", Policies.Value(policy, new ItemId("PLEmailAlert") { Index = 0 }));
            Assert.Equal("pin", Policies.Value(policy, new ItemId("PLCopySignin", "FGUJobStorage", ResourceType.PolicyLabel) { Index = 0 }));
            Assert.Equal("pin", Policies.Value(policy, new ItemId("PLCopySignin") { UniqueId = groupId }));
            Assert.Equal(SeverityType.Medium, policy.GetControlValue(new ItemId("PLRestrictColorAccess"), PolicyControlValueType.Severity).GetSeverity());
            Assert.Single(policy.GetControlValues(new ItemId("PLEmailAlert"), PolicyControlValueType.Value));
        }

        [Fact]
        public void IncludeAndActiveOverTheUsageSet()
        {
            // TypeDescriptor Set makes the identity stand for the label through the usage set, so
            // its include and active state follow the usage.
            ItemId viaUsage = new ItemId("PLCopySignin", "FGUJobStorage", ResourceType.PolicyLabel) { TypeDescriptor = ItemIdType.Set };
            Assert.True(policy.IsIncludedInstance(viaUsage));
            Assert.True(policy.IsActiveInstance(viaUsage));
            Assert.True(policy.GetControlValue(viaUsage, PolicyControlValueType.Active).GetActive());

            // Excluding the usage turns the member off both through the set and by name alone.
            Policies.SetAndFinalize(policy, new ItemId("FGUJobStorage"), PolicyControlValueType.Include, false);

            Assert.False(policy.IsIncludedInstance(viaUsage));
            Assert.False(policy.IsActiveInstance(viaUsage));
            Assert.False(policy.IsActiveInstance(new ItemId("PLCopySignin")));
        }

        [Fact]
        public void LabelsAndActiveLabels()
        {
            Assert.Equal(8, policy.PolicyLabels.Count);
            // Only three of the eight labels start active; PLEmailAlert is valid but not active.
            Assert.Equal(new[] { "PLCopySignin", "PLJobStorageSignin", "PLRestrictColorAccess" }, policy.ActivePolicyLabels.Select(l => l.Name).OrderBy(n => n));
            Assert.True(policy.HasActiveInstance(new ItemId("PLRestrictColorAccess")));
            Assert.False(policy.HasActiveInstance(new ItemId("PLEmailAlert")));
            Assert.True(policy.IsValidInstance(new ItemId("PLEmailAlert")));
        }

        [Fact]
        public void ReferenceKinds()
        {
            Assert.True(policy.IsPolicyReference("PLSmtpMaxAttach"));
            Assert.False(policy.IsPolicyReference("PLUnknown"));
            Assert.True(policy.IsGroupReference("ILJobRetrieval"));
            Assert.False(policy.IsGroupReference("PLCopySignin"));
        }

        [Fact]
        public void UnknownOrAmbiguousIdentityIsRefused()
        {
            Assert.Throws<LocksmithPolicyException>(() => policy.GetControlValue(new ItemId("PLUnknown"), PolicyControlValueType.Value));
            // Index 1 fails because only one PLEmailAlert exists at this point.
            Assert.Throws<LocksmithPolicyException>(() => policy.GetControlValue(new ItemId("PLEmailAlert") { Index = 1 }, PolicyControlValueType.Value));
            // A usage without a name does not identify a setting.
            Assert.Throws<LocksmithPolicyException>(() => policy.GetControlValue(new ItemId { Usage = "FGUJobStorage" }, PolicyControlValueType.Value));
            policy.CreateNewInstance(new ItemId("PLEmailAlert"));
            // With a second alert in place, the bare name matches two instances and is refused as
            // ambiguous.
            Assert.Throws<LocksmithPolicyException>(() => policy.GetControlValue(new ItemId("PLEmailAlert"), PolicyControlValueType.Value));
        }
    }
}
