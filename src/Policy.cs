using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.XPath;

using BusinessObjects;
using Common;
using EapXmlRepository;

namespace PolicyFramework
{
    public class Policy
    {
        #region DefaultPrefix Constant
        public const string DefaultPolicyPrefix = "policy";

        private const string InvalidPolicyName = "Policy name can not be null or empty.  Name not set.";
        private const string InvalidPolicyVersion = "Policy version can not be null or empty.  Version not set.";
        public const string InvalidPolicyType = "Requested policy type can not be found.  Policy can not be created";
        public const string ReadOnlyPolicy = "New policy can not be created without policy types.";
        public const string InvalidPolicy = "Policy is not valid and can not be opened for anything other than editing.";
        private const string InvalidPolicyInstanceRequest = "Requested resource can not have new instance created";
        private const string UnknownPolicyReference = "Policy reference not found.";
        private const string BehaviorCreateRequestError = "Behaviors can note be created.";
        private const string BehaviorDeleteRequestError = "Behaviors can note be deleted.";
        public const string InvalidType = "Invalid type for operation.";
        #endregion

        // Policy defaults...
        private PolicyDefaults policyDefaults;

        // Policy document...
        private PolicyDocumentManager docManager;

        // Policy resources...
        private PolicyResourceManager resourceManager;

        // Policy meta data...
        private PolicyVO policyVO;

        // Policy level dirty indicator...
        private bool isDirty;

        /// <summary>
        /// Policy object constructor.  Newing a policy has two choices, new/edit
        /// for createing a new from a type and read/readAndEdit for loading an
        /// existing policy from the server.
        /// </summary>
        /// <param name="policyData">Policy related data</param>
        public Policy(PolicyVO policyData)
        {
            // start with the metadata
            this.policyVO = policyData;

            // second, create / open the document
            docManager = new PolicyDocumentManager(this.policyVO);

            // now the defaults
            this.policyDefaults = docManager.PolicyDefaults;

            // and finally the resources
            resourceManager = new PolicyResourceManager(docManager, policyDefaults);

            // Only New builds a fresh document; every other state, read-only included, loads and
            // may migrate the existing document.
            switch (policyVO.PolicyMetaDataVO.PolicyState)
            {
                case PolicyState.New:
                    CreateNewPolicy();
                    break;

                default:
                    OpenExistingPolicy();
                    break;
            }
        }

        /// <summary>
        /// Creates a new policy instance - uses the type to create a policy.
        /// </summary>
        private void CreateNewPolicy()
        {
            // Create a new policy document
            policyVO.PolicyMetaDataVO.Version
                = docManager.CreateNewPolicyDocument(policyVO);

            // Create new instances for all resources _if_ they belong to the policy type
            resourceManager.CreatePolicyResourceInstances();
        }

        /// <summary>
        /// Opens an existing policy - looks up the policy by ID (policyReference) and
        /// loads it from the policy XML document.
        /// </summary>
        private void OpenExistingPolicy()
        {
            // Open the policy document
            try
            {
                docManager.OpenExistingPolicyDocument(policyVO);
                // The current version comes from the defaults that the document manager loaded. A
                // document whose version differs is migrated before the resources load, so the
                // resources are parsed in the current format.
                string docVersion = PolicyDefaultValues.CurrentPolicyVersion;
                if (!docVersion.Equals(Version))
                {
                    PolicyMigrator pm = new PolicyMigrator();
                    // Assigning Version also writes the PolicyVersion attribute into the document.
                    Version = pm.MigratePreLoad(docManager.PolicyDocument, docManager.PolicyBuild, docVersion, Version);
                }

                // load up all the resources from the document
                resourceManager.LoadPolicyResources();
            }
            catch (NullReferenceException n)
            {
                throw LocksmithPolicyException.ProcessPolicyException(n);
            }
        }

        #region Instance Creation and Management
        /// <summary>
        /// Creates an instance of a policy resource.
        /// </summary>
        /// <param name="policyReference">
        /// Reference object including:
        ///     Reference Name
        /// </param>
        public PolicyControlValue CreateNewInstance(ItemId policyReference)
        {
            // An unknown reference name returns null instead of throwing.
            PolicyControlValue pcv = null;

            // Find a policy resource type for the passed reference...
            if (resourceManager.GetTypeForResource(policyReference.Name) != PolicyResourceType.None)
            {
                // The resource manager will create the instance for us.
                PolicyResource pr = resourceManager.CreateInstance(policyReference.Name);
                pcv = pr.GetControlValue(PolicyControlValueType.Value);
            }

            return pcv;
        }

        /// <summary>
        /// Boolean function that indicates whether a specific resource (reference) belongs
        /// to a group.  Requires only the refIdentity to find the resource because the resource
        /// can only belong to a single group if it belongs to a group at all.
        /// </summary>
        /// <param name="refIdentity">
        /// Reference object including:
        ///     Reference Name
        ///     Referrence identity (id)
        /// </param>
        /// <returns>
        /// True if the referenced resource belongs to a group, false otherwise.
        /// </returns>
        public bool IsGroupMember(ItemId refIdentity)
        {
            return resourceManager.IsGroupMember(refIdentity);
        }

        public string GetGroupNameForResource(ItemId resourceId)
        {
            // This throws if the resource has no group, since DisplayName is read from the result
            // without a check.
            return (resourceManager.GetGroupForResource(resourceId).DisplayName);
        }

        /// <summary>
        /// Boolean function that indicates whether a specific feature usage belongs to the
        /// same policy group that a specific resource belongs to.  This is to support things
        /// like a control that needs to belong to a specific grouping...like the users resource.
        /// </summary>
        /// <param name="referenceId">
        /// Reference ID of a resource.
        /// </param>
        /// <param name="featureUsageReference">
        /// Feature usage object
        /// </param>
        /// <returns></returns>
        public bool IsFeatureUsageGroupMember(Guid referenceId, ItemId featureUsageReference)
        {
            bool isMember = false;
            Guid guidGroup;

            // Find the feature usage
            FeatureGroupUsage fgu = resourceManager.GetFeatureUsage(featureUsageReference);

            // Find the referenced resource
            PolicyResource pRes = resourceManager.GetResource(referenceId);

            // Resources that are not in any group return false, so they are never members.
            if (pRes.TryGroupReference(out guidGroup))
            {
                // Is thae resource in a group...
                if (guidGroup == fgu.GroupForUsage.Id)
                {
                    // The match!
                    isMember = true;
                }
            }
            
            return (isMember);
        }

        /// <summary>
        /// Deleted an instance of a policy resource that was previously creaed.
        /// </summary>
        /// <param name="reference">
        /// Reference object including:
        ///     Reference Name
        /// </param>
        public void DeleteInstance(PolicyControlValue reference)
        {
            resourceManager.DeleteResource(reference);
        }
        #endregion

        /// <summary>
        /// Gets possible choices for a resource and control type combination.
        /// </summary>
        /// <param name="reference">
        /// The reference name and type
        /// </param>
        /// <returns>
        /// A collection of ChoiceValue whose openness is determined by the choices reference.
        /// </returns>
        public ReadOnlyCollection<ChoiceValue> PossibleChoices(ItemId reference, PolicyControlValueType type)
        {
            List<PolicyResource> resList = resourceManager.GetResources(reference);
            // Only the first matching resource is asked; an empty match throws
            // ArgumentOutOfRangeException.
            return (resList[0].PossibleChoices(type));
        }

        /// When indicators are requested from the GUI or server, they are calculated from
        /// the values in hand...these functions are essentially the same as the original
        /// external policy interface.  The policy on open or save will write out the 
        /// appropriate values (for compatability), but the access values are never read
        /// again...it is all calculated.

        /// <summary>
        /// Boolean function that indicates whether a specific resource has **any** instances
        /// where the resource is active.  If the all resources that have usages are valid, 
        /// the include flags will be used, otherwise, the include flags are ignored. 
        /// </summary>
        /// <param name="itemIdentity">
        /// Reference name or feature usage name of the resource.
        /// </param>
        /// <returns>
        /// True if one or more instances of the resource is and at least one usage is valid
        /// and included.  If resource with usages is not valid, that usages is ignored.
        /// </returns>
        public bool HasActiveInstance(ItemId itemIdentity)
        {
            bool retActive = false;

            // find all resources with the requested name...
            List<PolicyResource> pRes = resourceManager.GetResources(itemIdentity);

            // find the referenced resource
            foreach (PolicyResource pr in pRes)
            {
                if (IsActiveInstance(pr.ResourceIdentity))
                {
                    retActive = true;
                    break;
                }
            }

            return retActive;
        }

        #region Is include//Active resource functions
        /// <summary>
        /// Boolean function that indicates whether a specific resource has **any** instances
        /// where the resource is included.
        /// </summary>
        /// <param name="itemIdentity">
        /// Reference name or feature usage name of the resource.
        /// </param>
        /// <returns>
        /// True if the resource is included, or, for a resource with usages, if at least
        /// one usage is included.
        /// </returns>
        public bool IsIncludedInstance(ItemId itemIdentity)
        {
            bool retIncluded = false;

            // find the referenced resource
            PolicyResource pRes = resourceManager.GetResource(itemIdentity);

            // A plain reference answers from its own flag. Only usage references look at the set
            // of usages.
            if (!itemIdentity.HasUsage)
            {
                return pRes.IsIncluded;
            }

            // find all resources with the requested name...
            List<PolicyResource> pRess = ResourcesForIncluded(itemIdentity);

            foreach (PolicyResource resource in pRess)
            {
                if (resource.IsIncluded)
                {
                    retIncluded = true;
                    break;
                }
            }

            return retIncluded;
        }

        /// <summary>
        /// Boolean function that indicates whether a specific resource has **any** instances
        /// where the resource is active.  If the all resources that have usages are valid, 
        /// the include flags will be used, otherwise, the include flags are ignored. 
        /// </summary>
        /// <param name="itemIdentity">
        /// Resource itemIdentity of the resource - the reference name must be used.
        /// </param>
        /// <returns>
        /// True if one or more instances of the resource is and at least one usage is valid
        /// and included.  If resource with usages is not valid, that usages is ignored.
        /// </returns>
        public bool IsActiveInstance(ItemId itemIdentity)
        {
            bool retActive = false;

            // find the referenced resource
            PolicyResource pRes = resourceManager.GetResource(itemIdentity);

            if (!itemIdentity.HasUsage)
            {
                return pRes.IsActive;
            }

            // For usage references an invalid resource is never active, whatever its usages say.
            if (!pRes.IsValid)
            {
                return false;
            }

            // find all resources with the requested name...
            List<PolicyResource> pRess = ResourcesForIncluded(itemIdentity);

            foreach (PolicyResource resource in pRess)
            {
                if (resource.IsActive)
                {
                    retActive = true;
                    break;
                }
            }

            return retActive;
        }

        /// <summary>
        /// Gets the list of resources located here to avoid code replication.
        /// </summary>
        /// <param name="itemIdentity"> The resource to find</param>
        /// <returns>A list of Policy Resources</returns>
        private List<PolicyResource> ResourcesForIncluded(ItemId itemIdentity)
        {
            // find the referenced resource
            PolicyResource pRes = resourceManager.GetResource(itemIdentity);

            List<PolicyResource> pRess;
            // With the Set flag, every usage tied to the resource is considered; otherwise only
            // the resource itself.
            if (itemIdentity.IsSet(ItemIdType.Set))
            {
                pRess = resourceManager.GetUsageResources(pRes, itemIdentity);
            }
            else
            {
                pRess = new List<PolicyResource>();
                pRess.Add(pRes);
            }

            return pRess;
        }

        /// <summary>
        /// Boolean function that indicates whether a specific resource is valid:
        ///     Reference Name
        /// </summary>
        /// <param name="resIdentity">
        /// Resource identity of the resource - name and Guid
        /// </param>
        /// <returns>
        /// True if the specifiec instance of the resource is valid.
        /// </returns>
        public bool IsValidInstance(ItemId resIdentity)
        {
            // find the referenced resource
            PolicyResource pRes = resourceManager.GetResource(resIdentity);

            return pRes.IsValid;
        }
        #endregion

        #region GetPolicy[Resource][Label/Group] Functions
        #region Policy Labels
        /// <summary>
        /// Finds all policy labels in the policy document and instantiates them.  Any label that is
        /// valid and included is effectively active.  If a policy label is not valid, it is ignored.
        /// </summary>
        public ReadOnlyCollection<PolicyLabel> ActivePolicyLabels
        {
            get
            {
                List<PolicyLabel> tmp = new List<PolicyLabel>();

                foreach (PolicyLabel pl in resourceManager.PolicyLabels)
                {
                    if (pl.IsActive)
                        tmp.Add(pl);
                }

                return new ReadOnlyCollection<PolicyLabel>(tmp);
            }
        }

        /// <summary>
        /// Finds all policy labels in the policy document and instantiates them.  Any label that is
        /// valid and included is effectively active.  If a policy label is not valid, it is ignored.
        /// </summary>
        public ReadOnlyCollection<PolicyLabel> PolicyLabels
        {
            // This wraps the resource manager's list without copying it, so later changes to that
            // list appear in the returned collection.
            get { return new ReadOnlyCollection<PolicyLabel>(resourceManager.PolicyLabels); }
        }

        /// <summary>
        /// Gets the PolicyLabel instance specified for consumption.
        /// </summary>
        /// <param name="plIdentity">The policy label ID</param>
        /// <returns>The policy label for the specified ID, or null if unresolved</returns>
        public PolicyLabel GetPolicyLabelInstance(ItemId plIdentity)
        {
            return resourceManager.GetPolicyLabel(plIdentity);
        }
        #endregion

        /// <summary>
        /// Used to determine if a reference is really a policy reference.
        /// </summary>
        /// <param name="referenceName">
        /// The name of the reqeusted reference.
        /// </param>
        /// <returns>
        /// True if a policy reference, false otherwise.
        /// </returns>
        public bool IsPolicyReference(string referenceName)
        {
            PolicyResourceType type;
            // True only if the name is a known reference name; the type that is found is
            // discarded.
            bool containsKey = resourceManager.ReferenceTypeByName.TryGetValue(referenceName, out type);
            return (containsKey);
        }

        /// <summary>
        /// Gets the instances of the control (value, include, valid, active, etc.) based
        /// on pseudo IDs (Name and unique numeric).
        /// 
        /// Used primarily by the server to optimize stub returns.
        /// </summary>
        /// <param name="polIdentity">
        /// Reference object, a pseudo ID (item identity) consisting of a:
        ///     Reference Name
        /// </param>
        /// <param name="type">
        /// The type of control value being requested.
        /// </param>
        /// <returns>
        /// A collection of policy control values.  If no instance is found the collection
        /// is empty.
        /// </returns>
        public List<PolicyControlValue> GetControlValues(ItemId polIdentity, PolicyControlValueType type)
        {
            PolicyControlValue pcv;
            List<ItemId> systemIds;
            List<PolicyControlValue> pcvs = new List<PolicyControlValue>();

            List<PolicyResource> polRes = resourceManager.GetResources(polIdentity, out systemIds);
            for (int x = 0; x < polRes.Count; x++)
            {
                // get reference and create PCV
                pcv = polRes[x].GetControlValue(type);
                // Identities are paired by index, so GetResources must return systemIds in the
                // same order and count as the resources.
                pcv.ControlValueIdentity = systemIds[x];
                pcvs.Add(pcv);
            }

            return pcvs;
        }

        /// <summary>
        /// Gets a control value based on a "policy reference" - supports both labels and
        /// feature usages.  If a group (label or usage) is specified, the include and active
        /// flags have to be set on the specification.  NOTE:  Group specification takes
        /// a group name, **not** a group unique ID.  A group specification of Guid.Empty will
        /// fail with an exception.
        /// </summary>
        /// <param name="id">
        /// Resource group, the unique identifier (ID) for the resource itself or
        /// the resource in a group context (according to the source of the reference name).
        /// 
        /// A resource required to be a member of a group is indicated by specifying a group
        /// in the reference.
        /// </param>
        /// <param name="type">
        /// The type of policy value requested (value, severity, etc.)
        /// </param>
        /// <returns>
        /// A control value of the type requested based on the ID specified.
        /// </returns>
        public PolicyControlValue GetControlValue(ItemId id, PolicyControlValueType type)
        {
            PolicyControlValue pcv;
            // Include and Active are computed across instances and usages, not read from a single
            // resource.
            if (type == PolicyControlValueType.Active || type == PolicyControlValueType.Include)
            {
                pcv = new PolicyControlValue(id, type);
                if (type == PolicyControlValueType.Include)
                {
                    pcv.SetValue(IsIncludedInstance(id));
                }
                else
                {
                    pcv.SetValue(IsActiveInstance(id));
                }
            }
            else
            {
                // find the referenced resource
                PolicyResource pRes = resourceManager.GetResource(id);

                pcv = pRes.GetControlValue(type);
            }

            // inject the ItemId into the control value
            pcv.ControlValueIdentity = id;
            return pcv;
        }

        /// <summary>
        /// Gets the usages for a specific resource.
        /// </summary>
        /// <param name="referenceId">
        /// The guid of the resource being consumed.
        /// </param>
        /// <returns>
        /// Returns a list of item ids of the active Feature Usages.
        /// </returns>
        public List<ItemId> GetActiveFeatureUsagesForReference(Guid referenceId)
        {
            // GetGroup for this reference, then get all the list of guids for the active usages
            PolicyResource pRes = resourceManager.GetResource(referenceId);

            Guid guidGroup;
            if (pRes.TryGroupReference(out guidGroup))
            {
                return resourceManager.GetActiveUsagesForGroup(guidGroup);
            }

            return new List<ItemId>();
        }

        /// <summary>
        /// Used to rename a group.
        /// </summary>
        /// <param name="pcv">
        /// New name for the group
        /// </param>
        /// <returns>Feature usages of the renamed group as policy control values</returns>
        public List<PolicyControlValue> RenameGroup(PolicyControlValue pcv)
        {
            // The group is found by UniqueId, but its usages are then found by the Name in the
            // same control value, so both must refer to the same group.
            PolicyLabelGroup pg = resourceManager.GetPolicyLabelGroup(pcv.ControlValueIdentity.UniqueId);
            pg.RenameGroup(pcv);
            return GetFeatureUsagesForGroup(pcv);
        }

        public List<PolicyControlValue> GetFeatureUsagesForGroup(PolicyControlValue pcv)
        {

            return resourceManager.GetUsageValuesUsingGroupType(pcv.ControlValueIdentity.Name);
        }

        /// <summary>
        /// Indicates whether a group is active - based on at least one resource with
        /// the group name being active.
        /// </summary>
        /// <param name="groupName"></param>
        /// <returns></returns>
        public bool GroupIsActive(string groupName)
        {
            bool retActive = false;

            // find all resources with the requested name...
            List<PolicyResource> pRess = resourceManager.GetResources(groupName);
            foreach (PolicyResource resource in pRess)
            {
                if (resource.IsActive)
                {
                    retActive = true;
                    break;
                }
            }

            return retActive;
        }

        /// <summary>
        /// Used to determine if a policy reference is a Group.
        /// </summary>
        /// <param name="polRef">
        /// The group name.
        /// </param>
        /// <returns>
        /// True if the name is a group, false otherwise.
        /// </returns>
        public bool IsGroupReference(string polRef)
        {
            PolicyResourceType prt = resourceManager.GetTypeForResource(polRef);

            if (prt == PolicyResourceType.PolicyLabelGroup)
                return true;

            return false;
        }
        #endregion

        #region Get/Set policy methods

        /// <summary>
        /// Provides access to defaults information for the current policy
        /// </summary>
        public PolicyDefaults PolicyDefaultValues
        {
            get { return policyDefaults; }
        }

        /// <summary>
        /// Used to set policy values - must have recent structures in place due to Finalize call...
        /// </summary>
        /// <param name="val">
        /// Set a pocily value
        /// </param>
        /// <returns>
        /// A List of control values that changed because of the set.  This list
        /// is adjusted for things like set valid/included - when a resource turns
        /// into a feature usage in a group, resources that currently overlap with
        /// include/valid settings.
        /// </returns>
        public List<PolicyControlValue> SetPolicyValue(PolicyControlValue val)
        {

            return resourceManager.Set(val);
        }

        /// <summary>
        /// Used to save changes made to the control value
        /// </summary>
        /// <param name="val"> Policy Value </param>
        public void FinalizePolicyValue(PolicyControlValue val)
        {
            resourceManager.Finalize(val);
        }

        /// <summary>
        /// Used to revert a policy value to the value originally loaded
        /// </summary>
        /// <param name="val"></param>
        public void RevertPolicyValue(PolicyControlValue val)
        {
            resourceManager.Revert(val);
        }
        #endregion

        #region Convenience Methods
        /// <summary>
        /// Conveience function - wrapper around the resource manager dirty method - but it is
        /// more than that in that we also reset the dirty flag on the policy object...
        /// </summary>
        protected void ClearDirty()
        {
            // The resource flags are cleared together with the policy flag; clearing only one
            // leaves IsDirty true.
            resourceManager.ClearDirty();
            isDirty = false;
        }

        /// <summary>
        /// Indicates state is new of read... this does NOT include the modified state (is
        /// edit) state (editing a policy that has not been saved vs editing a policy that
        /// was created/saved.).
        /// </summary>
        /// <param name="newState">
        /// The new policy state.
        /// </param>
        public void UpdatePolicyState(PolicyState newState)
        {
            if (policyVO.PolicyMetaDataVO.PolicyState != newState)
            {
                policyVO.PolicyMetaDataVO.PolicyState = newState;
                isDirty = true;
            }
        }
        #endregion

        #region Policy Metatdata Properties
        /// <summary>
        /// Used to determine whether the policy is dirty and needs to be pushed to the server for 
        /// storage.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                // A read-only policy reports clean even when flags are set, so it is never offered
                // for saving.
                if (this.policyVO.PolicyMetaDataVO.IsReadOnly)
                    return false;	// a readonly policy never needs to be saved

                // check resources as well as the policy document level
                if (resourceManager.IsDirty || resourceManager.IsModified || isDirty)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Gets the policy xml as string.
        /// </summary>
        public string PolicyXml
        {
            get { return PolicyDoc.DocumentElement.OuterXml; }
        }

        public EapXmlDocument PolicyDoc
        {
            get
            {
                return docManager.PolicyDocument;
            }
        }
        #region MetaData Access
        /// <summary>
        /// Used to get/set the name of the policy.
        /// </summary>
        public string PolicyName
        {
            get { return policyVO.PolicyMetaDataVO.Name; }
            set
            {
                // Null or empty names are logged and throw; the stored name is then unchanged.
                if (value == null || value.Length == 0)
                {
                    throw LocksmithPolicyException.CreateAndProcessPolicyException(InvalidPolicyName);
                }
                policyVO.PolicyMetaDataVO.Name = value;
            }
        }

        /// <summary>
        /// accessor for the server name.
        /// </summary>
        public string ServerName
        {
            get { return policyVO.PolicyMetaDataVO.ServerRefVO.ServerName; }
        }

        /// <summary>
        /// Gets the unique ID of the policy.
        /// </summary>
        public Guid PolicyID
        {
            get { return policyVO.PolicyMetaDataVO.ID; }
        }

        /// <summary>
        /// Gets the ID of the policy set.
        /// </summary>
        public string PolicySetId
        {
            get { return policyVO.PolicyMetaDataVO.PolicySetId; }
        }

        /// <summary>
        /// The version.
        /// </summary>
        public string Version
        {
            get { return policyVO.PolicyMetaDataVO.Version; }
            set
            {
                if (value == null || value.Length == 0)
                {
                    throw LocksmithPolicyException.CreateAndProcessPolicyException(InvalidPolicyVersion);
                }
                policyVO.PolicyMetaDataVO.Version = value;

                // and write it to the policy doc...
                XPathNavigator nav = PolicyDoc.DocumentElement.CreateNavigator();
                // The attribute is written only when the default prefix maps to a namespace and
                // the attribute already exists; otherwise only the metadata changes.
                string policyNamespace = PolicyDoc.NsMgr.LookupNamespace(PolicyDoc.DefaultPrefix);
                if (!String.IsNullOrEmpty(policyNamespace) && nav.MoveToAttribute(PolicyDocumentManager.PolicyVersionAttribute, policyNamespace))
                {
                    nav.SetValue(value);
                }
            }
        }

        /// <summary>
        /// Gets the policy meta data VO so that it can be set back into the operator.
        /// </summary>
        public PolicyVO PolicyVO
        {
            get { return policyVO; }
            set
            {
                // The document and resource managers keep using the document built from the
                // earlier metadata.
                policyVO = value;
            }
        }

        #endregion
        #endregion
    }
}
