using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using Common;

namespace PolicyFramework
{
    // ----------------------------------------------------------------------------------
    // The PolicyResourceManager is a big container of all the policy resources in the
    // policy document.  Its primary functionality is to organize the policy labels in a
    // collection so that it is easy to find one based upon the name and to resolve references
    // from one resource to another.
    //
    // PolicyLabels vs PolicyResources
    // Although PolicyLabels and PolicyResources are almost the same in theory, in practice
    // all policy labels are also resources, but not all resources are policy labels. 
    // The overall flow of the policy manager creates policy labels as FlleElement classes
    // based off of parsing the XML, then these policy labels are converted to PolicyResource
    // classes.  All further manipulation of the labels is done through the resource class,
    // not the filelabel class.
    //
    // Resource Types
    // PolicyLabels map to all of the various labels: single labels, labels in a group, 
    // labels used in feature group usages, and the actual policy label group and feature
    // group usage themselves.  The use of all of these string mappings are collected and
    // centralized in the PolicyResourceManager
    //
    // Setting of control values
    // To keep track of all the resources that have been modified we use a list of resources
    // that need to be written in the policy editor.  This list contains a unique id that
    // points back to the resource stored in the indexing structures.
    //
    // ----------------------------------------------------------------------------------
    public class PolicyResourceManager
    {
        Dictionary<Guid, PolicyResource> indexedResourcesById = new Dictionary<Guid,PolicyResource>();
        Dictionary<String, List<PolicyResource>> indexedResourcesByName = new Dictionary<String, List<PolicyResource>>();
        Dictionary<Guid, FeatureGroupUsage> indexedFeatureUsagesById = new Dictionary<Guid, FeatureGroupUsage>();
        Dictionary<Guid, PolicyLabelGroup> indexedGroupsById = new Dictionary<Guid, PolicyLabelGroup>();
        Dictionary<String, PolicyResourceType> referenceTypeByName = new Dictionary<String, PolicyResourceType>();
        Dictionary<Guid, PolicyResourceType> referenceTypeById = new Dictionary<Guid, PolicyResourceType>();
        List<Guid> dirtyList;
        List<Guid> modifiedList;
        PolicyDefaults polDefaults;
        PolicyDocumentManager docManager;

        public const string InvalidIdentityItem = "Invalid identity item";
        public const string InvalidRequestForResourceType = "Invalid request for resource type";
        public const string InvalidPolicyResourceName = "Requested resource does not exist in policy";
        public const string InvalidPolicyResourceId = "Requested label resource does not exist in policy";
        public const string InvalidPolicyResourceType = "Requested label resource type does not exist in policy";
        public const string DuplicateResourceError = "Duplicate resource id's found in policy.  Can't resolve reference";
        public const string InstanceRequestExceedsMax = "Max instances  of resource exceeded.  Resource can not be created";
        public const string ValueNotFound = "Value not found for resource";
        private const string MaxResourcesExceededError = "The maximum number of resources has been exceeded.  New resource can not be created.";


        //--------------------------------------------------------------------------------------
        // Constructor
        //--------------------------------------------------------------------------------------
        internal PolicyResourceManager(PolicyDocumentManager docMan, PolicyDefaults polDefs)
        {
            this.polDefaults = polDefs;
            this.docManager = docMan;
            dirtyList = new List<Guid>();
            modifiedList = new List<Guid>();
            // Load in the mapping of reference types for the policy labels
            this.referenceTypeByName = docMan.CreatePolicyTypeIndex();
        }


        // --------------------    Getting Resource Type ---------------------

        //--------------------------------------------------------------------------------------
        // This is where the resource type is being assigned, and it's being looked up from a 
        // hidden names space.   The identification of the type being returned genericly as a
        // PolicyLabel class may need to be satisfied from references that contain the resource
        // type.
        //--------------------------------------------------------------------------------------
        internal PolicyResourceType GetTypeForResource(String name)
        {
            // A name not in the type index is checked against the document manager's own types
            // before being reported as None.
            PolicyResourceType restype;
            if (!ReferenceTypeByName.TryGetValue(name, out restype))
            {
                // It wasn't in the index, see if they are internal resources
                restype = docManager.GetResourceType(name);
                // It still wasn't found, let's return it as not found
                if (restype == PolicyResourceType.None)
                {
                    // Unknown names only produce a debug log; callers get None and decide whether
                    // that is an error.
                    restype = PolicyResourceType.None;
                    String theErr = String.Format("{0}: {1}", InvalidPolicyResourceName, name);
                    LocksmithLog.DataLogger.Debug(theErr);
                }
            }
            return restype;
        }


        // --------------------    Getting Resource Type ---------------------

        //--------------------------------------------------------------------------------------
        // Function: GetPolicyLabel
        //
        //--------------------------------------------------------------------------------------
        internal PolicyLabel GetPolicyLabel(String labelName)
        {
            PolicyLabel theresult;
            if (!TryPolicyLabel(GetResource(labelName), out theresult))
            {
                ThrowInvalidResourceException(labelName, "not a policy label");
            }
            return theresult;
        }

        internal PolicyLabel GetPolicyLabel(ItemId polLab)
        {
            PolicyLabel theresult;
            if (!TryPolicyLabel(GetResource(polLab), out theresult))
            {
                ThrowInvalidResourceException(polLab.Name, "not a policy label");
            }
            return theresult;
        }

        internal PolicyLabel GetPolicyLabel(Guid labelId)
        {
            PolicyLabel theresult;
            if (!TryPolicyLabel(GetResource(labelId), out theresult))
            {
                ThrowInvalidResourceException(labelId.ToString(), "not a policy label");
            }
            return theresult;
        }

        internal bool TryPolicyLabel(PolicyResource res, out PolicyLabel retLabel)
        {
            // A null resource yields false here rather than an exception.
            retLabel = res as PolicyLabel;
            if (retLabel != null)
            {
                return true;
            }
            return false;
        }


        // --------------------    Get Policy Label Group ---------------------

        //--------------------------------------------------------------------------------------
        // Function: GetPolicyLabelGroup
        //--------------------------------------------------------------------------------------
        internal PolicyLabelGroup GetPolicyLabelGroup(ItemId grpIdentity)
        {
            PolicyLabelGroup thegroup;
            if (!TryPolicyLabelGroup(GetResource(grpIdentity), out thegroup))
            {
                ThrowInvalidResourceException(grpIdentity.Name, "not a policy label group");
            }
            return thegroup;
        }

        internal PolicyLabelGroup GetPolicyLabelGroup(Guid grpId)
        {
            PolicyLabelGroup thegroup;
            if (!TryPolicyLabelGroup(GetResource(grpId), out thegroup))
            {
                ThrowInvalidResourceException(grpId.ToString(), "not a policy label group");
            }
            return thegroup;
        }

        private bool TryPolicyLabelGroup(PolicyResource res, out PolicyLabelGroup retGroup)
        {
            retGroup = res as PolicyLabelGroup;
            if (retGroup != null)
            {
                return true;
            }
            return false;
        }

        //--------------------------------------------------------------------------------------
        // Function: GetFeatureUsage
        //--------------------------------------------------------------------------------------
        internal FeatureGroupUsage GetFeatureUsage(Guid fguId)
        {
            FeatureGroupUsage fgu;
            if (!TryFeatureGroupUsage(GetResource(fguId), out fgu))
            {
                ThrowInvalidResourceException(fguId.ToString(), "not a feature group usage");
            }
            return fgu;
        }

        internal FeatureGroupUsage GetFeatureUsage(String fguName)
        {
            FeatureGroupUsage fgu;
            if (!TryFeatureGroupUsage(GetResource(fguName), out fgu))
            {
                ThrowInvalidResourceException(fguName, "not a feature group usage");
            }
            return fgu;
        }

        //--------------------------------------------------------------------------------------
        // Function: GetFeatureUsage
        //
        // This is for special uses of the policy labels.   We use it sometimes for things
        // such as the destructive file agent to get a reference to controls for a given
        // using some of the cafe core framework.   This allows to build messages and provide
        // the correct identity, this is a case where we need the full item id to maintain 
        // the full path of the feature group.
        //--------------------------------------------------------------------------------------
        internal FeatureGroupUsage GetFeatureUsage(ItemId fguIdentity)
        {
            FeatureGroupUsage fgu;
            if (!TryFeatureGroupUsage(GetResource(fguIdentity), out fgu))
            {
                ThrowInvalidResourceException(fguIdentity.Name, "not a feature group usage");
            }
            return fgu;
        }

        private bool TryFeatureGroupUsage(PolicyResource res, out FeatureGroupUsage retUsage)
        {
            retUsage = res as FeatureGroupUsage;
            if (retUsage != null)
            {
                return true;
            }
            return false;
        }


        // ------------------------  Item by ID -------------------------

        //--------------------------------------------------------------------------------------
        // Function: ThrowInvalidResourceException(String resName, String errorString)
        //
        // Summary: Generic method to throw an exception with a consistent error message.
        // Parameters:  Identity of resource, specific error
        //--------------------------------------------------------------------------------------
        void ThrowInvalidResourceException(String resName, String errorString)
        {
            // Produces text such as "Requested label resource does not exist in policy: name.  not
            // a policy label."
            String theErr = String.Format("{0}: {1}.  {2}.", InvalidPolicyResourceId, resName, errorString);
            throw LocksmithPolicyException.CreateAndProcessPolicyException(theErr);
        }


        // ------------------------  Item by ID -------------------------
        //--------------------------------------------------------------------------------------
        // Function: GetResource
        //
        // Summary: Returns the policy label from a collection of results based on the position.
        // Parameters:  resourceId, label name, or label identity
        //--------------------------------------------------------------------------------------
        internal PolicyResource GetResource(Guid referenceId)
        {
            PolicyResource theLabel;
            if (!indexedResourcesById.TryGetValue(referenceId, out theLabel))
            {
                String theErr = String.Format("{0}: {1}", InvalidPolicyResourceId, referenceId);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(theErr);
            }
            return theLabel;
        }

        internal PolicyResource GetResource(String resourceName)
        {
            List<PolicyResource> theResults = GetResources(resourceName);
            // Only a single match is accepted; two or more instances of one name cannot be
            // resolved by name alone and need an id or index.
            if (theResults.Count > 1)
            {
                String theErr;
                theErr = String.Format("{0}: {1}", DuplicateResourceError, resourceName);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(theErr);
            }
            // An existing but emptied name list, which can be left behind after removals, reaches
            // this indexer with no element and throws.
            return theResults[0];
        }

        //--------------------------------------------------------------------------------------
        // Function: GetResources
        //
        // Summary: The method to pull all of the labels from the collection in one shot.  This
        //		the list is unordered
        // Parameters:  The name of the policy label.
        //--------------------------------------------------------------------------------------
        internal List<PolicyResource> GetResources(String labelName)
        {
            List<PolicyResource> reslist;
            // A name with no entry is not an error here: a missing name triggers creation of its
            // instances and a second lookup, so callers always receive the list built for that
            // name.
            Boolean hasResource = indexedResourcesByName.TryGetValue(labelName, out reslist);
            if (!hasResource)
            {
                //  It has not yet been initialized, so we must create an instance
                // and make sure it is tagged with the default state.
                CreateInstanceForMissingResource(labelName);
                // Now that we've created it, we should be able to find it,  so attempt to get the resource again.
                hasResource = indexedResourcesByName.TryGetValue(labelName, out reslist);
            }

            return reslist;
        }


        //--------------------------------------------------------------------------------------
        // Function: CreateInstanceForMissingResource
        //--------------------------------------------------------------------------------------
        internal List<PolicyResource> CreateInstanceForMissingResource(String resourceName)
        {
            List<PolicyResource> resCol;
            ItemId resId = new ItemId(resourceName, ResourceType.PolicyLabel);
            PolicyResourceType restype;

            // The name must be a known type before any instance is asked for; the document manager
            // is not consulted for unknown names.
            if (!ReferenceTypeByName.TryGetValue(resourceName, out restype))
            {
                String theErr = String.Format("{0}: {1}", InvalidPolicyResourceName, resourceName);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(theErr);
            }

            resCol = docManager.CreateMissingInstances(resourceName, this);
            foreach (PolicyResource res in resCol)
            {
                // Each created instance is indexed and then marked dirty so that it is written on
                // the next save.
                this.AddPolicyResource(res);
                this.SetDirty(res.Id);
            }
            return resCol;
        }


        //--------------------------------------------------------------------------------------
        // Function: IsGroupMember
        //--------------------------------------------------------------------------------------
        public Boolean IsGroupMember(ItemId refIdentity)
        {
            Boolean theResult = false;
            PolicyLabel thelabel;
            List<PolicyResource> reslist = GetResources(refIdentity);
            // An empty result is possible only for a name whose instances were all removed, and
            // then this reports false.
            if (reslist.Count > 0)
            {
                if (TryPolicyLabel(reslist[0], out thelabel))
                {
                    return thelabel.IsGroupMember;
                }
            }
            return theResult;
        }


        // ----------------------- Loading Policy Resources  ----------------------------


        //--------------------------------------------------------------------------------------
        // Function: AddPolicyResource
        //--------------------------------------------------------------------------------------
        private void AddPolicyResource(PolicyResource resource)
        {
            List<PolicyResource> reslist;
            // Resources whose names resolve to no type are dropped silently and never appear in
            // any index.
            PolicyResourceType thetype = GetTypeForResource(resource.Name);
            if (thetype == PolicyResourceType.None)
            {
                // It's not a valid type, don't register it.
                return;
            }

            try
            {
                // The id check comes first so a duplicate id fails before anything is added to the
                // name list, keeping the indexes in step.
                if (indexedResourcesById.ContainsKey(resource.Id))
                {
                    String thename = resource.Name;
                    String theErr = String.Format("{0}: {1}", DuplicateResourceError, thename);
                    throw LocksmithPolicyException.CreateAndProcessPolicyException(theErr);
                }

                //  Is the reference already recorded in the collection.
                if (!indexedResourcesByName.ContainsKey(resource.Name))
                {
                    reslist = new List<PolicyResource>();
                    indexedResourcesByName.Add(resource.Name, reslist);
                }
                else
                {
                    indexedResourcesByName.TryGetValue(resource.Name, out reslist);
                }
                reslist.Add(resource);

                // Add the resource to the id list
                indexedResourcesById.Add(resource.Id, resource);
                // The id and type maps are filled together; the type map is what PolicyLabels
                // enumerates.
                ReferenceTypeById.Add(resource.Id, thetype);

                if (thetype == PolicyResourceType.FeatureGroupUsage)
                {
                    indexedFeatureUsagesById.Add(resource.Id, resource as FeatureGroupUsage);
                }
                else if (thetype == PolicyResourceType.PolicyLabelGroup)
                {
                    indexedGroupsById.Add(resource.Id, resource as PolicyLabelGroup);
                }
            }
            catch (ArgumentException ae)
            {
                throw LocksmithPolicyException.ProcessPolicyException(ae);
            }
        }


        //--------------------------------------------------------------------------------------
        // Function: LoadPolicyResources
        // Summary: Load in the policy resources from the existing document.
        //--------------------------------------------------------------------------------------
        internal void LoadPolicyResources()
        {
            // Labels are indexed before groups and groups before usages, in that order.
            foreach (PolicyLabel thelabel in docManager.CreateFromDocumentPolicyLabels(this))
            {
                AddPolicyResource(thelabel);
            }
            foreach (PolicyLabelGroup grp in docManager.CreateFromDocumentPolicyLabelGroups(this))
            {
                AddPolicyResource(grp);
            }
            foreach (FeatureGroupUsage fgu in docManager.CreateFromDocumentFeatureGroupUsages(this))
            {
                AddPolicyResource(fgu);
            }
        }


        //--------------------------------------------------------------------------------------
        // Function: CreatePolicyResourceInstances
        // Summary: Load in the policy resources from the embedded schema type template
        //--------------------------------------------------------------------------------------
        internal void CreatePolicyResourceInstances()
        {
            foreach (PolicyLabel thelabel in docManager.CreateFromTypePolicyLabels(this))
            {
                AddPolicyResource(thelabel);
            }
            foreach (PolicyLabelGroup grp in docManager.CreateFromTypePolicyLabelGroups(this))
            {
                AddPolicyResource(grp);
            }
            foreach (FeatureGroupUsage fgu in docManager.CreateFromTypeFeatureGroupUsages(this))
            {
                AddPolicyResource(fgu);
            }
        }


        //--------------------------------------------------------------------------------------
        // Function: CreateInstance
        // Summary: For resources that have a maximum instance allowed (notificationtests),
        // verify that we are allowed to create an instance.  If we are within bounds, create
        // the instance.
        //--------------------------------------------------------------------------------------
        internal PolicyResource CreateInstance(String name)
        {
            // Check against the max instances allowed for this resource
            int max = docManager.MaxInstancesForType(name);
            // The new instance is counted before it exists, so with max 3 and 3 already indexed, 3
            // + 1 > 3 refuses the fourth. A max of 0 refuses every request.
            if (NumberInstances(name) + 1 > max)
            {
                throw LocksmithPolicyException.CreateAndProcessPolicyException(PolicyResourceManager.InstanceRequestExceedsMax);
            }
            return InitializeNewInstance(name);
        }

        //--------------------------------------------------------------------------------------
        // Function: NumberInstances
        // Summary: Returns the number of instances currently in the indexed name collection.
        //--------------------------------------------------------------------------------------
        int NumberInstances(String name)
        {
            List<PolicyResource> reslist;
            if (indexedResourcesByName.TryGetValue(name, out reslist))
            {
                return reslist.Count;
            }
            return 0;
        }


        //--------------------------------------------------------------------------------------
        // Function: SetDirty
        //--------------------------------------------------------------------------------------
        internal void SetDirty(Guid resourceId)
        {
            // The list stays free of duplicates so each id is saved once.
            if (!dirtyList.Contains(resourceId))
            {
                dirtyList.Add(resourceId);
            }
            // Marking a resource dirty also drops it from the modified list when the resource
            // reports no pending changes.
            RemoveModified(resourceId);
        }

        //--------------------------------------------------------------------------------------
        // Function: RemoveModified
        //--------------------------------------------------------------------------------------
        internal void RemoveModified(Guid resourceId)
        {
            // If the resource is not modified anymore, remove it from the list.
            if (modifiedList.Contains(resourceId) && !GetResource(resourceId).IsModified)
            {
                modifiedList.Remove(resourceId);
            }
        }

        //--------------------------------------------------------------------------------------
        // Function: AddModified
        //--------------------------------------------------------------------------------------
        internal void AddModified(Guid resourceId)
        {
            if (!modifiedList.Contains(resourceId))
            {
                modifiedList.Add(resourceId);
            }
        }

        /// <summary>
        /// Notify the resource that it can replace its persisted settings with its
        /// transient ones.
        /// </summary>
        /// <param name="val">Guid can be on local resource, not a document one</param>
        internal void Finalize(PolicyControlValue val)
        {
            // The identity is resolved through the ItemId path, which may fill in the missing name
            // or id on the passed identity.
            PolicyResource res = GetResource(val.ControlValueIdentity);
            res.Finalize(val);
            //  Add the resource to the list of things that need to be saved
            SetDirty(res.Id);
        }

        //--------------------------------------------------------------------------------------
        // Function: Revert
        // Summary: For the policy editor, revert will look to the source XmlNode values and
        // replace the current transient values with the ones from the document.
        //--------------------------------------------------------------------------------------
        internal void Revert(PolicyControlValue val)
        {
            PolicyResource res = GetResource(val.ControlValueIdentity);
            res.Revert(val);
            // Reverting leaves the dirty list untouched; only the modified entry is dropped, and
            // only once the resource reports itself unmodified.
            RemoveModified(res.Id);
        }

        //--------------------------------------------------------------------------------------
        // Function: ClearDirty
        //--------------------------------------------------------------------------------------
        internal void ClearDirty()
        {
            // This should only be called after the document has been flushed to disk, so we
            // just clear out the resources from the dirty list.
            dirtyList.Clear();
            modifiedList.Clear();
        }


        //--------------------------------------------------------------------------------------
        // Function: DeleteResource
        // Summary: Delete resource will remove a resource from several list that are not maintained
        // and therefor able to be tracked in the policy label itself.
        //--------------------------------------------------------------------------------------
        internal void DeleteResource(PolicyControlValue pcv)
        {
            // Get the type of resource and delete appropriately
            PolicyResource pr = GetResource(pcv.ControlValueIdentity);
            // Groups and usages are checked before falling back, because each needs cleanup of the
            // other's references.
            if (pr is PolicyLabelGroup)
            {
                DeletePolicyLabelGroup(pr as PolicyLabelGroup, pcv);
            }
            else if (pr is FeatureGroupUsage)
            {
                DeleteFeatureGroupUsage(pr as FeatureGroupUsage, pcv);
            }
            else
            {
                DeleteSimpleResource(pcv.ControlValueIdentity.UniqueId);
            }
        }

        //--------------------------------------------------------------------------------------
        // Function: DeleteFeatureGroupUsage
        /// <summary>
        /// Delete a feature group usage and update reference
        /// </summary>
        /// <param name="fgu"></param>
        //--------------------------------------------------------------------------------------
        void DeleteFeatureGroupUsage(FeatureGroupUsage fgu, PolicyControlValue pcv)
        {
            // The group's usage reference is removed before the usage leaves the index, while the
            // group is still reachable through it.
            fgu.GroupForUsage.RemoveUsageRef(fgu.Id);
            DeleteSimpleResource(fgu.Id);
        }

        //--------------------------------------------------------------------------------------
        // Function: DeletePolicyLabelGroup
        /// <summary>
        /// Deleting a policy group will remove the group, and also delete any usages that are
        /// mapping to that group.
        /// </summary>
        /// <param name="gl"></param>
        //--------------------------------------------------------------------------------------
        void DeletePolicyLabelGroup(PolicyLabelGroup gl, PolicyControlValue pcv)
        {
            // Delete the policy labels used in the group, and unregister the group
            RemoveMemberLabels(gl);
            // The last group of its name is replaced first, so that its usages have a group to move to
            if (GetResources(gl.Name).Count == 1) InitializeNewInstance(gl.Name);
            // First remove all references to the group, then remove the actual group
            RemoveUsageReferences(pcv);
            DeleteSimpleResource(gl.Id);
        }

        //--------------------------------------------------------------------------------------
        // Function: RemoveMemberLabels
        /// <summary>
        /// This removes the policy labels contained in a group, as groups can not be shared.
        /// </summary>
        //--------------------------------------------------------------------------------------
        internal void RemoveMemberLabels(PolicyLabelGroup grp)
        {
            // Each member is unindexed and its XML deleted; members are not replaced by new
            // instances.
            foreach (PolicyLabel l in grp.PolicyGroupMembers)
            {
                RemoveResourceReferences(l.Id);
            }
        }


        //--------------------------------------------------------------------------------------
        // Function: DeleteSimpleResource
        // Summary: This is used for policy labels, and also feature group usages, which can
        // both be deleted without any further cleanup.
        //--------------------------------------------------------------------------------------
        internal void DeleteSimpleResource(Guid resourceId)
        {
            // The resource is fetched before unregistering so its name is still available
            // afterwards.
            PolicyResource pl = GetResource(resourceId);
            // Unregister the resource from the index
            RemoveResourceReferences(resourceId);

            //  Verify there are more instances of the same label still available.  If not,  we need to 
            // create a new one.
            List<PolicyResource> thelabcol = GetResources(pl.Name);
            if (thelabcol.Count == 0)
            {
                this.CreateInstance(pl.Name);
            }
        }


        //--------------------------------------------------------------------------------------
        // Function: RemoveResourceReferences
        // Summary: Remove all other references to the resource so that is not able to be found at
        // all.
        //--------------------------------------------------------------------------------------
        internal void RemoveResourceReferences(Guid resourceId)
        {
            // Throws for an unknown id, so a resource can be removed only once.
            PolicyResource pr = GetResource(resourceId);
            // Remove the policylabel from the label collection
            indexedResourcesById.Remove(pr.Id);

            // A resource is in at most one of the usage and group maps, matching how
            // AddPolicyResource filled them.
            if (indexedFeatureUsagesById.ContainsKey(pr.Id))
            {
                indexedFeatureUsagesById.Remove(pr.Id);
            }
            else if (indexedGroupsById.ContainsKey(pr.Id))
            {
                indexedGroupsById.Remove(pr.Id);
            }

            // Remove the reference from the by name list
            List<PolicyResource> theLabs = GetResources(pr.Name);
            theLabs.Remove(pr);
            // Make sure the label is not part of the type list
            referenceTypeById.Remove(resourceId);
            // The XML is removed last, after every index has dropped the resource.
            pr.DeleteXmlFromPolicyDocument();
        }


        internal List<PolicyControlValue> Set(PolicyControlValue val)
        {
            List<PolicyControlValue> theRestrictions;
            // Pass the control value from the view down to the resource they're looking for and
            // setting.  Get the resource from the index first, then set it.
            PolicyResource pr = GetResource(val.ControlValueIdentity);
            // The restrictions returned by the resource are passed back unchanged to the caller.
            theRestrictions = pr.Set(val);
            // Add the resource to the list of things that need to be saved
            AddModified(pr.Id);
            return theRestrictions;
        }

        //--------------------------------------------------------------------------------------
        /// Get label memberes for group returns all members a group with a given name.
        /// Summary: This should only be called on PolicyLabelGroups.  The groups include members
        /// that are instantiated from the document, but they include members that don't have
        /// a group reference, in other words they are not valid members of the group, so we have
        /// to double-check this specific condition.
        /// <returns>The list of label group members.</returns>
        //--------------------------------------------------------------------------------------
        internal List<PolicyControlValue> GetUsageValuesUsingGroupType(String grpName)
        {
            List<PolicyControlValue> theValues = new List<PolicyControlValue>();
            // Go through the list of groups, take the group and find the group member that matches
            // identity requested.
            foreach (KeyValuePair<Guid, FeatureGroupUsage> pair in indexedFeatureUsagesById)
            {
                if (pair.Value.GroupForUsage.Name.Equals(grpName))
                {
                    theValues.Add(pair.Value.GetControlValue(PolicyControlValueType.Value));
                }
            }
            return theValues;
        }

        // --------------------     Member Properties   --------------------


        internal bool IsDirty
        {
            get
            {
                if (dirtyList.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }

        internal bool IsModified 
        { 
            get 
            {
                if (modifiedList.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }

        internal PolicyResource InitializeNewInstance(String name)
        {
            PolicyResource theLabel = docManager.CreateNewInstance(name, this);
            AddPolicyResource(theLabel);
            SetDirty(theLabel.Id);
            return theLabel;
        }

        internal void RemoveUsageReferences(PolicyControlValue pcv)
        {
            PolicyControlValue thepcv = null;
            PolicyLabelGroup theGroup = null;
            FeatureGroupUsage fgu = null;
            List<Guid> remUsageList;

            // pcv must name a label group. Its usage list is copied because setting a usage's
            // group changes that list during the loop.
            PolicyLabelGroup pg = GetPolicyLabelGroup(pcv.ControlValueIdentity);
            //  Get the list of usages in the group, then get the other group that has the same name, and remove the usages from it
            // then set them back in the original group
            remUsageList = new List<Guid>(pg.UsageReferences);
            // Only the first other group with the same name is used; with none, the usages are
            // left as they are.
            foreach (KeyValuePair<Guid, PolicyLabelGroup> pair in indexedGroupsById)
            {
                if (pair.Key != pg.Id && pair.Value.Name.Equals(pg.Name))
                {
                    // Get the duplicated group
                    theGroup = pair.Value;
                    break;
                }
            }
            if(theGroup != null)
            {
                // Build a control value we can use to set the group for each usage, as
                // the set and finalize functions are designed to be bi-directional, so we
                // can just set the group reference, and the group will be updated properly.
                thepcv = new PolicyControlValue();
                thepcv.ControlValueType = PolicyControlValueType.Value;
                // One control value is reused for every usage, changing only its identity each
                // time.
                thepcv.SetValue(theGroup.Id);

                foreach (Guid fguId in remUsageList)
                {
                    // Get the resource control value we'll action
                    fgu = GetFeatureUsage(fguId);
                    thepcv.ControlValueIdentity = fgu.ResourceIdentity;
                    // Here we need to set the non-described reference
                    fgu.Set(thepcv);
                    fgu.Finalize(thepcv);
                }
            }
        }

        // --------------------    Policy Resource Lookup ---------------------

        //--------------------------------------------------------------------------------------
        // Function: GetUsageResources
        // Summary: Use from the control to get the other members of the group.
        //--------------------------------------------------------------------------------------
        internal List<PolicyResource> GetUsageResources(PolicyResource resource, ItemId originalId)
        {
            Guid grpId;
            // We need to look deeper into the original request, then that's used to handle the
            // correct lookup of the label group reference.
            PolicyResourceType resType = GetTypeForResource(originalId.Usage);
            List<PolicyResource> reslist = new List<PolicyResource>();
            // The result of TryGroupReference is ignored; if it fails, grpId is the empty Guid and
            // the lookups below throw.
            resource.TryGroupReference(out grpId);
            if (resType == PolicyResourceType.PolicyLabelGroup)
            {
                reslist.Add(GetResource(grpId));
            }
            else if (resType == PolicyResourceType.FeatureGroupUsage)
            {
                PolicyLabelGroup grp = GetPolicyLabelGroup(grpId);

                List<FeatureGroupUsage> outList = GetFeatureUsagesForGroup(grp, originalId.Usage);

                foreach (FeatureGroupUsage fgu in outList)
                {
                    reslist.Add(fgu);
                }
            }
            return reslist;
        }

        //--------------------------------------------------------------------------------------
        // Function: GetResource
        // Summary: Centalized way to get access to any resource leveraging the lookup types,
        // and the specific scenarios the policy framework is going to need to support.
        //
        // More investigation of these use cases of moving considereably more complex model
        // of the JIT policy also support all of these scenarios, which is the advantage of
        // moving to use of the Guid as an index as well.
        //--------------------------------------------------------------------------------------
        internal PolicyResource GetResource(ItemId itemId)
        {
            PolicyResource reslab = null;
            // The mask is matched as an exact combination, so any flag set not listed falls to the
            // default and throws.
            switch (itemId.ItemContentMask)
            {
                case ItemIdType.Name:
                    reslab = GetResource(itemId.Name);
                    // Name-only and Guid-only lookups fill in the other half of the caller's
                    // ItemId, so the identity passed in is changed.
                    itemId.UniqueId = reslab.Id;
                    break;

                case ItemIdType.Guid:
                    reslab = GetResource(itemId.UniqueId);
                    itemId.Name = reslab.Name;
                    break;

                case ItemIdType.Name | ItemIdType.Usage:
                    // The name is a member inside the group or usage named by Usage.
                    reslab = GetNameAttributeResource(itemId);
                    break;

                case ItemIdType.Name | ItemIdType.Index: // some kinda# or name=>start|end, get first
                    reslab = GetIndexResource(itemId, false);
                    break;

                case ItemIdType.Name | ItemIdType.Index | ItemIdType.Usage: // some kinda# or name=>start|end, get first
                    reslab = GetIndexResource(itemId, true);
                    break;

                case ItemIdType.Guid | ItemIdType.Name:
                case ItemIdType.Guid | ItemIdType.Name | ItemIdType.Usage:
                case ItemIdType.Guid | ItemIdType.Name | ItemIdType.Index:
                case ItemIdType.Guid | ItemIdType.Name | ItemIdType.Index | ItemIdType.Usage:
                    reslab = GetGuidResource(itemId);
                    break;
                default:
                    {
                        String theErr = String.Format("Invalid item id mask for {0}: {1}",  itemId.Name, itemId.ItemContentMask);
                        throw LocksmithPolicyException.CreateAndProcessPolicyException(theErr);
                    }
            }

            // Every case either throws or returns a resource, so this is a last guard.
            if (reslab == null)
            {
                String theErr = String.Format("{0}: {1}", InvalidIdentityItem, itemId.Name);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(theErr);
            }

            return reslab;
        }

        internal List<PolicyResource> GetResources(ItemId itemId)
        {
            List<ItemId> retIds;
            List<PolicyResource> retres;
            retres = GetResources(itemId, out retIds);
            return retres;
        }

        internal List<PolicyResource> GetResources(ItemId itemId, out List<ItemId> retIds)
        {
            retIds = new List<ItemId>();
            List<PolicyResource> reslab = null;
            ItemId retid;
            PolicyResource res;
            switch (itemId.ItemContentMask)
            {
                case ItemIdType.Name:
                    reslab = GetResources(itemId.Name);
                    foreach (PolicyResource resource in reslab)
                    {
                        // Each result gets its own copy of the identity with that instance's id,
                        // so callers can address each instance separately.
                        retid = new ItemId(itemId);
                        retid.UniqueId = resource.Id;
                        retIds.Add(retid);
                    }
                    break;

                case ItemIdType.Guid:
                    reslab = new List<PolicyResource>();
                    res = GetResource(itemId.UniqueId);
                    itemId.Name = res.Name;
                    reslab.Add(res);
                    // The caller's ItemId is returned itself, with its name filled in, rather than
                    // a copy.
                    retIds.Add(itemId);
                    break;

                case ItemIdType.Name | ItemIdType.Usage:
                    reslab = GetNameAttributeResources(itemId, out retIds);
                    break;

                case ItemIdType.Name | ItemIdType.Index: // some kinda# or name=>start|end, get first
                    reslab = new List<PolicyResource>();
                    reslab.Add(GetIndexResource(itemId, false));
                    retIds.Add(itemId);
                    break;

                case ItemIdType.Name | ItemIdType.Index | ItemIdType.Usage: // some kinda# or name=>start|end, get first
                    reslab = new List<PolicyResource>();
                    reslab.Add(GetIndexResource(itemId, true));
                    retIds.Add(itemId);
                    break;

                case ItemIdType.Guid | ItemIdType.Name:
                case ItemIdType.Guid | ItemIdType.Name | ItemIdType.Usage:
                case ItemIdType.Guid | ItemIdType.Name | ItemIdType.Index:
                case ItemIdType.Guid | ItemIdType.Name | ItemIdType.Index | ItemIdType.Usage:
                    reslab = new List<PolicyResource>();
                    reslab.Add(GetGuidResource(itemId));
                    retIds.Add(itemId);
                    break;
                default:
                    {
                        String theErr = String.Format("Invalid item id mask for {0}: {1}",  itemId.Name, itemId.ItemContentMask);
                        throw LocksmithPolicyException.CreateAndProcessPolicyException(theErr);
                    }
            }

            if (reslab == null)
            {
                String theErr = String.Format("{0}: {1}", InvalidIdentityItem, itemId.Name);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(theErr);
            }

            return reslab;
        }

        //--------------------------------------------------------------------------------------
        // Function: GetNameAttributeResource
        // Summary: This is for calls like PolicyLabel.IntegrityConstraint.Item where the ItemId
        // is a policy label name, but requests the specific group member based off of using the
        // grouping.   The GroupUsage should target these types of references directly, so this
        // implementation is by nature convoluted and should be avoided where possible.
        //--------------------------------------------------------------------------------------
        private PolicyResource GetNameAttributeResource(ItemId itemId)
        {
            FeatureGroupUsage fgu;
            PolicyLabelGroup pg;
            PolicyResource reslab = null;

            // To get the name attribute, we need to have the usage first, so we can get the 
            // foreign reference group for the label name
            PolicyResource tempRes = GetResource(itemId.Usage);
            if (tempRes is PolicyLabelGroup)
            {
                pg = tempRes as PolicyLabelGroup;
                // The id written back is that of the group or usage, not of the returned member.
                itemId.UniqueId = pg.Id;
                reslab = pg.GetGroupMember(itemId.Name);
            }
            else if (tempRes is FeatureGroupUsage)
            {
                fgu = tempRes as FeatureGroupUsage;
                itemId.UniqueId = fgu.Id;
                pg = fgu.GroupForUsage;
                reslab = pg.GetGroupMember(itemId.Name);
            }

            if (reslab == null)
            {
                String theErr = String.Format("{0}: {1}", InvalidIdentityItem, itemId.Name);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(theErr);
            }

            return reslab;
        }

        // Get the policylabel group associated with this given resource, whether or not it's a policyurl or policylabelgroupmember
        internal PolicyLabelGroup GetGroupForResource(ItemId identity)
        {
            PolicyResource theResource = GetResource(identity);
            if (theResource is PolicyLabelGroup)
            {
                return (theResource as PolicyLabelGroup);
            }
            else if (theResource is PolicyLabel)
            {
                return GetPolicyLabelGroup((theResource as PolicyLabel).GroupReference);
            }
            FeatureGroupUsage thefgu = theResource as FeatureGroupUsage;
            if (thefgu == null)
            {
                return null;
            }
            return thefgu.GroupForUsage;
        }

        //--------------------------------------------------------------------------------------
        // Function: GetNameAttributeResources
        // Summary: This is for calls like PolicyLabel.IntegrityConstraint.Item where the ItemId
        // is a policy label name, but requests the specific group member based off of using the
        // grouping.   The GroupUsage should target these types of references directly, so this
        // implementation is by nature convoluted and should be avoided where possible.
        //--------------------------------------------------------------------------------------
        private List<PolicyResource> GetNameAttributeResources(ItemId itemId, out List<ItemId> retIds)
        {
            FeatureGroupUsage fgu;
            PolicyLabelGroup pg;
            List<PolicyResource> reslab = new List<PolicyResource>();

            // To get the name attribute, we need to have the usage first, so we can get the 
            // foreign reference group for the label name
            List<PolicyResource> tempResList = null;
            retIds = new List<ItemId>();
            // Every instance of the usage name is walked, one member per instance.
            tempResList = GetResources(itemId.Usage);
            ItemId newid;
            foreach (PolicyResource res in tempResList)
            {
                newid = new ItemId(itemId);
                if (res is PolicyLabelGroup)
                {
                    pg = res as PolicyLabelGroup;
                    newid.UniqueId = pg.Id;
                    reslab.Add(pg.GetGroupMember(itemId.Name));
                }
                else if (res is FeatureGroupUsage)
                {
                    fgu = res as FeatureGroupUsage;
                    newid.UniqueId = fgu.Id;
                    pg = fgu.GroupForUsage;
                    reslab.Add(pg.GetGroupMember(itemId.Name));
                }
                // An id is added even for resources that are neither group nor usage, so retIds
                // may be longer than the result list.
                retIds.Add(newid);
            }
            // A name that is not a member of the group is refused, as in the single-item lookup.
            if (reslab.Contains(null))
            {
                String theErr = String.Format("{0}: {1}", InvalidIdentityItem, itemId.Name);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(theErr);
            }
            return reslab;
        }

        //--------------------------------------------------------------------------------------
        // Function: GetGuidResource
        // Summary: This is used as a safty net for calls that might contain a name and guid
        // combination for legacy code, other wise the loookup driven by the framework should
        // be disambiguated.
        //--------------------------------------------------------------------------------------
        private PolicyResource GetGuidResource(ItemId itemId)
        {
            Guid grpId;
            PolicyLabelGroup pg;
            PolicyResource theLabel = null;
            PolicyResource theResource = GetResource(itemId.UniqueId);
            String theErr;

            // Sometimes we're using the legacy interface and it might have the name and the guid attached.
            if (itemId.Name.Equals(theResource.Name))
            {
                theLabel = theResource;
            }
            else if (theResource.TryGroupReference(out grpId))
            {
                pg = GetPolicyLabelGroup(grpId);
                PolicyResourceType resType = GetTypeForResource(itemId.Name);
                // Types not listed leave theLabel null, which is reported below as an invalid
                // identity.
                switch (resType)
                {
                    case PolicyResourceType.PolicyLabel:
                        theLabel = pg.GetGroupMember(itemId.Name);
                        break;
                    case PolicyResourceType.PolicyLabelGroup:
                        theLabel = pg;
                        break;
                    case PolicyResourceType.FeatureGroupUsage:
                        // Only the first usage of that name in the group is taken; with none,
                        // indexing the empty list throws.
                        FeatureGroupUsage fgu = GetFeatureUsagesForGroup(pg, itemId.Name)[0];
                        theLabel = fgu;
                        break;
                }
            }

            if (theLabel == null)
            {
                theErr = String.Format("{0}: {1}", InvalidIdentityItem, itemId.Name);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(theErr);
            }
            return theLabel;
        }

        //--------------------------------------------------------------------------------------
        // Function: GetIndexResource
        // Summary: This is policy to return a the specific policy control value needed for the
        // controls, we're looking for the index here.   It's possible that the group reference
        // is found, so then we have to get to the index of the group.
        //--------------------------------------------------------------------------------------
        private PolicyResource GetIndexResource(ItemId itemId, Boolean hasUsage)
        {
            FeatureGroupUsage fgu;
            PolicyLabelGroup pg;
            PolicyResource theLabel = null;
            PolicyResource tempRef;
            List<PolicyResource> templist;

            if (!hasUsage)
            {
                //  It's not a group usage, so the name is the true lookup, but may contain grouping
                templist = GetResources(itemId.Name);
                theLabel = GetIndexedResource(templist, itemId);
            }
            else
            {
                // Get the usage first, then resolve the grouping.
                templist = GetResources(itemId.Usage);
                // The index selects an instance of the usage name; the item name then picks the
                // member inside that instance's group.
                tempRef = GetIndexedResource(templist, itemId); // dealing with the index of the usage, *not* the id.name

                // The returned policy label could only be a group or group usage, so get the group and find the right
                // grouping member by name from there.
                if (tempRef is PolicyLabelGroup)
                {
                    pg = tempRef as PolicyLabelGroup;
                    theLabel = pg.GetGroupMember(itemId.Name);
                }
                else if (tempRef is FeatureGroupUsage)
                {
                    fgu = tempRef as FeatureGroupUsage;
                    pg = fgu.GroupForUsage;
                    theLabel = pg.GetGroupMember(itemId.Name);
                }
            }

            if (theLabel == null)
            {
                String theErr = String.Format("{0}: {1}", InvalidIdentityItem, itemId.Name);
                throw LocksmithPolicyException.CreateAndProcessPolicyException(theErr);
            }

            // Need to convert here to the guid for the new policy resource model.
            itemId.UniqueId = theLabel.Id;
            return theLabel;
        }

        private PolicyResource GetIndexedResource(List<PolicyResource> res, ItemId itemId)
        {
            // Only the upper bound is checked; a negative index reaches the indexer and throws
            // there.
            if (res.Count > itemId.Index)
            {
                return res[itemId.Index];
            }
            String theErr = String.Format("Incorrect index for resource: {0}", itemId.Name);
            throw LocksmithPolicyException.CreateAndProcessPolicyException(theErr);
        }

        // --------------------    Policy Control Value Lookup ---------------------

        //--------------------------------------------------------------------------------------
        // Function: GetControlValues
        //--------------------------------------------------------------------------------------
        internal List<PolicyControlValue> GetControlValues(ItemId polIdentity, PolicyControlValueType type)
        {
            List<PolicyControlValue> retlist = new List<PolicyControlValue>();
            //  Get the label
            List<PolicyResource> reslist = GetResources(polIdentity);
            //  Get the various values
            foreach (PolicyResource pr in reslist)
            {
                retlist.Add(pr.GetControlValue(type));
            }
            return retlist;
        }

        // ---------------------- Feature usage and group lookups ------------------------

        //--------------------------------------------------------------------------------------
        // Function: GetFeatureUsagesForGroup
        // Summary: This is the definitive way with the framework to get all feature group usages
        // for a given group.
        //--------------------------------------------------------------------------------------
        List<FeatureGroupUsage> GetFeatureUsagesForGroup(PolicyLabelGroup grp, String fguName)
        {
            FeatureGroupUsage fgu;
            List<FeatureGroupUsage> theLabs = new List<FeatureGroupUsage>();
            // Every reference must resolve; GetFeatureUsage throws on a stale id.
            foreach (Guid usageRef in grp.UsageReferences)
            {
                fgu = GetFeatureUsage(usageRef);
                if (fgu.Name.Equals(fguName))
                {
                    theLabs.Add(fgu);
                }
            }
            return theLabs;
        }


        //--------------------------------------------------------------------------------------
        // Function:  GetActiveUsagesForGroup
        /// <summary>
        /// Returns a list of ids that are active for the group
        /// </summary>
        /// <param name="grpId"></param>
        /// <returns></returns>
        //--------------------------------------------------------------------------------------
        internal List<ItemId> GetActiveUsagesForGroup(Guid grpId)
        {
            List<ItemId> usageList = new List<ItemId>();
            FeatureGroupUsage fgu;
            PolicyLabelGroup group = GetPolicyLabelGroup(grpId);
            foreach (Guid usageRef in group.UsageReferences)
            {
                fgu = GetFeatureUsage(usageRef);
                // Inactive usages are skipped, but their ids are still looked up and must exist.
                if(fgu.IsActive)
                {
                    usageList.Add(fgu.ResourceIdentity);
                }
            }
            return usageList;
        }


        // -------------------    IndexProperties ---------------------------

        internal Dictionary<Guid, PolicyResourceType> ReferenceTypeById
        {
            get { return referenceTypeById; }
        }
        internal Dictionary<String, PolicyResourceType> ReferenceTypeByName
        {
            get { return referenceTypeByName; }
        }

        internal List<PolicyLabel> PolicyLabels
        {
            get
            {
                List<PolicyLabel> reslist = new List<PolicyLabel>();
                // Built fresh on every read from the type map, so the order is that of the
                // dictionary.
                foreach (KeyValuePair<Guid, PolicyResourceType> pair in referenceTypeById)
                {
                    if (pair.Value == PolicyResourceType.PolicyLabel)
                    {
                        reslist.Add(GetPolicyLabel(pair.Key));
                    }
                }
                return reslist;
            }
        }
    }


    // ------------------------  Policy Resource and ( Features )Enum types. -------------------------

    /// <summary>
    /// The kinds of resources held in a policy document.
    /// </summary>
    public enum PolicyResourceType
    {
        None,
        PolicyLabel,
        PolicyLabelGroup,
        FeatureGroupUsage
    };


    // ------------------------  Policy Control Value and Enum types. -------------------------

    /// <summary>
    /// The types of values available through the control values for each policy label.
    /// </summary>
    public enum PolicyControlValueType
    {
        None = 0,
        Active,
        Valid,
        Include,
        UnsupportedBehavior,
        Remediation,
        Severity,
        Value,
    }

    public enum UnsupportedBehaviorType
    {
        None,
        Ignore,
        Fail,
    }

    /// <summary>
    /// Messages or UI updates that are passed to the ui
    /// </summary>
    public enum UiUpdateProvidedType
    {
        None,
        Report,
        Advice,
        RequiredData,
        Help,
    }

    /// <summary>
    /// Enum of correction types for dialogs
    /// </summary>
    public enum CorrectionProvidedType
    {
        None,
        FixNoConfirm,
        FixCanIgnore,
        FixNoIgnore,
        Confirm,
        Cancel,
        Choices,
    }

    /// <summary>
    /// The type of action to take by this constraint
    /// </summary>
    public enum ConstraintActionType
    {
        None,
        Set,
        Clear,
        Trim,
    }

    /// <summary>
    /// The importance of this constraint
    /// </summary>
    public enum ConstraintSeverityType
    {
        None,
        Info,
        Warning,
        Error,
    }

    /// <summary>
    /// The type of the enum for the interface item types in the resource paths to clear up the ambiguity.
    /// </summary>
    public enum InterfaceItemType
    {
        None,
        Hidden,
        DisplayCategory,
        DisplayItem,
        SharedItem,
        GroupItem,
        ConfigItem,
    }
}
