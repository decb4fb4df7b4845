/*
 * Checks the XML document behind a Policy. A policy from Policies.New carries version 3.1, eight
 * labels, one label group with two members, and one feature group usage that points at that group
 * by id. The document is then fed back through Policies.Open. Open must round-trip the labels and
 * ids, refuse a document that fails the schema or uses another namespace, and give a stored usage
 * a missing id. Each test builds its own policy, so no state carries between tests.
 */
using System;
using System.Linq;
using System.Xml.Linq;

using BusinessObjects;
using Common;
using PolicyFramework;
using Xunit;

namespace PolicyFramework.Tests
{
    public class DocumentTests
    {
        /// <summary>
        /// Namespace of every policy element and attribute; a lookup without this prefix finds
        /// nothing, so every query below builds its names from P.
        /// </summary>
        private static readonly XNamespace P = "urn:locksmith:policy";

        /// <summary>
        /// Expected label names in ordinal order, to match the ordinal sort applied to the policy's
        /// labels before comparing.
        /// </summary>
        private static readonly string[] LabelNames =
        {
            "PLCertificateCreator", "PLCopySignin", "PLDeviceAnnouncementConfigServer", "PLEmailAlert",
            "PLJobStorageSignin", "PLKerberosDomain", "PLRestrictColorAccess", "PLSmtpMaxAttach",
        };

        [Fact]
        public void NewPolicyHoldsTheTypesLabelsGroupAndUsage()
        {
            Policy policy = Policies.New();

            Assert.Equal("3.1", policy.Version);
            Assert.Equal(LabelNames, policy.PolicyLabels.Select(l => l.Name).OrderBy(n => n, StringComparer.Ordinal));

            XElement root = XElement.Parse(policy.PolicyXml);
            Assert.Equal("3.1", (string)root.Attribute(P + "PolicyVersion"));
            XElement group = root.Element(P + "PolicyLabelGroup");
            Assert.Equal("ILJobRetrieval", (string)group.Element(P + "Name"));
            Assert.Equal("New", (string)group.Element(P + "DisplayName"));
            // Members come back in document order: the storage label is first, and it is the one
            // flagged as the controlling label.
            Assert.Equal(new[] { "PLJobStorageSignin", "PLCopySignin" }, group.Elements(P + "PolicyLabelId").Select(e => (string)e.Attribute(P + "PolicyLabelName")));
            Assert.Equal("true", (string)group.Elements(P + "PolicyLabelId").First().Attribute(P + "ControllingLabel"));
            XElement usage = root.Element(P + "FeatureGroupUsage");
            Assert.Equal("FGUJobStorage", (string)usage.Element(P + "Name"));
            // The usage refers to its group by the group's Id text, so the two strings must be
            // equal.
            Assert.Equal((string)group.Element(P + "Id"), (string)usage.Element(P + "PolicyLabelGroupId"));
        }

        [Fact]
        public void SavedPolicyOpensWithTheSameLabelsAndIds()
        {
            Policy created = Policies.New();

            Policy opened = Policies.Open(created.PolicyXml);

            // Name and Id are joined and sorted so the two label sets compare without depending on
            // load order.
            Assert.Equal(created.PolicyLabels.Select(l => l.Name + l.Id).OrderBy(s => s), opened.PolicyLabels.Select(l => l.Name + l.Id).OrderBy(s => s));
            Assert.Equal("8", Policies.Value(opened, new ItemId("PLSmtpMaxAttach")));
            // Opening a document does not count as an edit.
            Assert.False(opened.IsDirty);
        }

        [Fact]
        public void DocumentThatBreaksTheSchemaIsRefused()
        {
            XElement root = XElement.Parse(Policies.New().PolicyXml);
            // A non-boolean Include text makes the document fail the schema check that Open
            // applies.
            root.Element(P + "PolicyLabel").Element(P + "Include").Value = "maybe";

            Assert.ThrowsAny<Exception>(() => Policies.Open(root.ToString()));
        }

        [Fact]
        public void DocumentInAnotherNamespaceIsRefused()
        {
            string xml = Policies.New().PolicyXml.Replace("urn:locksmith:policy", "urn:other:policy");

            Assert.ThrowsAny<Exception>(() => Policies.Open(xml));
        }

        [Fact]
        public void StoredUsageWithoutIdGetsOneOnOpen()
        {
            XElement root = XElement.Parse(Policies.New().PolicyXml);
            // With the usage Id removed, Open must assign a new id and write it back into the
            // document; the test expects IsIncludedInstance to set UniqueId on the ItemId it is
            // given, and compares that id with the stored one.
            root.Element(P + "FeatureGroupUsage").Element(P + "Id").Remove();

            Policy opened = Policies.Open(root.ToString());

            ItemId usage = new ItemId("FGUJobStorage");
            Assert.True(opened.IsIncludedInstance(usage));
            Assert.NotEqual(Guid.Empty, usage.UniqueId);
            string storedId = (string)XElement.Parse(opened.PolicyXml).Element(P + "FeatureGroupUsage").Element(P + "Id");
            Assert.Equal(usage.UniqueId.ToString(), storedId);
        }
    }
}
