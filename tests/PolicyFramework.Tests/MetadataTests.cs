/*
 * Checks metadata and value typing on Policy and PolicyControlValue. PossibleChoices reads choice
 * lists from a label or from the policy defaults. The name and version setters refuse empty text,
 * and a new version is written to the document's PolicyVersion attribute. A change of state counts
 * as an edit. The remaining tests work on standalone PolicyControlValue objects: each setter
 * accepts only text or values valid for the control's kind, text is matched without regard to
 * case, and a Value control needs a LabelValue before free text can be set.
 */
using System.Linq;
using System.Xml.Linq;

using BusinessObjects;
using Common;
using PolicyFramework;
using Xunit;

namespace PolicyFramework.Tests
{
    public class MetadataTests
    {
        private readonly Policy policy = Policies.New();

        [Fact]
        public void ChoicesComeFromTheLabelOrThePolicyDefault()
        {
            // PLRestrictColorAccess has its own value choices, and severity choices come back
            // ordered low, medium, high.
            Assert.Equal(new[] { "enable", "disable" }, policy.PossibleChoices(new ItemId("PLRestrictColorAccess"), PolicyControlValueType.Value).Select(c => c.Value));
            Assert.Equal(new[] { "low", "medium", "high" }, policy.PossibleChoices(new ItemId("PLRestrictColorAccess"), PolicyControlValueType.Severity).Select(c => c.Value));
            // A free-text label gives an empty list, while a usage has no severity choices at all
            // and gives null.
            Assert.Empty(policy.PossibleChoices(new ItemId("PLSmtpMaxAttach"), PolicyControlValueType.Value));
            Assert.Null(policy.PossibleChoices(new ItemId("FGUJobStorage"), PolicyControlValueType.Severity));
            // Include has no choice list, so asking for one throws instead of returning an empty
            // list.
            Assert.Throws<LocksmithPolicyException>(() => policy.PossibleChoices(new ItemId("PLSmtpMaxAttach"), PolicyControlValueType.Include));
            Assert.Equal(new[] { "warn", "fix" }, policy.PolicyDefaultValues.ChoicesRemediationDefault().Select(c => c.Value));
        }

        [Fact]
        public void MetadataIsReadAndWritten()
        {
            // The refused empty name leaves the "Office" name that Policies.Vo put into the
            // metadata.
            Assert.Throws<LocksmithPolicyException>(() => policy.PolicyName = "");
            Assert.Equal("Office", policy.PolicyName);

            policy.Version = "3.0";

            // Setting Version rewrites the PolicyVersion attribute in PolicyXml right away.
            Assert.Equal("3.0", (string)XElement.Parse(policy.PolicyXml).Attribute(XName.Get("PolicyVersion", "urn:locksmith:policy")));
            Assert.Throws<LocksmithPolicyException>(() => policy.Version = "");
        }

        [Fact]
        public void StateChangeMakesThePolicyDirty()
        {
            Policy opened = Policies.Open(policy.PolicyXml);
            // Changing to ReadAndEdit, the state Policies.Open already used, is not an edit;
            // changing to New is.
            opened.UpdatePolicyState(PolicyState.ReadAndEdit);
            Assert.False(opened.IsDirty);

            opened.UpdatePolicyState(PolicyState.New);

            Assert.True(opened.IsDirty);
        }

        [Fact]
        public void ControlValueSettersCheckTheKind()
        {
            ItemId id = new ItemId("PLSmtpMaxAttach");
            // These control values are built standalone, not taken from the policy, so only their
            // own kind checks apply.
            PolicyControlValue include = new PolicyControlValue(id, PolicyControlValueType.Include);
            Assert.Throws<LocksmithValueException>(() => include.SetValue(SeverityType.High));
            // Object text for Include must parse as a boolean: "yes" is refused, while "TRUE" is
            // accepted regardless of case.
            Assert.Throws<LocksmithValueException>(() => include.SetValue((object)"yes"));
            Assert.Throws<LocksmithValueException>(() => include.GetSeverity());
            include.SetValue((object)"TRUE");
            Assert.True(include.GetInclude());

            PolicyControlValue upper = new PolicyControlValue(id, PolicyControlValueType.Severity);
            PolicyControlValue lower = new PolicyControlValue(id, PolicyControlValueType.Severity);
            // Severity text parses regardless of case, so "High" and "high" give matching
            // contents.
            upper.SetValue((object)"High");
            lower.SetValue((object)"high");
            Assert.Equal(SeverityType.High, upper.GetSeverity());
            Assert.True(upper.ContentsMatch(lower));
            Assert.Throws<LocksmithValueException>(() => lower.SetValue((object)"severe"));
            lower.SetValue(SeverityType.Low);
            Assert.False(upper.ContentsMatch(lower));

            PolicyControlValue remediation = new PolicyControlValue(id, PolicyControlValueType.Remediation);
            remediation.SetValue((object)"Fix");
            Assert.Equal(RemediationType.Fix, remediation.GetRemediation());
            // Control values of different kinds, here remediation and severity, do not match.
            Assert.False(remediation.ContentsMatch(upper));
            PolicyControlValue behavior = new PolicyControlValue(id, PolicyControlValueType.UnsupportedBehavior);
            behavior.SetValue((object)"Fail");
            Assert.Equal(UnsupportedBehaviorType.Fail, behavior.GetUnsupportedBehavior());
        }

        [Fact]
        public void ValueKindNeedsALabelBeforeFreeText()
        {
            PolicyControlValue value = new PolicyControlValue(new ItemId("PLSmtpMaxAttach"), PolicyControlValueType.Value);
            // Before a LabelValue is set, free text is refused and reading Value throws.
            Assert.Throws<LocksmithValueException>(() => value.SetValue((object)"16"));
            Assert.Throws<LocksmithPolicyException>(() => value.Value);

            value.SetValue(new LabelValue("8", ValueContentsType.Value, ValueTypeType.String));
            // Once a LabelValue exists, an array of strings is accepted and read back joined with
            // commas.
            value.SetValue((object)new[] { "16", "32" });

            Assert.Equal("16,32", value.Value.ValueAsString());
        }
    }
}
