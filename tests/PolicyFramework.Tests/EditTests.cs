/*
 * Exercises editing through a Policy. A control value is fetched with GetControlValue, changed
 * with SetValue, and handed to SetPolicyValue, which returns the control values it changed; each
 * of those is then finalized with FinalizePolicyValue. The tests check that finalized edits
 * survive a reopen and that RevertPolicyValue restores the stored value and clears IsDirty. They
 * also check that a read-only policy never turns dirty, and how group severity, group values and a
 * usage moved to another group spread to other control values.
 */
using System;
using System.Linq;

using BusinessObjects;
using Common;
using PolicyFramework;
using Xunit;

namespace PolicyFramework.Tests
{
    public class EditTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test edits its own new policy.
        /// </summary>
        private readonly Policy policy = Policies.New();

        [Fact]
        public void FinalizedSettingIsKeptOnReopen()
        {
            ItemId smtp = new ItemId("PLSmtpMaxAttach");
            // Severity, value and include are each set and finalized in turn, so all three are in
            // the XML that is read on reopen.
            Policies.SetAndFinalize(policy, smtp, PolicyControlValueType.Severity, "high");
            Policies.SetAndFinalize(policy, smtp, PolicyControlValueType.Value, "16");
            Policies.SetAndFinalize(policy, smtp, PolicyControlValueType.Include, true);

            Policy reopened = Policies.Open(policy.PolicyXml);

            Assert.Equal("16", Policies.Value(reopened, smtp));
            Assert.Equal(SeverityType.High, reopened.GetControlValue(smtp, PolicyControlValueType.Severity).GetSeverity());
            Assert.True(reopened.IsActiveInstance(smtp));
        }

        [Fact]
        public void RevertGivesBackTheDocumentsValue()
        {
            Policy opened = Policies.Open(policy.PolicyXml);
            Assert.False(opened.IsDirty);
            PolicyControlValue pcv = opened.GetControlValue(new ItemId("PLCertificateCreator"), PolicyControlValueType.Value);
            pcv.SetValue("symantec");
            // Setting a plain label value changes exactly one control value, and it marks the
            // policy dirty before any finalize.
            Assert.Single(opened.SetPolicyValue(pcv));
            Assert.True(opened.IsDirty);

            // The edit was never finalized, so revert restores the document's "internal" both in
            // pcv itself and in the policy, and the policy is clean again.
            opened.RevertPolicyValue(pcv);

            Assert.Equal("internal", pcv.Value.ValueAsString());
            Assert.Equal("internal", Policies.Value(opened, new ItemId("PLCertificateCreator")));
            Assert.False(opened.IsDirty);
        }

        [Fact]
        public void ReadOnlyPolicyIsNeverDirty()
        {
            Policy readOnly = Policies.Open(policy.PolicyXml, PolicyState.Read);

            // The edit goes through the same set-and-finalize path, yet a policy opened in Read
            // state must still report not dirty.
            Policies.SetAndFinalize(readOnly, new ItemId("PLSmtpMaxAttach"), PolicyControlValueType.Value, "32");

            Assert.False(readOnly.IsDirty);
        }

        [Fact]
        public void GroupSeverityFansOutToItsMembers()
        {
            PolicyControlValue pcv = policy.GetControlValue(new ItemId("ILJobRetrieval"), PolicyControlValueType.Severity);
            pcv.SetValue(SeverityType.High);

            // Severity set on the group comes back as three changed values: the group itself and
            // its members PLJobStorageSignin and PLCopySignin, each finalized so the reopen below
            // sees High on all three.
            var changed = policy.SetPolicyValue(pcv);
            changed.ForEach(policy.FinalizePolicyValue);

            Assert.Equal(3, changed.Count);
            Policy reopened = Policies.Open(policy.PolicyXml);
            Assert.Equal(SeverityType.High, reopened.GetControlValue(new ItemId("PLJobStorageSignin"), PolicyControlValueType.Severity).GetSeverity());
            Assert.Equal(SeverityType.High, reopened.GetControlValue(new ItemId("PLCopySignin"), PolicyControlValueType.Severity).GetSeverity());
            Assert.Equal(SeverityType.High, reopened.GetControlValue(new ItemId("ILJobRetrieval"), PolicyControlValueType.Severity).GetSeverity());
        }

        [Fact]
        public void GroupValueCannotBeSet()
        {
            PolicyControlValue pcv = policy.GetControlValue(new ItemId("ILJobRetrieval"), PolicyControlValueType.Value);

            // A group's Value control is refused by SetPolicyValue, even though the value was not
            // changed.
            Assert.Throws<LocksmithPolicyException>(() => policy.SetPolicyValue(pcv));
        }

        [Fact]
        public void UsageValidityAndGroupAreSet()
        {
            ItemId usage = new ItemId("FGUJobStorage");
            // Marking the usage not valid makes its group report inactive.
            Policies.SetAndFinalize(policy, usage, PolicyControlValueType.Valid, false);
            Assert.False(policy.GroupIsActive("ILJobRetrieval"));

            Guid first = policy.GetControlValue(new ItemId("ILJobRetrieval"), PolicyControlValueType.Value).ControlValueIdentity.UniqueId;
            // A second group instance is created so the usage can be pointed at its id.
            Guid second = policy.CreateNewInstance(new ItemId("ILJobRetrieval")).ControlValueIdentity.UniqueId;
            PolicyControlValue move = policy.GetControlValue(usage, PolicyControlValueType.Value);
            move.SetValue(second.ToString());
            // Moving the usage to the second group returns changes that turn Include off for the
            // first group and on for the second.
            var changed = policy.SetPolicyValue(move);
            changed.ForEach(policy.FinalizePolicyValue);

            Assert.False(changed.Single(c => c.ControlValueIdentity.UniqueId == first).GetInclude());
            Assert.True(changed.Single(c => c.ControlValueIdentity.UniqueId == second && c.ControlValueType == PolicyControlValueType.Include).GetInclude());

            Policy reopened = Policies.Open(policy.PolicyXml);
            Assert.Equal(second.ToString(), Policies.Value(reopened, usage));
            Assert.False(reopened.GetControlValue(usage, PolicyControlValueType.Valid).GetValid());
            // An ItemId holding only a UniqueId addresses a single instance.
            Assert.False(reopened.IsIncludedInstance(new ItemId { UniqueId = first }));
            Assert.True(reopened.IsIncludedInstance(new ItemId { UniqueId = second }));
        }
    }
}
