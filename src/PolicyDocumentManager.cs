using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;

using Common;

using BusinessObjects;

using EapXmlRepository;

using PolicyManager;

namespace PolicyFramework
{
    /// <summary>
    /// Manages the policy document provides all logic for reading and writing to the policy.
    /// </summary>
    public class PolicyDocumentManager
    {

        #region Constants for Xml

        /// <summary>The policy node.</summary>
        public const string PolicyElement = "Policy";

        /// <summary> The name for a default policy instance.</summary>
        internal const string DefaultSharedInstanceName = "New";

        /// <summary>The name for a policy label node.</summary>
        public const string PolicyLabelElement = "PolicyLabel";

        /// <summary> The include node. </summary>
        public const string IncludeElement = "Include";

        /// <summary> The valid node. </summary>
        public const string ValidElement = "Valid";

        /// <summary> The unsupported behavior node. </summary>
        public const string UnsupportedBehaviorElement = "UnsupportedBehavior";

        /// <summary> The remediation node.</summary>
        public const string RemediationElement = "Remediation";

        /// <summary> The severity node.</summary>
        public const string SeverityElement = "Severity";

        /// <summary> The policy label group node.</summary>
        public const string PolicyLabelGroupElement = "PolicyLabelGroup";

        /// <summary> The display name node.</summary>
        public const string DisplayNameElement = "DisplayName";

        /// <summary> The name of the group node.</summary>
        private const string GroupNameElement = "GroupName";

        /// <summary> The controlling label name node.</summary>
        public const string ControllingLabelNameElement = "ControllingLabelName";

        /// <summary> The controlling label node.</summary>
        private const string ControllingLabelAttribute = "ControllingLabel";

        /// <summary> The feature group usage node.</summary>
        public const string FeatureGroupUsageElement = "FeatureGroupUsage";

        /// <summary> The policy type for the policy, NIST for example</summary>
        public const string PolicyTypeAttribute = "PolicyType";

        /// <summary> The policy version. </summary>
        public const string PolicyVersionAttribute = "PolicyVersion";

        /// <summary> The max occurrences attribute. </summary>
        public const string MaxOccurrencesAttribute = "MaxOccurrences";

        /// <summary> The min occurrences attribute. </summary>
        public const string MinOccurrencesAttribute = "MinOccurrences";

        /// <summary> The policy defaults node</summary>
        public const string PolicyTypeDefaultElement = "PolicyTypeDefault";

        /// <summary> The policy label types.</summary>
        public const string PolicyLabelTypesElement = "PolicyLabelTypes";

        /// <summary> The policy label type.</summary>
        public const string PolicyLabelTypeElement = "PolicyLabelType";

        /// <summary> The value choices reference.</summary>
        public const string ValueChoicesRefElement = "ValueChoicesRef";

        /// <summary> The severity choices reference.</summary>
        public const string SeverityChoicesRefElement = "SeverityChoicesRef";

        /// <summary> The remediation choices reference.</summary>
        public const string RemediationChoicesRefElement = "RemediationChoicesRef";

        /// <summary> The unsupported behavior choices reference.</summary>
        public const string UnsupportedBehaviorChoicesRefElement = "UnsupportedBehaviorChoicesRef";

        /// <summary> The feature group usage type.</summary>
        public const string FeatureGroupUsageTypeElement = "FeatureGroupUsageType";

        /// <summary> The feature group usage types.</summary>
        public const string FeatureGroupUsageTypesElement = "FeatureGroupUsageTypes";

        /// <summary> The policy label group type.</summary>
        public const string PolicyLabelGroupTypeElement = "PolicyLabelGroupType";

        /// <summary> The policy label group name element.</summary>
        public const string PolicyLabelGroupNameElement = "PolicyLabelGroupName";

        /// <summary>The policy label group name attribute.</summary>
        public const string PolicyLabelGroupNameAttribute = "PolicyLabelGroupName";

        /// <summary>The policy label group id element.</summary>
        public const string PolicyLabelGroupIdElement = "PolicyLabelGroupId";

        /// <summary> The policy label name element.</summary>
        public const string PolicyLabelNameElement = "PolicyLabelName";

        /// <summary>The policy label name attribute.</summary>
        public const string PolicyLabelNameAttribute = "PolicyLabelName";

        /// <summary> The policy label id element.</summary>
        public const string PolicyLabelIdElement = "PolicyLabelId";

        /// <summary> The feature group usage name element.</summary>
        public const string FeatureGroupUsageNameElement = "FeatureGroupUsageName";

        /// <summary> The unknown group element error.</summary>
        private const string UnknownGroupElementError = "Unknown element in group.  policy is corrupt.";

        #endregion

        #region Variables

        /// <summary> The policy doc.</summary>
        private EapXmlDocument policyDoc;

        /// <summary> The policy types doc.</summary>
        private EapXDocument policyTypesDoc;

        /// <summary> The policy path builder.</summary>
        private XPathBuilder policyPathBuilder;

        /// <summary> The policy defaults.</summary>
        private PolicyDefaults policyDefaults;

        /// <summary> The policy uri.</summary>
        private string policyUri;

        /// <summary> The common uri.</summary>
        private string commonUri;

        #endregion

        internal PolicyDocumentManager(PolicyVO polVo)
        {
            this.policyDoc = new EapXmlDocument();
            // The types document is loaded against both the policy schema for this policy set and
            // the common schema, so every later XPath over it relies on that document having
            // passed the same schemas.
            string policyTypesData = PolicyMgr.GetPolicyTypesData(polVo.PolicyMetaDataVO.PolicySetId);
            string[] imports = {PolicyMgr.GetPolicySchema(polVo.PolicyMetaDataVO.PolicySetId), PolicyMgr.GetCommonSchema()};
            this.policyTypesDoc = EapXml.LoadEapXDocument(policyTypesData, imports);
            // Queries over the types document are built with the types document's own default
            // prefix, which is then resolved through its NsMgr.
            this.policyPathBuilder = new XPathBuilder(policyTypesDoc.DefaultNsPrefix);
            this.policyUri = policyTypesDoc.NsMgr.LookupNamespace(policyTypesDoc.DefaultNsPrefix);
            this.commonUri = LocksmithXml.CommonUri;
            // This runs last because it reads policyTypesDoc, policyPathBuilder and commonUri, so
            // all three must already be assigned.
            this.CreatePolicyDefaults();
        }

        /// <summary>
        /// Creates the policy defaults.
        /// </summary>
        private void CreatePolicyDefaults()
        {
            this.policyDefaults = new PolicyDefaults();

            // Reads the single PolicyTypeDefault element anywhere in the types document, and every
            // default below comes from it. If the element is absent, the navigator call on the
            // next line throws.
            XElement policyDefaultsEl = policyTypesDoc.XPathSelectElement(policyPathBuilder.QualifiedXPathRecursiveDescendant(false, PolicyTypeDefaultElement), policyTypesDoc.NsMgr);

            XPathNavigator existingNav = policyDefaultsEl.CreateNavigator();

            // The root of the types document must carry a PolicyVersion attribute in the default
            // namespace, because Value is read with no null check.
            this.policyDefaults.CurrentPolicyVersion = policyTypesDoc.Root.Attribute("{" + policyTypesDoc.NsMgr.LookupNamespace(policyPathBuilder.DefaultNsPrefix) + "}" + PolicyVersionAttribute).Value;
            // Min and max occurrences are attributes in the policy namespace, and they fall back
            // to 0 when absent.
            this.policyDefaults.MinInstances = this.ParseIntAttribute(existingNav, MinOccurrencesAttribute, 0);
            this.policyDefaults.MaxInstances = this.ParseIntAttribute(existingNav, MaxOccurrencesAttribute, 0);
            this.policyDefaults.PolicyDefaultInclude = this.ParseBoolVal(existingNav, IncludeElement, false);
            // Labels default to valid but not included when the types document gives no value.
            this.policyDefaults.PolicyDefaultValid = this.ParseBoolVal(existingNav, ValidElement, true);
            this.policyDefaults.PolicyDefaultSeverity = this.ParseSeverity(existingNav, SeverityType.Low);
            this.policyDefaults.PolicyDefaultRemediation = this.ParseRemediation(existingNav, RemediationType.Warn);
            this.policyDefaults.PolicyDefaultUnsupportedBehavior = this.ParseUnsupportedBehavior(existingNav, UnsupportedBehaviorType.Ignore);
            // The choices references are looked up in the common namespace, not the policy
            // namespace. A missing one becomes an empty string and a logged warning.
            this.policyDefaults.ValueChoicesRef = this.ParseStringVal(existingNav, ValueChoicesRefElement, this.commonUri);
            this.policyDefaults.SeverityChoicesRef = this.ParseStringVal(existingNav, SeverityChoicesRefElement, this.commonUri);
            this.policyDefaults.RemediationChoicesRef = this.ParseStringVal(existingNav, RemediationChoicesRefElement, this.commonUri);
            this.policyDefaults.UnsupportedBehaviorChoicesRef = this.ParseStringVal(existingNav, UnsupportedBehaviorChoicesRefElement, this.commonUri);
        }

        /// <summary>
        /// Clears the current document and adds a new document to the view.
        /// </summary>
        /// <param name="policyVO">
        /// The policy VO.
        /// </param>
        /// <returns>The current policy version.</returns>
        internal string CreateNewPolicyDocument(PolicyVO policyVO)
        {
            // This replaces whatever the current document held, so navigators handed out earlier
            // no longer point into the live policy.
            this.policyDoc.LoadEmptyDocument(
                PolicyElement,
                PolicyMgr.GetPolicySchema(policyVO.PolicyMetaDataVO.PolicySetId), 
                PolicyMgr.GetCommonSchema());

            //// Add the xsi:schemaLocation
            this.AddSchemaLocation();

            string pathToAttribute = policyPathBuilder.QualifiedXPathRecursiveDescendant(true, PolicyElement);

            XElement policyNode = policyTypesDoc.XPathSelectElement(pathToAttribute, policyTypesDoc.NsMgr);
            // The PolicyType value comes from the namespaced attribute on the types document's
            // Policy element, and it must be present.
            this.policyDoc.AddNodeValueToDoc(PolicyTypeAttribute, policyNode.Attribute("{" + policyTypesDoc.NsMgr.LookupNamespace(policyPathBuilder.DefaultNsPrefix) + "}" + PolicyTypeAttribute).Value);

            // The policy version from the types document is the value written here and returned to
            // the caller.
            string policyVersion = this.policyDefaults.CurrentPolicyVersion;
            this.policyDoc.AddNodeValueToDoc(PolicyVersionAttribute, policyVersion);

            return policyVersion;
        }

        /// <summary> Opens an existing policy document. </summary>
        /// <param name="policyVO"> The policy VO. </param> 
        internal void OpenExistingPolicyDocument(PolicyVO policyVO)
        {
            // A fresh document object is created, so resources built over an earlier document keep
            // navigators into the old one.
            this.policyDoc = new EapXmlDocument();
            // Loading validates the stored XML against both schemas, so a policy that fails
            // validation is rejected here and not later during parsing.
            this.policyDoc.LoadAndValidateStrings(
                policyVO.PolicyXML, PolicyMgr.GetPolicySchema(policyVO.PolicyMetaDataVO.PolicySetId), PolicyMgr.GetCommonSchema());
        }

        /// <summary>
        /// Adds a schema location attribute to the root element.
        /// </summary>
        private void AddSchemaLocation()
        {
            XmlAttribute attr;
            string schemaLocationVal = null;
            // The match is on local name only, so any prefix bound to the schema-instance
            // namespace is accepted, and only the first match is used.
            foreach (XAttribute xmlAttribute in policyTypesDoc.Root.Attributes())
            {
                if (xmlAttribute.Name.LocalName.Equals("schemaLocation"))
                {
                    schemaLocationVal = xmlAttribute.Value;
                    break;
                }
            }

            if (schemaLocationVal != null)
            {
                // The attribute is created in the XML Schema instance namespace with the
                // conventional xsi prefix, which is what makes it a schemaLocation hint and not an
                // ordinary attribute.
                attr = policyDoc.CreateAttribute("xsi:schemaLocation", XmlSchema.InstanceNamespace);
                attr.InnerText = schemaLocationVal;
                policyDoc.DocumentElement.SetAttributeNode(attr);
            }
        }

        /// <summary>
        /// Determines whether [has choices reference] [the specified name].
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="refElement">The reference element name</param>
        /// <param name="referenceValue">The reference value for the element.</param>
        /// <returns>A bool value indicating whether or not a choices reference was found.</returns>
        /// <exception cref="LocksmithPolicyException">Thrown if the named element does not exist.</exception>
        public bool HasChoicesReference(string name, string refElement, out string referenceValue)
        {
            bool refFound;
            // The navigator comes straight from GetTypeElement, so moving it to the child below
            // does not disturb any shared state.
            XPathNavigator typeElement = this.GetTypeElement(name);

            if (typeElement == null)
            {
                string error = string.Format("{0}: {1}", PolicyResourceManager.InvalidPolicyResourceId, name);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(error);
            }

            // The reference elements live in the common namespace, unlike the other type children,
            // which are in the policy namespace.
            if (typeElement.MoveToChild(refElement, LocksmithXml.CommonUri))
            {   // Node is present, so use it.
                referenceValue = typeElement.Value;
                refFound = true;
            }
            else
            {
                referenceValue = null;
                refFound = false;
            }

            return refFound;
        }

        #region Create Policy Resources

        /// <summary>
        /// Creates an index for resource checking, called on creation.
        /// </summary>
        /// <returns>An index of policy types loaded from the policy types data.  Call after policy defaults have been aquired.</returns>
        internal Dictionary<string, PolicyResourceType> CreatePolicyTypeIndex()
        {
        //// Index structure: key = resource type name;  value = PolicyResourceType

            var index = new Dictionary<string, PolicyResourceType>();

            //// Index policy labels.
            var xpath = this.policyPathBuilder.QualifiedXPath(true, PolicyElement, PolicyLabelTypesElement, PolicyLabelTypeElement, "Name");
            // Labels are indexed first. Because an existing key is never overwritten, a label name
            // wins over a group or usage type with the same name.
            this.AddReferencesForPolicy(xpath, PolicyResourceType.PolicyLabel, index);

            //// Index label groups.
            xpath = this.policyPathBuilder.QualifiedXPathRecursiveDescendant(false, PolicyLabelGroupTypeElement, "Name");
            this.AddReferencesForPolicy(xpath, PolicyResourceType.PolicyLabelGroup, index);

            //// Index group usages.
            xpath = this.policyPathBuilder.QualifiedXPathRecursiveDescendant(false, FeatureGroupUsageTypeElement, "Name");
            this.AddReferencesForPolicy(xpath, PolicyResourceType.FeatureGroupUsage, index);

            return index;
        }

        /// <summary> Adds the references for policy labels to an index.</summary>
        /// <param name="xpath"> The xpath.</param>
        /// <param name="refType"> The ref type.</param>
        /// <param name="toAddTo"> To add to.</param>
        private void AddReferencesForPolicy(string xpath, PolicyResourceType refType, Dictionary<string, PolicyResourceType> toAddTo)
        {
            IEnumerable<XElement> indexReferences = this.policyTypesDoc.XPathSelectElements(xpath, this.policyTypesDoc.NsMgr);
            foreach (XElement el in indexReferences)
            {
                string name = el.Value;
                // The first type seen for a name is kept, and duplicates are skipped silently
                // instead of throwing from Add.
                if (!toAddTo.ContainsKey(name))
                {
                    toAddTo.Add(name, refType);
                }
            }
        }

        /// <summary>
        /// Creates all of the policy labels found in policy types data.
        /// </summary>
        /// <param name="resMan">The resource manager for addition to the policy.</param>
        /// <returns>All of the PolicyLabel objects found in the types document.</returns>
        public List<PolicyLabel> CreateFromTypePolicyLabels(PolicyResourceManager resMan)
        {
            var toReturn = new List<PolicyLabel>();

            // Only the direct PolicyLabelTypes/PolicyLabelType children of Policy are used here,
            // while groups and usages are found at any depth.
            string xpath = this.policyPathBuilder.QualifiedXPath(true, PolicyElement, PolicyLabelTypesElement, PolicyLabelTypeElement);
            IEnumerable<XElement> labelTypes = this.policyTypesDoc.XPathSelectElements(xpath, this.policyTypesDoc.NsMgr);

            foreach (XElement typeEl in labelTypes)
            {
                // Each type element yields exactly one new label, and each new label is also
                // written into the policy document.
                toReturn.Add(this.CreateFromTypePolicyLabel(typeEl.CreateNavigator(), resMan));
            }

            return toReturn;
        }

        /// <summary>
        /// Creates a PolicyLabel from the type information in the policy resources data.
        /// </summary>
        /// <param name="resourceNav">The resource nav.</param>
        /// <param name="resMan">The resource manager for the policy.</param>
        /// <returns>The PolicyLabel that was matched to the passed in type name.</returns>
        internal PolicyLabel CreateFromTypePolicyLabel(XPathNavigator resourceNav, PolicyResourceManager resMan)
        {
            // Every call mints a new Guid, so calling twice for the same type gives two distinct
            // labels with two document elements.
            var label = new PolicyLabel(resMan, this)
                {
                    Name = this.ParseStringVal(resourceNav, "Name", this.policyUri), 
                    Id = Guid.NewGuid()
                };

            // Each setting falls back to the policy-wide default when the type element leaves it
            // out. Severity, remediation and unsupported behavior are parsed case-insensitively.
            label.Include = this.ParseBoolVal(resourceNav, IncludeElement, this.policyDefaults.PolicyDefaultInclude);
            label.Valid = this.ParseBoolVal(resourceNav, ValidElement, this.policyDefaults.PolicyDefaultValid);
            label.Severity = this.ParseSeverity(resourceNav, this.policyDefaults.PolicyDefaultSeverity);
            label.Remediation = this.ParseRemediation(resourceNav, this.policyDefaults.PolicyDefaultRemediation);
            label.UnsupportedBehavior = this.ParseUnsupportedBehavior(resourceNav, this.policyDefaults.PolicyDefaultUnsupportedBehavior);
            // LabelValue is mandatory in the type. Its absence throws before anything is written
            // to the document.
            label.Value = this.ParseLabelValue(resourceNav);
            // The XML is added only after every field is parsed, so a parse failure leaves the
            // document unchanged for this label.
            this.AddXmlToPolicyDocumentPolicyLabel(label);

            return label;
        }

        /// <summary> Creates the specified member as part of the appropriate group.</summary>
        /// <param name="resourceNav"> The resource nav.</param>
        /// <param name="resMan"> The resource manager.</param>
        /// <param name="memberName"> The group member name.</param>
        /// <param name="groupName"> The group name.</param>
        /// <returns> A list of the created items.</returns>
        internal List<PolicyResource> CreateFromTypeGroupMembers(XPathNavigator resourceNav, PolicyResourceManager resMan, string memberName, string groupName)
        {
            PolicyLabel toCreate;
            PolicyLabelGroup possGroup;
            XPathNavigator createdMemberNav;
            XmlElement createdMemberNode;

            // One label is created for every existing instance of the named group. For example,
            // three group instances produce three labels and three PolicyLabelId entries.
            var membersOf = resMan.GetResources(groupName);
            var createdMembers = new List<PolicyResource>();
            foreach (PolicyResource membersOfRes in membersOf)
            {
                possGroup = membersOfRes as PolicyLabelGroup;
                // The same resourceNav is reused on every pass. This only works because each Parse
                // helper moves back to the parent after reading a child.
                toCreate = this.CreateFromTypePolicyLabel(resourceNav, resMan);

                // The group link is set only when the resource really is a PolicyLabelGroup, but
                // the PolicyLabelId element below is appended either way.
                if (possGroup != null)
                {
                    possGroup.AddGroupMemberReference(toCreate);
                    toCreate.GroupReference = possGroup.Id;
                }

                // The member reference stores the label Id as text and the member name as a
                // namespaced attribute. This is the shape that CreateFromDocumentPolicyLabelGroup
                // reads back.
                createdMemberNode = policyDoc.CreateElement(policyDoc.DefaultPrefix, PolicyLabelIdElement, this.policyUri);
                createdMemberNode.InnerText = toCreate.Id.ToString();
                createdMemberNode.SetAttribute(PolicyLabelNameAttribute, this.policyUri, memberName);
                createdMemberNav = createdMemberNode.CreateNavigator();
                membersOfRes.ResourceNavigator.AppendChild(createdMemberNav);
                createdMembers.Add(toCreate);
            }

            return createdMembers;
        }

        /// <summary>
        /// Adds Xml to the policy document for the passed in label.
        /// </summary>
        /// <param name="newLabel">The label to be added.</param>
        internal void AddXmlToPolicyDocumentPolicyLabel(PolicyLabel newLabel)
        {
            ParticleTreeNode addedLabel;
            this.policyDoc.AddNodeToDoc(PolicyLabelElement, out addedLabel);
            this.policyDoc.InsertNodeValue("Name", addedLabel, newLabel.Name);
            this.policyDoc.InsertNodeValue("Id", addedLabel, newLabel.Id.ToString());
            // Booleans are lowercased because bool.ToString gives "True"/"False", while xs:boolean
            // lexical forms are lowercase.
            this.policyDoc.InsertNodeValue(IncludeElement, addedLabel, newLabel.Include.ToString().ToLower());
            this.policyDoc.InsertNodeValue(ValidElement, addedLabel, newLabel.Valid.ToString().ToLower());
            // Enum names are written lowercase. The matching Parse methods ignore case, so the
            // value round-trips.
            this.policyDoc.InsertNodeValue(SeverityElement, addedLabel, newLabel.Severity.ToString().ToLower());
            this.policyDoc.InsertNodeValue(RemediationElement, addedLabel, newLabel.Remediation.ToString().ToLower());
            this.policyDoc.InsertNodeValue(UnsupportedBehaviorElement, addedLabel, newLabel.UnsupportedBehavior.ToString().ToLowerInvariant());

            // The label value is written last, after the scalar settings.
            CommonObjectParser.WriteLabelValueToDoc(newLabel.Value, this.policyDoc, addedLabel);

            //// This will be the labels reference to the textual representation on the doc.  Navigation up and down will take care of syncing.
            newLabel.ResourceNavigator = addedLabel.DocumentNode.CreateNavigator();
        }

        /// <summary>
        /// Creates all of the FeatureGroupUsages found in the policy types document.
        /// </summary>
        /// <param name="resMan">The resource manager for the policy.</param>
        /// <returns>All of the policyFeatureGroupUsages in the policy types document.</returns>
        public List<FeatureGroupUsage> CreateFromTypeFeatureGroupUsages(PolicyResourceManager resMan)
        {
            var toReturn = new List<FeatureGroupUsage>();

            // Usage types are collected from any depth of the types document.
            IEnumerable<XElement> featureGroupUsageEls =
                this.policyTypesDoc.XPathSelectElements(
                    this.policyPathBuilder.QualifiedXPathRecursiveDescendant(false, FeatureGroupUsageTypeElement), this.policyTypesDoc.NsMgr);

            foreach (XElement typeEl in featureGroupUsageEls)
            {
                toReturn.Add(this.CreateFromTypeFeatureGroupUsage(typeEl.CreateNavigator(), resMan));
            }

            return toReturn;
        }

        /// <summary>
        /// Creates a FeatureGroupUsage from the type information in the policy resources data.
        /// </summary>
        /// <param name="resourceNav">The resource nav.</param>
        /// <param name="resMan">The resource manager for the policy.</param>
        /// <returns>
        /// A FeatureGroupUsage that is appropriately initialized to be used from the policy.
        /// </returns>
        internal FeatureGroupUsage CreateFromTypeFeatureGroupUsage(XPathNavigator resourceNav, PolicyResourceManager resMan)
        {
            var usage = new FeatureGroupUsage(resMan, this) { Name = this.ParseStringVal(resourceNav, "Name", this.policyUri), Id = Guid.NewGuid() };
            // The usage type must name its group in PolicyLabelGroupName. A missing element throws
            // on Value.
            string groupName = resourceNav.SelectSingleNode(this.policyPathBuilder.QualifiedXPath(PolicyLabelGroupNameElement), this.policyTypesDoc.NsMgr).Value;
            // The usage binds to the first instance of that group, so at least one group instance
            // must already exist or indexing throws.
            usage.GroupForUsage = (PolicyLabelGroup)resMan.GetResources(groupName)[0];
            // The group records the usage Id so that the two stay linked in both directions.
            usage.GroupForUsage.AddUsageRef(usage.Id);

            usage.Include = this.ParseBoolVal(resourceNav, IncludeElement, this.policyDefaults.PolicyDefaultInclude);
            usage.Valid = this.ParseBoolVal(resourceNav, ValidElement, this.policyDefaults.PolicyDefaultValid);
            this.AddXmlToPolicyDocumentFeatureGroupUsage(usage);
            
            return usage;
        }

        /// <summary>
        /// Adds the Xml to the Policy for the passed in FeatureGroupUsage from the types document.
        /// </summary>
        /// <param name="newUsage">The FeatureGroupUsage to add to the policy.</param>
        internal void AddXmlToPolicyDocumentFeatureGroupUsage(FeatureGroupUsage newUsage)
        {
            ParticleTreeNode addedUsage;
            // The group Id element name is qualified with the policy document's own default
            // prefix.
            var polLabelGrpId = new XmlQualifiedName(PolicyLabelGroupIdElement, this.policyDoc.DefaultPrefix);
            this.policyDoc.AddNodeToDoc(FeatureGroupUsageElement, out addedUsage);
            this.policyDoc.InsertNodeValue("Name", addedUsage, newUsage.Name);
            this.policyDoc.InsertNodeValue("Id", addedUsage, newUsage.Id.ToString());

            ParticleTreeNode groupIdElement;
            // The group reference is a PolicyLabelGroupId element whose text is the group Id and
            // whose PolicyLabelGroupName child holds the group name.
            this.policyDoc.InsertNode(polLabelGrpId, addedUsage, out groupIdElement);
            groupIdElement.DocumentNode.InnerText = newUsage.GroupForUsage.Id.ToString();
            this.policyDoc.InsertNodeValue(PolicyLabelGroupNameElement, groupIdElement, newUsage.GroupForUsage.Name);

            // Include and Valid are written after the group reference.
            this.policyDoc.InsertNodeValue(IncludeElement, addedUsage, newUsage.Include.ToString().ToLower());
            this.policyDoc.InsertNodeValue(ValidElement, addedUsage, newUsage.Valid.ToString().ToLower());

            //// This will be the usages reference to the textual representation on the doc.  Navigation up and down will take care of syncing.
            newUsage.ResourceNavigator = addedUsage.DocumentNode.CreateNavigator();
        }

        /// <summary>
        /// Creates a PolicyLabelGroup from the type information in the policy resources data.
        /// </summary>
        /// <param name="groupTypeNav">The nav pointing to the group type.</param>
        /// <param name="resMan">The resource manager for the policy.</param>
        /// <returns>
        /// A PolicyLabelGroup that is appropriately initialized to be used from the policy.
        /// </returns>
        internal PolicyLabelGroup CreateFromTypePolicyLabelGroup(XPathNavigator groupTypeNav, PolicyResourceManager resMan)
        {
            PolicyLabel labelCheck;
            XPathNavigator grpElArchetype;
            XPathNodeIterator grpNodeNavs;
            // Each call mints a new group Id, so this creates a further instance of the group and
            // not the shared default.
            var group = new PolicyLabelGroup(resMan, this) { Name = this.ParseStringVal(groupTypeNav, "Name", this.policyUri), Id = Guid.NewGuid() };

            //// When the group is instantiated there should be a mandatory element.
            grpElArchetype = groupTypeNav.SelectSingleNode(this.policyPathBuilder.QualifiedXPath(ControllingLabelNameElement), this.policyDoc.NsMgr);
            // The controlling label gets a brand-new label instance and is added first, so it is
            // always the first member written.
            labelCheck = (PolicyLabel)resMan.InitializeNewInstance(grpElArchetype.Value);
            // The controlling label name is kept by name, and IsControllingLabel later uses it
            // when the group XML is written.
            group.ControllingLabelName = grpElArchetype.Value;
            group.AddGroupMemberReference(labelCheck);
            labelCheck.GroupReference = group.Id;

            //// Gets the master element of the mulibele type definition.
            grpNodeNavs = groupTypeNav.Select(this.policyPathBuilder.QualifiedXPath(PolicyLabelNameElement), this.policyDoc.NsMgr);

            foreach (XPathNavigator nav in grpNodeNavs)
            {
                // Every listed member type also gets a new label instance tied to this group's Id.
                labelCheck = (PolicyLabel)resMan.InitializeNewInstance(nav.Value);
                group.AddGroupMemberReference(labelCheck);
                labelCheck.GroupReference = group.Id;
            }

            this.AddXmlToPolicyDocumentPolicyLabelGroup(group);

            return group;
        }

        /// <summary> Creates all of the PolicyLabelGroups found in the policy types document.</summary>
        /// <param name="resMan"> The resource manager for the policy.</param>
        /// <returns> All of the policyLabelGroups in the policy types document.</returns>
        public List<PolicyLabelGroup> CreateFromTypePolicyLabelGroups(PolicyResourceManager resMan)
        {
            var toReturn = new List<PolicyLabelGroup>();
            IEnumerable<XElement> labelGroups =
                this.policyTypesDoc.XPathSelectElements(
                    this.policyPathBuilder.QualifiedXPathRecursiveDescendant(false, PolicyLabelGroupTypeElement), this.policyTypesDoc.NsMgr);

            foreach (XElement typeEl in labelGroups)
            {
                // The types yield the default shared group instances, which link to already
                // existing labels and do not create new ones.
                toReturn.Add(this.CreateDefaultGroupInstance(typeEl.CreateNavigator(), resMan));
            }

            return toReturn;
        }

        /// <summary>
        /// Makes a group from the default type.
        /// </summary>
        /// <param name="groupTypeNav">The group type nav.</param>
        /// <param name="resMan">The resource manager for the policy.</param>
        /// <returns>A default group instance (in essence the archetype for cloning).</returns>
        internal PolicyLabelGroup CreateDefaultGroupInstance(XPathNavigator groupTypeNav, PolicyResourceManager resMan)
        {
            PolicyLabel labelCheck;
            XPathNavigator grpElArchetype;
            XPathNodeIterator grpNodeNavs;
            // The queries below use the policy document's default prefix and NsMgr while running
            // over a types-document navigator, so both documents must bind that prefix to the same
            // namespace.
            XPathBuilder pathBuilder = new XPathBuilder(this.policyDoc.DefaultPrefix);
            var group = new PolicyLabelGroup(resMan, this);

            try
            {
                group.Name = this.ParseStringVal(groupTypeNav, "Name", this.policyUri);
                group.Id = Guid.NewGuid();
                // Every default instance carries the display name "New".
                group.DisplayName = DefaultSharedInstanceName;

                //// When the group is instantiated there should be a mandatory element.
                grpElArchetype = groupTypeNav.SelectSingleNode(pathBuilder.QualifiedXPath(ControllingLabelNameElement), this.policyDoc.NsMgr);
                // Members are looked up by name, so the labels must already exist, which means
                // CreateFromTypePolicyLabels has to run before the groups.
                labelCheck = resMan.GetPolicyLabel(grpElArchetype.Value);
                group.ControllingLabelName = grpElArchetype.Value;
                group.AddGroupMemberReference(labelCheck);
                // A label holds one group reference, so a label listed in several groups ends up
                // pointing at the last group that claimed it.
                labelCheck.GroupReference = group.Id;

                //// Gets the master element of the mulibele type definition.
                grpNodeNavs = groupTypeNav.Select(pathBuilder.QualifiedXPath(PolicyLabelNameElement), this.policyDoc.NsMgr);

                foreach (XPathNavigator nav in grpNodeNavs)
                {
                    labelCheck = resMan.GetPolicyLabel(nav.Value);
                    group.AddGroupMemberReference(labelCheck);
                    labelCheck.GroupReference = group.Id;
                }

                this.AddXmlToPolicyDocumentPolicyLabelGroup(group);
            }
            catch (ArgumentException e)
            {
                throw LocksmithPolicyException.ProcessPolicyException(e);
            }
            catch (XPathException xpe)
            {
                throw LocksmithPolicyException.ProcessPolicyException(xpe);
            }

            return group;
        }

        /// <summary>
        /// Adds Xml to the Policy for the passed in PolicyLabelGroup.
        /// </summary>
        /// <param name="newGroup">The Pol.</param>
        internal void AddXmlToPolicyDocumentPolicyLabelGroup(PolicyLabelGroup newGroup)
        {
            ParticleTreeNode addedGroup;
            ParticleTreeNode memberElement = null;
            var polLabelId = new XmlQualifiedName(PolicyLabelIdElement, this.policyDoc.DefaultPrefix);
            this.policyDoc.AddNodeToDoc(PolicyLabelGroupElement, out addedGroup);
            this.policyDoc.InsertNodeValue("Name", addedGroup, newGroup.Name);
            this.policyDoc.InsertNodeValue("Id", addedGroup, newGroup.Id.ToString());
            this.policyDoc.InsertNodeValue(DisplayNameElement, addedGroup, newGroup.DisplayName);

            // Members are written in the order the group holds them, which puts the controlling
            // label first for groups built from types.
            foreach (PolicyLabel grpMem in newGroup.PolicyGroupMembers)
            {
                // The first member element is inserted under the group. Each later one is added as
                // a repeat of the previous one and replaces memberElement, so all members sit
                // together in order.
                if (memberElement == null)
                {
                    this.policyDoc.InsertNode(polLabelId, addedGroup, out memberElement);
                }
                else
                {
                    this.policyDoc.AddRepeatedElement(memberElement, ref memberElement);
                }

                // The member element text is the label Id and its PolicyLabelName child is the
                // label name.
                memberElement.DocumentNode.InnerText = grpMem.Id.ToString();
                this.policyDoc.InsertNodeValue(PolicyLabelNameElement, memberElement, grpMem.Name);

                // Only the controlling member gets a ControllingLabel entry with the value "true";
                // the others get none.
                if (newGroup.IsControllingLabel(grpMem))
                {
                    this.policyDoc.InsertNodeValue(ControllingLabelAttribute, memberElement, bool.TrueString.ToLower());
                }
            }

            // The group keeps a navigator on its element for later display-name updates.
            newGroup.ResourceNavigator = addedGroup.DocumentNode.CreateNavigator();
        }

        #endregion

        #region Parsing and Writing Fragments

        /// <summary>
        /// Gets a string value from XML.
        /// </summary>
        /// <param name="resourceNav">The resource navigator.</param>
        /// <param name="elementName">The element always assumed to be in a controled namespace.</param>
        /// <param name="uri">The uri.</param>
        /// <returns>
        /// The string value of the node specified, or an empty string if not found.
        /// </returns>
        private string ParseStringVal(XPathNavigator resourceNav, string elementName, string uri)
        {
            // A missing child is not an error: it is logged as a warning and read as an empty
            // string.
            string toReturn = null;
            if (resourceNav.MoveToChild(elementName, uri))
            {
                toReturn = resourceNav.Value;
                // The navigator goes back to the parent so that the caller can go on reading
                // siblings from the same position.
                resourceNav.MoveToParent();
            }
            else
            {
                string error = string.Format("Resource not found: {0}", elementName);
                LocksmithLog.CommonLogger.Warn(error);
                toReturn = string.Empty;
            }

            return toReturn;
        }

        /// <summary>
        /// Parses the Xml and builds a LabelValue object.
        /// </summary>
        /// <param name="resourceNav">
        /// The resource nav.
        /// </param>
        /// <returns>
        /// The parsed label value.
        /// </returns>
        /// <exception cref="LocksmithPolicyException">
        /// Required resource (value) could not be found in the schema.
        /// </exception>
        private LabelValue ParseLabelValue(XPathNavigator resourceNav)
        {
            LabelValue toReturn = null;

            // LabelValue is looked up in the common namespace.
            if (resourceNav.MoveToChild("LabelValue", LocksmithXml.CommonUri))
            {
                toReturn = CommonObjectParser.ParseLabelValue(resourceNav);
                resourceNav.MoveToParent();
            }
            else
            {
                string error = string.Format("Resource not found for value");
                // A missing LabelValue throws, unlike the scalar settings, which fall back to
                // defaults.
                throw LocksmithPolicyException.CreateAndProcessPolicyException(error);
            }

            return toReturn;
        }

        /// <summary>
        /// Parses the guid.
        /// </summary>
        /// <param name="resourceNav">
        /// The resource nav.
        /// </param>
        /// <param name="elementName">
        /// Name of the element.
        /// </param>
        /// <returns>
        /// A guid created from the value at an Xml node, if not found an empty guid.
        /// </returns>
        private Guid ParseGuid(XPathNavigator resourceNav, string elementName)
        {
            // A missing element gives Guid.Empty with a logged warning. Callers use Guid.Empty to
            // mean "no Id stored".
            Guid toReturn = Guid.Empty;
            if (resourceNav.MoveToChild(elementName, this.policyUri))
            {
                // Text that is present but not a valid Guid throws a FormatException here.
                toReturn = new Guid(resourceNav.Value);
                resourceNav.MoveToParent();
            }
            else
            {
                string error = string.Format("Guid not found for {0} creating new", elementName);
                LocksmithLog.CommonLogger.Warn(error);
            }

            return toReturn;
        }

        /// <summary>
        /// Parses the bool val.
        /// </summary>
        /// <param name="resourceNav">The resource nav.</param>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="defVal">The default value.</param>
        /// <returns>The bool value if element found, if not the provided default.</returns>
        private bool ParseBoolVal(XPathNavigator resourceNav, string elementName, bool defVal)
        {
            bool toReturn;
            if (resourceNav.MoveToChild(elementName, this.policyUri))
            {
                // ValueAsBoolean follows xs:boolean, so "true", "false", "1" and "0" are accepted,
                // and other text throws.
                toReturn = resourceNav.ValueAsBoolean;
                resourceNav.MoveToParent();
            }
            else
            {
                toReturn = defVal;
            }

            return toReturn;
        }

        /// <summary>
        /// Writes a bool value to a known element.
        /// </summary>
        /// <param name="resourceNav">The resource navigator containing the node.</param>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="val">The value to write as string.</param>
        /// <exception cref="LocksmithPolicyException">Thrown if the named element is not in the navigator.</exception>
        private void WriteBoolVal(XPathNavigator resourceNav, string elementName, bool val)
        {
            // A write needs the element to exist already, and a missing one throws instead of
            // being created.
            if (resourceNav.MoveToChild(elementName, this.policyUri))
            {
                resourceNav.SetValue(val.ToString().ToLower());
                resourceNav.MoveToParent();
            }
            else
            {
                string error = string.Format("No value found for {0}", elementName);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(error);
            }
        }

        /// <summary>
        /// Parses the severity.
        /// </summary>
        /// <param name="resourceNav">
        /// The resource nav.
        /// </param>
        /// <param name="defSev">
        /// The def sev.
        /// </param>
        /// <returns>
        /// The Severity Type.
        /// </returns>
        private SeverityType ParseSeverity(XPathNavigator resourceNav, SeverityType defSev)
        {
            SeverityType toReturn;
            if (resourceNav.MoveToChild(SeverityElement, this.policyUri))
            {
                // The stored name is matched case-insensitively. An unknown name throws
                // ArgumentException.
                toReturn = (SeverityType)Enum.Parse(typeof(SeverityType), resourceNav.Value, true);
                resourceNav.MoveToParent();
            }
            else
            {
                toReturn = defSev;
            }

            return toReturn;
        }

        /// <summary>
        /// Writes a Severity value to a known element.
        /// </summary>
        /// <param name="resourceNav">The resource navigator containing the node.</param>
        /// <param name="sevVal">The Severity Type.</param>
        /// <exception cref="LocksmithPolicyException">Thrown if the named element is not in the navigator.</exception>
        private void WriteSeverity(XPathNavigator resourceNav, SeverityType sevVal)
        {
            if (resourceNav.MoveToChild(SeverityElement, this.policyUri))
            {
                // Severity is written in lowercase to match the form used when the label was
                // created.
                resourceNav.SetValue(sevVal.ToString().ToLower());
                resourceNav.MoveToParent();
            }
            else
            {
                string error = string.Format("No value found for {0}", SeverityElement);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(error);
            }
        }

        /// <summary>
        /// Parses the remediation.
        /// </summary>
        /// <param name="resourceNav">
        /// The resource nav.
        /// </param>
        /// <param name="defRem">
        /// The def rem.
        /// </param>
        /// <returns>
        /// The RemediationType.
        /// </returns>
        private RemediationType ParseRemediation(XPathNavigator resourceNav, RemediationType defRem)
        {
            RemediationType toReturn;
            if (resourceNav.MoveToChild(RemediationElement, this.policyUri))
            {
                toReturn = (RemediationType)Enum.Parse(typeof(RemediationType), resourceNav.Value, true);
                resourceNav.MoveToParent();
            }
            else
            {
                toReturn = defRem;
            }

            return toReturn;
        }

        /// <summary>
        /// Writes a Remediation value to a known element.
        /// </summary>
        /// <param name="resourceNav">The resource navigator containing the node.</param>
        /// <param name="remVal">The Remediation Type.</param>
        /// <exception cref="LocksmithPolicyException">Thrown if the named element is not in the navigator.</exception>
        private void WriteRemediation(XPathNavigator resourceNav, RemediationType remVal)
        {
            if (resourceNav.MoveToChild(RemediationElement, this.policyUri))
            {
                // Remediation is written in lowercase to match the form used when the label was
                // created.
                resourceNav.SetValue(remVal.ToString().ToLower());
                resourceNav.MoveToParent();
            }
            else
            {
                string error = string.Format("No value found for {0}", RemediationElement);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(error);
            }
        }

        /// <summary>
        /// Parses the Unsupported Behavior data.
        /// </summary>
        /// <param name="resourceNav">
        ///     The resource nav.
        /// </param>
        /// <param name="defUb">
        ///     The default UB value.
        /// </param>
        /// <returns>
        ///     The Unsupported Behavior Type.
        /// </returns>
        private UnsupportedBehaviorType ParseUnsupportedBehavior(XPathNavigator resourceNav, UnsupportedBehaviorType defUb)
        {
            UnsupportedBehaviorType toReturn;
            if (resourceNav.MoveToChild(UnsupportedBehaviorElement, this.policyUri))
            {
                // The stored name is matched case-insensitively. An unknown name throws
                // ArgumentException.
                toReturn = (UnsupportedBehaviorType)Enum.Parse(typeof(UnsupportedBehaviorType), resourceNav.Value, true);
                resourceNav.MoveToParent();
            }
            else
            {
                toReturn = defUb;
            }

            return toReturn;
        }

        /// <summary>
        ///     Writes an Unsupported Behavior value to a known element.
        /// </summary>
        /// <param name="resourceNav">
        ///     The resource navigator containing the node.
        /// </param>
        /// <param name="ubVal">
        ///     The Unsupported Behavior Type
        /// </param>
        /// <exception cref="LocksmithPolicyException">
        ///     Thrown if the named element is not in the navigator.
        /// </exception>
        private void WriteUnsupportedBehavior(XPathNavigator resourceNav, UnsupportedBehaviorType ubVal)
        {
            if (resourceNav.MoveToChild(UnsupportedBehaviorElement, this.policyUri))
            {
                // The invariant lowercasing here matches the form used when the label was created.
                resourceNav.SetValue(ubVal.ToString().ToLowerInvariant());
                resourceNav.MoveToParent();
            }
            else
            {
                string error = string.Format("No value found for {0}", UnsupportedBehaviorElement);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(error);
            }
        }

        /// <summary>
        /// Updates the Xml for the specified policy label.
        /// </summary>
        /// <param name="val">The PolicyLabel value to update, xml is in the navigator.</param>
        /// <param name="pct">The type of data to be updated.</param>
        internal void UpdateXmlPolicyLabel(PolicyLabel val, PolicyControlValueType pct)
        {
            // Only the one changed setting is written back. Any other kind of value throws.
            switch (pct)
            {
                case PolicyControlValueType.Include:
                    this.WriteBoolVal(val.ResourceNavigator, IncludeElement, val.Include);
                    break;
                case PolicyControlValueType.Valid:
                    this.WriteBoolVal(val.ResourceNavigator, ValidElement, val.Valid);
                    break;
                case PolicyControlValueType.Severity:
                    this.WriteSeverity(val.ResourceNavigator, val.Severity);
                    break;
                case PolicyControlValueType.Remediation:
                    this.WriteRemediation(val.ResourceNavigator, val.Remediation);
                    break;
                case PolicyControlValueType.UnsupportedBehavior:
                    this.WriteUnsupportedBehavior(val.ResourceNavigator, val.UnsupportedBehavior);
                    break;
                case PolicyControlValueType.Value:
                    // The label value is replaced as a whole subtree, not field by field.
                    this.WriteLabelValue(val.Value, val.ResourceNavigator);
                    break;
                default:
                    throw LocksmithPolicyException.CreateAndProcessPolicyException(Policy.InvalidType);
            }
        }

        /// <summary>
        /// Parses an int attribute from xml with the provided name.
        /// </summary>
        /// <param name="resourceNav">The resource nav.</param>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="defVal">The default value.</param>
        /// <returns>An int value from the xml, or the defVal.</returns>
        private int ParseIntAttribute(XPathNavigator resourceNav, string elementName, int defVal)
        {
            int toReturn;
            // This reads an attribute in the policy namespace, not a child element.
            if (resourceNav.MoveToAttribute(elementName, this.policyUri))
            {
                toReturn = resourceNav.ValueAsInt;
                // MoveToParent from an attribute returns to its owning element, so the navigator
                // ends where it started.
                resourceNav.MoveToParent();
            }
            else
            {
                toReturn = defVal;
            }

            return toReturn;
        }

        /// <summary>
        /// Parses an int value.
        /// </summary>
        /// <param name="resourceNav">The resource nav.</param>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="defVal">The default value.</param>
        /// <returns>An int value.</returns>
        private int ParseIntVal(XPathNavigator resourceNav, string elementName, int defVal)
        {
            int toReturn;
            if (resourceNav.MoveToChild(elementName, this.policyUri))
            {
                // ValueAsInt throws when the text is not a valid xs:int.
                toReturn = resourceNav.ValueAsInt;
                resourceNav.MoveToParent();
            }
            else
            {
                toReturn = defVal;
            }

            return toReturn;
        }

        /// <summary>
        /// Writes a label value to an element in policy.
        /// </summary>
        /// <param name="val">The Label Value.</param>
        /// <param name="resourceNavigator">The resource navigator.</param>
        private void WriteLabelValue(LabelValue val, XPathNavigator resourceNavigator)
        {
            var keepGoing = true;
            // This navigator is built from the new value, and its element children are what get
            // copied in.
            XPathNavigator toApp = CommonObjectParser.CreateLabelValueNavigator(val);

            //// This is a shortcut to fetch a reference to the present element for replacement.  This is not
            //// how the other parsers are ment to work.
            XPathNavigator exVal = resourceNavigator.SelectSingleNode(this.policyPathBuilder.QualifiedXPath(LocksmithXml.CommonPrefix, false, "LabelValue"), this.policyTypesDoc.NsMgr).CreateNavigator();

            try
            {
                //// Delete the existing value.
                while (keepGoing)
                {
                    // Each pass moves to the first element child and deletes it. DeleteSelf puts
                    // the navigator back on the parent, so the loop ends once no element children
                    // remain.
                    keepGoing = exVal.MoveToChild(XPathNodeType.Element);
                    if (keepGoing)
                    {
                        exVal.DeleteSelf();
                    }
                }

                //// Rewrite the new value.
                keepGoing = toApp.MoveToChild(XPathNodeType.Element);

                while (keepGoing)
                {
                    exVal.AppendChild(toApp);
                    keepGoing = toApp.MoveToNext(XPathNodeType.Element);
                }
            }
            catch (ArgumentException ae)
            {
                throw LocksmithPolicyException.ProcessPolicyException(ae);
            }
        }

        #endregion

        #region Initializing from XML

        /// <summary>
        /// Makes a policy label initialized with its type information.
        /// </summary>
        /// <param name="label">The label.</param>
        /// <param name="pct">The data type to be initialized from Xml, possibly not all the data.</param>
        internal void InitPolicyLabelFromXml(PolicyLabel label, PolicyControlValueType pct)
        {
            try
            {
                // Only the requested setting is re-read from the label's own element. A missing
                // scalar falls back to the policy defaults.
                switch (pct)
                {
                    case PolicyControlValueType.Include:
                        label.Include = this.ParseBoolVal(label.ResourceNavigator, IncludeElement, this.policyDefaults.PolicyDefaultInclude);
                        break;
                    case PolicyControlValueType.Valid:
                        label.Valid = this.ParseBoolVal(label.ResourceNavigator, ValidElement, this.policyDefaults.PolicyDefaultValid);
                        break;
                    case PolicyControlValueType.Severity:
                        label.Severity = this.ParseSeverity(label.ResourceNavigator, this.policyDefaults.PolicyDefaultSeverity);
                        break;
                    case PolicyControlValueType.Remediation:
                        label.Remediation = this.ParseRemediation(label.ResourceNavigator, this.policyDefaults.PolicyDefaultRemediation);
                        break;
                    case PolicyControlValueType.UnsupportedBehavior:
                        label.UnsupportedBehavior = this.ParseUnsupportedBehavior(label.ResourceNavigator, this.policyDefaults.PolicyDefaultUnsupportedBehavior);
                        break;
                    case PolicyControlValueType.Value:
                        label.Value = this.ParseLabelValue(label.ResourceNavigator);
                        break;
                    default:
                        throw LocksmithPolicyException.CreateAndProcessPolicyException(Policy.InvalidType);
                }
            }
            catch (XPathException xpe)
            {
                throw LocksmithPolicyException.ProcessPolicyException(xpe);
            }
        }

        #endregion

        #region PolicyValue Updates

        /// <summary>
        /// Updates the Xml for the specified feature group usage.
        /// </summary>
        /// <param name="usage">The FeatureGroupUsage value to update, xml is in the navigator.</param>
        /// <param name="pct">The type of data to be updated.</param>
        internal void UpdateXmlFeatureUsage(FeatureGroupUsage usage, PolicyControlValueType pct)
        {
            XPathNavigator nav;
            switch (pct)
            {
                case PolicyControlValueType.Include:
                    this.WriteBoolVal(usage.ResourceNavigator, IncludeElement, usage.Include);
                    break;
                case PolicyControlValueType.Valid:
                    this.WriteBoolVal(usage.ResourceNavigator, ValidElement, usage.Valid);
                    break;
                case PolicyControlValueType.Value:
                    // The Value kind for a usage is its group reference, so only the
                    // PolicyLabelGroupId text changes. Kinds not listed here are ignored silently.
                    nav = usage.ResourceNavigator.SelectSingleNode(this.policyPathBuilder.QualifiedXPath(PolicyLabelGroupIdElement), this.policyTypesDoc.NsMgr);
                    nav.SetValue(usage.GroupForUsage.Id.ToString());
                    break;
            }
        }

        /// <summary>
        /// Updates the Xml for the specified policy object.
        /// </summary>
        /// <param name="group">The group to write to the doc.</param>
        internal void UpdateXmlGroupDisplayName(PolicyLabelGroup group)
        {
            // The display name is written through the group's own navigator, which is then moved
            // back so later calls start from the group element. A group without one is refused.
            if (!group.ResourceNavigator.MoveToChild(DisplayNameElement, this.policyUri))
            {
                throw LocksmithPolicyException.CreateAndProcessPolicyException(PolicyLabelGroup.DisplayNameNotFound);
            }
            group.ResourceNavigator.SetValue(group.DisplayName);
            group.ResourceNavigator.MoveToParent();
        }

        /// <summary>
        /// Initializes from the XML for use in the policy.
        /// </summary>
        /// <param name="usage">The FeatureGroupUsage value to update, xml is in the navigator.</param>
        /// <param name="type">The type of data to be parsed from xml.</param>
        /// <param name="resMan">The resource manager.</param>
        internal void InitializeFeatureUsageFromXml(FeatureGroupUsage usage, PolicyControlValueType type, PolicyResourceManager resMan)
        {
            Guid guidVal;
            switch (type)
            {
                case PolicyControlValueType.Valid:
                    usage.Valid = this.ParseBoolVal(usage.ResourceNavigator, ValidElement, this.policyDefaults.PolicyDefaultValid);
                    break;
                case PolicyControlValueType.Include:
                    usage.Include = this.ParseBoolVal(usage.ResourceNavigator, IncludeElement, this.policyDefaults.PolicyDefaultInclude);
                    break;
                case PolicyControlValueType.Value:
                    // A usage with no stored group Id looks up Guid.Empty.
                    guidVal = this.ParseGuid(usage.ResourceNavigator, PolicyLabelGroupIdElement);

                    usage.GroupForUsage = resMan.GetPolicyLabelGroup(guidVal);
                    break;
                default:
                    throw LocksmithPolicyException.CreateAndProcessPolicyException(Policy.InvalidType);
            }
        }

        #endregion

        #region Initialize from XML

        /// <summary>
        /// Creates all of the policy labels found in policy document.
        /// </summary>
        /// <param name="resMan">The resource manager for addition to the policy.</param>
        /// <returns>All of the PolicyLabel objects found in the policy.</returns>
        internal List<PolicyLabel> CreateFromDocumentPolicyLabels(PolicyResourceManager resMan)
        {
            var toReturn = new List<PolicyLabel>();

            PolicyLabel label;

            // Every PolicyLabel element at any depth of the loaded policy is read.
            XmlNodeList labelTypes = this.LoadResources(this.policyPathBuilder.QualifiedXPathRecursiveDescendant(true, PolicyLabelElement));
            foreach (XmlNode toMakeFrom in labelTypes)
            {
                label = this.CreateFromDocumentPolicyLabel(toMakeFrom.CreateNavigator(), resMan);
                // Labels whose name is not defined in the types document come back null and are
                // dropped.
                if (label != null)
                {
                    toReturn.Add(label);
                }
            }

            return toReturn;
        }

        /// <summary>
        /// Parses policy label from document.
        /// </summary>
        /// <param name="resourceNav">The resource nav.</param>
        /// <param name="resMan">The resource manager.</param>
        /// <returns>The fully parsed policy label.</returns>
        internal PolicyLabel CreateFromDocumentPolicyLabel(XPathNavigator resourceNav, PolicyResourceManager resMan)
        {
            // The stored navigator is a clone taken before parsing, so it stays fixed on the label
            // element.
            var label = new PolicyLabel(resMan, this) { ResourceNavigator = resourceNav.CreateNavigator(), Name = this.ParseStringVal(resourceNav, "Name", this.policyUri) };

            // Only names that the current types document defines are accepted, so stale entries in
            // older policies are skipped.
            if (!this.ValidateResourceType(label.Name))
            {
                return null;
            }

            // A label stored without an Id ends up with Guid.Empty.
            label.Id = this.ParseGuid(resourceNav, "Id");

            label.Include = this.ParseBoolVal(resourceNav, IncludeElement, this.policyDefaults.PolicyDefaultInclude);
            label.Valid = this.ParseBoolVal(resourceNav, ValidElement, this.policyDefaults.PolicyDefaultValid);
            label.Severity = this.ParseSeverity(resourceNav, this.policyDefaults.PolicyDefaultSeverity);
            label.Remediation = this.ParseRemediation(resourceNav, this.policyDefaults.PolicyDefaultRemediation);
            label.UnsupportedBehavior = this.ParseUnsupportedBehavior(resourceNav, this.policyDefaults.PolicyDefaultUnsupportedBehavior);
            label.Value = this.ParseLabelValue(resourceNav);

            return label;
        }

        /// <summary>
        /// Creates the groupings from the document policy label group elements.
        /// </summary>
        /// <param name="resMan">The resource manager.</param>
        /// <returns>
        ///     The label groups created.
        /// </returns>
        internal List<PolicyLabelGroup> CreateFromDocumentPolicyLabelGroups(PolicyResourceManager resMan)
        {
            var toReturn = new List<PolicyLabelGroup>();

            PolicyLabelGroup group;

            XmlNodeList labelTypes = this.LoadResources(this.policyPathBuilder.QualifiedXPathRecursiveDescendant(true, PolicyLabelGroupElement));
            foreach (XmlNode toMakeFrom in labelTypes)
            {
                group = this.CreateFromDocumentPolicyLabelGroup(toMakeFrom.CreateNavigator(), resMan);
                if (group != null)
                {
                    toReturn.Add(group);
                }
            }

            return toReturn;
        }

        /// <summary>
        /// Creates an grouping from an document policy label group element.
        /// </summary>
        /// <param name="resourceNav">
        /// The resource nav.
        /// </param>
        /// <param name="resMan">
        /// The resource manager.
        /// </param>
        /// <returns>
        /// The label group created.
        /// </returns>
        internal PolicyLabelGroup CreateFromDocumentPolicyLabelGroup(XPathNavigator resourceNav, PolicyResourceManager resMan)
        {
            // The stored navigator is a clone taken before parsing, so it stays fixed on the group
            // element.
            var group = new PolicyLabelGroup(resMan, this) { ResourceNavigator = resourceNav.CreateNavigator(), Name = this.ParseStringVal(resourceNav, "Name", this.policyUri) };

            if (!this.ValidateResourceType(group.Name))
            {
                return null;
            }

            group.Id = this.ParseGuid(resourceNav, "Id");
            // A missing display name reads as an empty string.
            group.DisplayName = this.ParseStringVal(resourceNav, DisplayNameElement, this.policyUri);

            PolicyLabel toAdd;
            Guid toParse;
            XPathNavigator labelNameNav;

            //// XPath for: child::p:PolicyLabelId
            XPathNodeIterator polLabelIdNodes = resourceNav.SelectChildren(PolicyLabelIdElement, this.policyUri);

            foreach (XPathNavigator polLabNav in polLabelIdNodes)
            {
                labelNameNav = polLabNav.CreateNavigator();
                // If the name attribute is absent, the navigator stays on the element, so its text
                // is what gets validated.
                labelNameNav.MoveToAttribute(PolicyLabelNameAttribute, this.policyUri);
                if (this.ValidateResourceType(labelNameNav.Value))
                {
                    // The element text must be a Guid, and a malformed one throws.
                    toParse = new Guid(polLabNav.Value);

                    // Member labels are found by Id, so labels must be created from the document
                    // before groups.
                    toAdd = resMan.GetPolicyLabel(toParse);
                    // MoveToParent returns from the attribute to the element so that the
                    // iterator's current node is left in place.
                    if (polLabNav.MoveToAttribute(ControllingLabelAttribute, this.policyUri))
                    {
                        polLabNav.MoveToParent();
                        group.ControllingLabelName = toAdd.Name;
                    }

                    toAdd.GroupReference = group.Id;
                    group.AddGroupMemberReference(toAdd);
                }
            }

            return group;
        }

        /// <summary>
        /// Creates an FeatureGroupUsages from an document FeatureGroupUsages element.
        /// </summary>
        /// <param name="resMan">The resource manager.</param>
        /// <returns>All of the new FeatureGroupUsages.</returns>
        internal List<FeatureGroupUsage> CreateFromDocumentFeatureGroupUsages(PolicyResourceManager resMan)
        {
            var toReturn = new List<FeatureGroupUsage>();

            FeatureGroupUsage featureGroupUsage;

            // Every FeatureGroupUsage element at any depth of the loaded policy is read.
            XmlNodeList labelTypes = this.LoadResources(this.policyPathBuilder.QualifiedXPathRecursiveDescendant(true, FeatureGroupUsageElement));
            foreach (XmlNode toMakeFrom in labelTypes)
            {
                featureGroupUsage = this.CreateFromDocumentFeatureGroupUsage(toMakeFrom.CreateNavigator(), resMan);
                if (featureGroupUsage != null)
                {
                    toReturn.Add(featureGroupUsage);
                }
            }

            return toReturn;
        }

        /// <summary>
        /// Creates a FeatureGroupUsage from a document FeatureGroupUsage element.
        /// </summary>
        /// <param name="resourceNav">
        /// The resource nav.
        /// </param>
        /// <param name="resMan">
        /// The resource manager.
        /// </param>
        /// <returns>
        /// The newly created FeatureGroupUsage.
        /// </returns>
        internal FeatureGroupUsage CreateFromDocumentFeatureGroupUsage(XPathNavigator resourceNav, PolicyResourceManager resMan)
        {
            var usage = new FeatureGroupUsage(resMan, this) { ResourceNavigator = resourceNav.CreateNavigator(), Name = this.ParseStringVal(resourceNav, "Name", this.policyUri) };

            if (!this.ValidateResourceType(usage.Name))
            {
                return null;
            }

            usage.Id = this.ParseGuid(resourceNav, "Id");

            // A usage stored without an Id gets a new one written straight after its Name, so the
            // Id stays stable in the document from now on.
            if (usage.Id == Guid.Empty)
            {
                usage.Id = Guid.NewGuid();
                resourceNav.MoveToChild("Name", this.policyUri);
                resourceNav.InsertElementAfter(this.policyDoc.DefaultPrefix, "Id", this.policyUri, usage.Id.ToString());
                resourceNav.MoveToParent();
            }

            usage.Include = this.ParseBoolVal(resourceNav, IncludeElement, this.policyDefaults.PolicyDefaultInclude);
            usage.Valid = this.ParseBoolVal(resourceNav, ValidElement, this.policyDefaults.PolicyDefaultValid);
            Guid groupId = this.ParseGuid(resourceNav, PolicyLabelGroupIdElement);
            // The group is found by the stored Id, so the groups must be loaded before the usages.
            usage.GroupForUsage = resMan.GetPolicyLabelGroup(groupId);
            // The group records this usage so that the two stay linked in both directions.
            usage.GroupForUsage.AddUsageRef(usage.Id);

            return usage;
        }

        #endregion

        #region helper methods

        /// <summary>
        /// Validates the resource type.
        /// </summary>
        /// <param name="referenceName">The type to check.</param>
        /// <returns>
        /// A bool value indicating whether or not the resource is valid.
        /// </returns>
        private bool ValidateResourceType(string referenceName)
        {
            // This matches any element at any depth whose Name child equals the given name,
            // whatever kind of type it is.
            string xpath = this.policyPathBuilder.WildcardPathRecursiveDescendant + this.policyPathBuilder.ElementSearchString(this.policyDoc.DefaultPrefix, true, referenceName, "Name");
            XElement buildRes = this.policyTypesDoc.XPathSelectElement(xpath, this.policyTypesDoc.NsMgr);

            if (buildRes != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Loads the resources.
        /// </summary>
        /// <param name="xpath">The xpath.</param>
        /// <returns>XmlNodeList.</returns>
        private XmlNodeList LoadResources(string xpath)
        {
            try
            {
                // XPath errors are turned into policy exceptions, and an empty match gives an
                // empty list.
                return this.policyDoc.SelectNodes(xpath, this.policyDoc.NsMgr);
            }
            catch (XPathException px)
            {
                throw LocksmithPolicyException.ProcessPolicyException(px); 
            }
        }

        #endregion

        #region Public interface and type checking methods

        /// <summary>
        /// Creates all of the policy missing instances.
        /// </summary>
        /// <param name="refName">The type to construct if missing.</param>
        /// <param name="resMan">The resource manager.</param>
        /// <returns>
        /// A complete list of the missing items.
        /// </returns>
        /// <exception cref="LocksmithPolicyException">
        /// Thrown if the type does not exist in the policy schema
        /// </exception>
        internal List<PolicyResource> CreateMissingInstances(string refName, PolicyResourceManager resMan)
        {
            // The type is looked up by its Name child anywhere in the types document.
            XPathNavigator typeEl = this.GetTypeElement(refName);
            string manGroup;

            if (typeEl == null)
            {
                string error = string.Format("{0}: {1}", PolicyResourceManager.InvalidPolicyResourceId, refName);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(error);
            }

            var toReturn = new List<PolicyResource>();

            if (typeEl.LocalName.Equals(PolicyLabelTypeElement))
            {
                // A free-standing label gets one instance. A label that a group manages gets one
                // instance per existing group instance.
                if (!this.IsLabelManaged(refName, out manGroup))
                {
                    toReturn.Add(this.CreateFromTypePolicyLabel(typeEl, resMan));
                }
                else
                {
                    // The whole list is replaced by the group-member results.
                    toReturn = this.CreateFromTypeGroupMembers(typeEl, resMan, refName, manGroup);
                }
            }
            else if (typeEl.LocalName.Equals(PolicyLabelGroupTypeElement))
            {
                toReturn.Add(this.CreateFromTypePolicyLabelGroup(typeEl, resMan));
            }
            else if (typeEl.LocalName.Equals(FeatureGroupUsageTypeElement))
            {
                toReturn.Add(this.CreateFromTypeFeatureGroupUsage(typeEl, resMan));
            }
            else
            {
                string error = string.Format("{0}: {1}", PolicyResourceManager.InvalidPolicyResourceId, typeEl.LocalName);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(error);
            }

            return toReturn;
        }

        /// <summary>
        /// Creates a new policy resource for the passed in type values.
        /// </summary>
        /// <param name="refName">The type to turn into a PolicyResource.</param>
        /// <param name="resMan">The resource manager.</param>
        /// <returns>
        /// A policy resource for the provided type/name.
        /// </returns>
        /// <exception cref="LocksmithPolicyException">
        /// Thrown if the requested resource is not part of the schemas.
        /// </exception>
        internal PolicyResource CreateNewInstance(string refName, PolicyResourceManager resMan)
        {
            XPathNavigator typeEl = this.GetTypeElement(refName);
            string error;

            if (typeEl == null)
            {
                error = string.Format("{0}: {1}", PolicyResourceManager.InvalidPolicyResourceId, refName);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(error);
            }

            // The local name of the type element decides which kind of resource is built. Any
            // other kind throws.
            if (typeEl.LocalName.Equals(PolicyLabelTypeElement))
            {
                return this.CreateFromTypePolicyLabel(typeEl, resMan);
            }

            if (typeEl.LocalName.Equals(PolicyLabelGroupTypeElement))
            {
                return this.CreateFromTypePolicyLabelGroup(typeEl, resMan);
            }

            if (typeEl.LocalName.Equals(FeatureGroupUsageTypeElement))
            {
                return this.CreateFromTypeFeatureGroupUsage(typeEl, resMan);
            }

            error = string.Format("{0}: {1}", PolicyResourceManager.InvalidPolicyResourceId, typeEl.LocalName);
            throw LocksmithPolicyException.CreateAndProcessPolicyException(error);
        }

        /// <summary>
        /// Gets a type element for the named reference element type.
        /// </summary>
        /// <param name="referenceName">Name of the reference.</param>
        /// <returns>A XPathNavigator to the type element.</returns>
        internal XPathNavigator GetTypeElement(string referenceName)
        {
            // Create Xpath, first get a wildcard for: /xs:schema/xs:complexType/xs:all/xs:sequence,
            // then search for the name element with the correct value : xs:element[@name="PolicyLabel"]**
            string xpath = this.policyPathBuilder.WildcardPathRecursiveDescendant + this.policyPathBuilder.ElementSearchString(this.policyDoc.DefaultPrefix, true, referenceName, "Name");

            // Only the first matching element is used, so duplicate type names resolve to the one
            // that appears first in the document.
            XElement buildRes = this.policyTypesDoc.XPathSelectElement(xpath, this.policyTypesDoc.NsMgr);
            XPathNavigator toReturn = null;

            if (buildRes != null)
            {
                toReturn = buildRes.CreateNavigator();
            }

            return toReturn;
        }

        /// <summary>
        /// Determines whether a policy label is managed by a group.
        /// </summary>
        /// <param name="referenceName">
        /// Policy label name
        /// </param>
        /// <param name="groupName">
        /// The group Name.
        /// </param>
        /// <returns>
        /// True if a label is managed by a group.
        /// </returns>
        private bool IsLabelManaged(string referenceName, out string groupName)
        {
            bool toReturn = false;
            groupName = null;
            //// Find name by child type reference.
            string xpath = this.policyPathBuilder.QualifiedXPathRecursiveDescendant(true, PolicyLabelGroupTypeElement) + "[*='" + referenceName + "']";
            XElement buildRes = this.policyTypesDoc.XPathSelectElement(xpath, this.policyTypesDoc.NsMgr);

            if (buildRes != null)
            {
                XPathNavigator bNav = buildRes.CreateNavigator();

                bNav.MoveToChild("Name", this.policyUri);
                groupName = bNav.Value;

                // A match on the group's own Name means the name is a group and not a managed
                // label, so that case is reported as unmanaged.
                if (!groupName.Equals(referenceName))
                {
                    toReturn = true;
                }
                else
                {
                    groupName = null;
                }
            }

            return toReturn;
        }

        #endregion

        /// <summary>
        /// Gets the type of the requested resource.
        /// </summary>
        /// <param name="referenceName">Name of the resource.</param>
        /// <returns>The ResourceType of the named reference.</returns>
        internal PolicyResourceType GetResourceType(string referenceName)
        {
            XPathNavigator typeNav = this.GetTypeElement(referenceName);

            if (typeNav == null)
            {
                return PolicyResourceType.None;
            }

            // A name that matches no known type element gives None instead of throwing.
            if (typeNav.LocalName.Equals(PolicyLabelTypeElement))
            {
                return PolicyResourceType.PolicyLabel;
            }

            if (typeNav.LocalName.Equals(PolicyLabelGroupTypeElement))
            {
                return PolicyResourceType.PolicyLabelGroup;
            }

            if (typeNav.LocalName.Equals(FeatureGroupUsageTypeElement))
            {
                return PolicyResourceType.FeatureGroupUsage;
            }

            return PolicyResourceType.None;
        }

        /// <summary>
        /// Max occurrences defined in schema.
        /// </summary>
        /// <param name="name">The name of type.</param>
        /// <returns>
        /// The int maximum allowed.
        /// </returns>
        internal int MaxInstancesForType(string name)
        {
            XPathNavigator typeNav = this.GetTypeElement(name);
            if (typeNav == null)
            {
                string error = string.Format("{0}: {1}", PolicyResourceManager.InvalidPolicyResourceId, name);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(error);
            }

            // A MaxOccurrences attribute on the type wins. Without one, the policy-wide default
            // applies, which is 0 when that is also absent.
            if (typeNav.MoveToAttribute(MaxOccurrencesAttribute, this.policyUri))
            {
                return typeNav.ValueAsInt;
            }

            return this.policyDefaults.MaxInstances;
        }

        /// <summary>
        /// Gets the policy doc for direct use.
        /// </summary>
        /// <value>The policy document.</value>
        internal EapXmlDocument PolicyDocument
        {
            get
            {
                return this.policyDoc;
            }
        }

        /// <summary>Gets the policy defaults. </summary>
        /// <value>The policy defaults.</value>
        internal PolicyDefaults PolicyDefaults
        {
            get
            {
                return this.policyDefaults;
            }
        }

        /// <summary>
        /// Gets the policy build.
        /// </summary>
        /// <value>The policy build.</value>
        internal XPathBuilder PolicyBuild
        {
            get
            {
                return this.policyPathBuilder;
            }
        }
    }
}
