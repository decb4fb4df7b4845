/*
 * Checks that a policy stored under an older version is migrated when it is opened. The first test
 * rewrites a new policy's XML to look like version 2.1.0 data and expects Open to restore the
 * values and value types. The other tests call PolicyMigrator directly: to rewrite a stored label
 * value, to decide whether a Symantec certificate upgrade is needed, and to list the migrations
 * each version brings. The version passed to Policies.Open selects the migrations, so the same XML
 * can be opened as older or current data.
 */
using System.Linq;
using System.Xml.Linq;

using Common;
using EapXmlRepository;
using PolicyFramework;
using Xunit;

namespace PolicyFramework.Tests
{
    public class MigrationTests
    {
        private static readonly XNamespace P = "urn:locksmith:policy";
        /// <summary>
        /// Label values sit in this common namespace inside policy-namespace labels, so both are
        /// needed to reach them.
        /// </summary>
        private static readonly XNamespace C = "urn:locksmith:common";

        /// <summary>
        /// Finds the LabelValue element of the one label with this name; Single throws if the name
        /// is missing or repeated.
        /// </summary>
        private static XElement LabelValue(XElement root, string name)
        {
            return root.Elements(P + "PolicyLabel").Single(l => (string)l.Element(P + "Name") == name).Element(C + "LabelValue");
        }

        [Fact]
        public void OlderPolicyIsMigratedBeforeItsSettingsLoad()
        {
            XElement root = XElement.Parse(Policies.New().PolicyXml);
            // Older-style data: version 2.1.0, an alphanumeric value type, and old value texts
            // that migration must map to current ones.
            root.SetAttributeValue(P + "PolicyVersion", "2.1.0");
            LabelValue(root, "PLSmtpMaxAttach").SetAttributeValue(C + "ValueType", "alphanum");
            LabelValue(root, "PLSmtpMaxAttach").Element(C + "Value").Value = "eightmb";
            LabelValue(root, "PLRestrictColorAccess").Element(C + "Value").Value = "disable_color";

            // Opened as version 2.1.0, so that version's migrations run before the settings load.
            Policy migrated = Policies.Open(root.ToString(), version: "2.1.0");

            // The reported version stays the one the policy was opened with.
            Assert.Equal("2.1.0", migrated.Version);
            // "eightmb" becomes "8" with a String value type, and "disable_color" becomes
            // "disable".
            Assert.Equal("8", Policies.Value(migrated, new ItemId("PLSmtpMaxAttach")));
            Assert.Equal(ValueTypeType.String, migrated.GetPolicyLabelInstance(new ItemId("PLSmtpMaxAttach")).LabelValueType);
            Assert.Equal("disable", Policies.Value(migrated, new ItemId("PLRestrictColorAccess")));
            Assert.Equal(ValueTypeType.SignedList, migrated.GetPolicyLabelInstance(new ItemId("PLDeviceAnnouncementConfigServer")).LabelValueType);
            Assert.Equal(ValueContentsType.List, migrated.GetPolicyLabelInstance(new ItemId("PLJobStorageSignin")).LabelContentType);
            Assert.Equal(ValueContentsType.Value, migrated.GetPolicyLabelInstance(new ItemId("PLSmtpMaxAttach")).LabelContentType);
            // Reopening the migrated XML as 2.1.0 still gives 8, so a second migration pass leaves
            // migrated values alone.
            Policy reopened = Policies.Open(migrated.PolicyXml, version: "2.1.0");
            Assert.Equal("8", Policies.Value(reopened, new ItemId("PLSmtpMaxAttach")));
        }

        [Fact]
        public void ApplyElementValueRewritesTheStoredValue()
        {
            Policy policy = Policies.New();

            // ApplyElementValue writes straight into PolicyDoc through paths built for the default
            // prefix, with no SetPolicyValue or finalize step, and PolicyXml shows the new value.
            new PolicyMigrator().ApplyElementValue(policy.PolicyDoc, new XPathBuilder(Policy.DefaultPolicyPrefix), "PLCertificateCreator", "symantec");

            Assert.Equal("symantec", Policies.Value(Policies.Open(policy.PolicyXml), new ItemId("PLCertificateCreator")));
        }

        [Fact]
        public void SymantecUpgradeIsRequiredOnlyForAnOlderPolicyWithAnActiveSymantecCreator()
        {
            Policy policy = Policies.New();
            ItemId creator = new ItemId("PLCertificateCreator");
            Policies.SetAndFinalize(policy, creator, PolicyControlValueType.Value, "symantec");
            // A symantec value alone is not enough; the creator label must also be included.
            Assert.False(PolicyMigrator.IsSymantecUpgradeRequired(Policies.Open(policy.PolicyXml, version: "2.1.0")));

            Policies.SetAndFinalize(policy, creator, PolicyControlValueType.Include, true);

            Assert.True(PolicyMigrator.IsSymantecUpgradeRequired(Policies.Open(policy.PolicyXml, version: "2.1.0")));
            // Versions "2.1.0" and "1" both count as older, while opening at the latest version
            // needs no upgrade.
            Assert.True(PolicyMigrator.IsSymantecUpgradeRequired(Policies.Open(policy.PolicyXml, version: "1")));
            Assert.False(PolicyMigrator.IsSymantecUpgradeRequired(Policies.Open(policy.PolicyXml)));
            Policies.SetAndFinalize(policy, creator, PolicyControlValueType.Value, "internal");
            Assert.False(PolicyMigrator.IsSymantecUpgradeRequired(Policies.Open(policy.PolicyXml, version: "2.1.0")));
        }

        [Fact]
        public void MigrationLists()
        {
            // Version "0" brings two more control value migrations than 2.1.0, and a null version
            // brings none.
            Assert.Equal(2, PolicyMigrator.GetPcvMigrations("0").Count - PolicyMigrator.GetPcvMigrations("2.1.0").Count);
            Assert.Empty(PolicyMigrator.GetPcvMigrations(null));
            ItemId storage = PolicyMigrator.GetPcvMigrations("2.1.0").First();
            // The first 2.1.0 migration targets the ILJobRetrievalStorage enum reached through
            // PLJobStorageSignin.
            Assert.Equal(("ILJobRetrievalStorage", "PLJobStorageSignin", ResourceType.PolicyEnum), (storage.Name, storage.Usage, storage.Resource));
            Assert.Equal("PLEws", PolicyMigrator.GetContainerIncludes("3.0").Single().Value.Name);
            Assert.Contains(PolicyMigrator.GetUnincludes("3.0"), i => i.Resource == ResourceType.PolicyItemContainerEntry);
            Assert.All(PolicyMigrator.GetValidToValidMigrations("3.0"), pair => Assert.Equal(ResourceType.PolicyLabel, pair.Value.Resource));
            Assert.Contains(PolicyMigrator.GetContainerMigrations("3.0"), pair => pair.Value.Name == "PLKerberosDomain");
        }
    }
}
