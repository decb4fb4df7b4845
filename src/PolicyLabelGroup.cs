/*
 * Represents a named group of policy labels whose shared settings come from one controlling member
 * label. Members are registered in two maps, by id and by name, and the resources that use the
 * group are tracked as a list of ids. Adding the first usage or removing the last one each reports
 * an Include change. Severity, remediation and unsupported behavior are read from the controlling
 * label, while Set fans a change out to every member through the resource manager and collects
 * what they report. The group counts as active or included when any resource in its usage list is.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PolicyFramework
{
    public class PolicyLabelGroup : PolicyResource
    {

        private const string UnresolvableLabelError = "Policy label reference not found in instances.  Check policy document.";
        private const string AmbiguousLabelResolveError = "Multiple policy label reference found.";
        private const string ControllingLabelNotFound = "Controlling label for group not found.  policy is corrupt.";
        internal const string DisplayNameNotFound = "Display name element not found. Policy is corrupt.";
       
        /// <summary>
        /// Name of the member that supplies the group's severity, remediation and unsupported
        /// behavior; it is matched against member names and must equal one of them exactly.
        /// </summary>
        internal string ControllingLabelName { get; set; }

        private string displayName = String.Empty;
        /// <summary>
        /// Ids of resources that use this group, kept free of duplicates by AddUsageRef; IsActive
        /// and IsIncluded scan it.
        /// </summary>
        private List<Guid> usageRefs = new List<Guid>();
        /// <summary>
        /// Two views of the same members, filled together by AddGroupMemberReference; IsMember and
        /// Set use the id map, while name lookups and the controlling label use the name map.
        /// </summary>
        private Dictionary<Guid, PolicyLabel> groupMemberRefs = new Dictionary<Guid, PolicyLabel>();
        private Dictionary<string, PolicyLabel> groupMemberByName = new Dictionary<string, PolicyLabel>();
                
        internal PolicyLabelGroup(PolicyResourceManager resMan, PolicyDocumentManager docMan) : base(resMan, docMan) 
        {
            this.ControllingLabelName = String.Empty;
        }

        /// <summary>
        /// Adds a usage id once; a duplicate returns an empty list. Example: going from zero to one
        /// usage reports a new Include control value set to true for the group, while going from
        /// one to two reports nothing.
        /// </summary>
        internal List<PolicyControlValue> AddUsageRef(Guid fguId)
        {
            PolicyControlValue newVal;
            List<PolicyControlValue> changedItems = new List<PolicyControlValue>();
            if (!this.usageRefs.Contains(fguId))
            {
                this.usageRefs.Add(fguId);
                if (this.usageRefs.Count == 1)
                {
                    newVal = new PolicyControlValue(ResourceIdentity, PolicyControlValueType.Include);
                    newVal.SetValue(true);
                    changedItems.Add(newVal);
                }
            }
            return changedItems;
        }

        /// <summary>
        /// Dropping the last usage reports Include with value false, as the group is then no longer
        /// included.
        /// </summary>
        internal List<PolicyControlValue> RemoveUsageRef(Guid fguId)
        {
            PolicyControlValue newVal;
            List<PolicyControlValue> changedItems = new List<PolicyControlValue>();
            // An id not in the list is ignored and yields an empty list.
            if (this.usageRefs.Contains(fguId))
            {
                this.usageRefs.Remove(fguId);
                if (this.usageRefs.Count == 0)
                {
                    newVal = new PolicyControlValue(ResourceIdentity, PolicyControlValueType.Include);
                    newVal.SetValue(false);
                    changedItems.Add(newVal);
                }
            }
            return changedItems;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the label's id or name is already present.
        /// </summary>
        internal void AddGroupMemberReference(PolicyLabel pl)
        {
            this.groupMemberRefs.Add(pl.Id, pl);
            this.groupMemberByName.Add(pl.Name, pl);
        }

        /// <summary>
        /// Takes the new name from the control value's string form, writes it into the XML through
        /// the document manager, then asks the resource manager to mark the group dirty by its Id.
        /// </summary>
        internal void RenameGroup(PolicyControlValue grpVal)
        {
            this.DisplayName = grpVal.Value.ValueAsString();
            this.DocManager.UpdateXmlGroupDisplayName(this);
            this.ResourceManager.SetDirty(Id);
        }

        /// <summary>
        /// Include and Active both return an Include-typed value holding IsActive, and Valid is
        /// always true. The three delegated types copy the controlling label's control value and
        /// then relabel its identity as the group's. None and Value return the display name.
        /// GetControllingLabel returns null when no member's name matches ControllingLabelName.
        /// </summary>
        public override PolicyControlValue GetControlValue(PolicyControlValueType pcType)
        {
            PolicyControlValue rval = null;
            PolicyResource ctrlLabel;
            switch (pcType)
            {
                case PolicyControlValueType.Include:
                case PolicyControlValueType.Active:
                    {
                        rval = new PolicyControlValue(this.ResourceIdentity, PolicyControlValueType.Include);
                        rval.SetValue(this.IsActive);
                        break;
                    }
                case PolicyControlValueType.Valid:
                    {
                        rval = new PolicyControlValue(this.ResourceIdentity, PolicyControlValueType.Valid);
                        rval.SetValue(true);
                        break;
                    }
                case PolicyControlValueType.UnsupportedBehavior:
                case PolicyControlValueType.Remediation:
                case PolicyControlValueType.Severity:
                    {
                        ctrlLabel = GetControllingLabel();
                        rval = ctrlLabel.GetControlValue(pcType);
                        rval.ControlValueIdentity = this.ResourceIdentity;
                        break;
                    }
                case PolicyControlValueType.None:
                case PolicyControlValueType.Value:
                    {
                        rval = GetLabelGroupValue(pcType);
                        break;
                    }
                default:
                    {
                        throw LocksmithPolicyException.CreateAndProcessPolicyException(Policy.InvalidType);
                    }
            }
            return rval;
        }
        
        private PolicyControlValue GetLabelGroupValue(PolicyControlValueType type)
        {
            PolicyControlValue pcVal = new PolicyControlValue(this.ResourceIdentity, type);
            // Wraps the display name as a string LabelValue with Display contents; the control
            // value keeps the requested type, None or Value.
            pcVal.Value = new LabelValue(this.displayName, ValueContentsType.Display, ValueTypeType.String);
            return pcVal;
        }

        /// <summary>
        /// Sends a copy of pcv, retargeted to each member's identity, through ResourceManager.Set
        /// and gathers what each call reports. If any member changed, pcv itself is appended last;
        /// UpdateControlValue is empty, so pcv goes out as it came in. Example: with three members
        /// where two report one change each, the result holds those two values plus pcv. Active and
        /// Value throw the exception created for Policy.InvalidType.
        /// </summary>
        internal override List<PolicyControlValue> Set(PolicyControlValue pcv)
        {
            List<PolicyControlValue> changedItems = new List<PolicyControlValue>();
            switch (pcv.ControlValueType)
            {
                case PolicyControlValueType.Valid:
                case PolicyControlValueType.Include:
                case PolicyControlValueType.UnsupportedBehavior:
                case PolicyControlValueType.Remediation:
                case PolicyControlValueType.Severity:
                    {
                        foreach (KeyValuePair<Guid, PolicyLabel> kvp in this.groupMemberRefs)
                        {
                            PolicyControlValue newPcv = new PolicyControlValue(kvp.Value.ResourceIdentity, pcv);
                            changedItems.AddRange(this.ResourceManager.Set(newPcv));
                        }
                        break;
                    }
                case PolicyControlValueType.Active:
                case PolicyControlValueType.Value:
                default:
                    {
                        throw LocksmithPolicyException.CreateAndProcessPolicyException(Policy.InvalidType);
                    }
            }
            if (changedItems.Count > 0)
            {
                UpdateControlValue(pcv);
                changedItems.Add(pcv);
            }
            return changedItems;
        }

        /// <summary>
        /// No-op for the group, which also reports IsModified as false.
        /// </summary>
        internal override void Revert(PolicyControlValue val)
        {
        }

        internal override void Finalize(PolicyControlValue val)
        {
        }
        
        /// <summary>
        /// On a miss, asks the resource manager to create an instance for the name and then looks
        /// again; the result is null if the name is still not in this group's name map.
        /// </summary>
        internal PolicyLabel GetGroupMember(string labelName)
        {
            PolicyLabel rval;
            if (!this.groupMemberByName.TryGetValue(labelName,out rval))
            {
               this.ResourceManager.CreateInstanceForMissingResource(labelName);
               this.groupMemberByName.TryGetValue(labelName, out rval);
            }
            return rval;
        }
        
        /// <summary>
        /// A group is its own group reference: gid is set to its Id and the result is always true.
        /// </summary>
        internal override bool TryGroupReference(out Guid gid)
        {
            gid = this.Id;
            return true;
        }

        private void UpdateControlValue(PolicyControlValue pcVal)
        {
        }

        private PolicyLabel GetControllingLabel()
        {
            PolicyLabel pl = null;
            this.groupMemberByName.TryGetValue(ControllingLabelName, out pl);
            return pl;
        }

        internal bool IsMember(Guid labelId)
        {
            PolicyLabel pl;
            bool rval = this.groupMemberRefs.TryGetValue(labelId, out pl);
            return rval;
        }

        /// <summary>
        /// Compares names with string Equals, which is ordinal and case-sensitive, not by object
        /// identity.
        /// </summary>
        internal bool IsControllingLabel(PolicyLabel pl)
        {
            if (pl.Name.Equals(ControllingLabelName))
            {
                return true;
            }
            return false;
        }

        internal override bool IsModified
        {
            get 
            {
                return false;
            }
        }

        public override bool IsValid
        {
            get 
            {
                return true;
            }
        }

        /// <summary>
        /// True as soon as any resource in the usage list is active; an empty list gives false.
        /// Each id is resolved through ResourceManager.GetResource on every read.
        /// </summary>
        internal override bool IsActive
        {
            get
            {
                bool rval = false;
                foreach (Guid g in this.UsageReferences)
                {
                    if (this.ResourceManager.GetResource(g).IsActive)
                    {
                        rval = true;
                        break;
                    }
                }
                return rval;
            }
        }

        public PolicyLabel ControllingLabel
        {
            get 
            {
                return GetControllingLabel();
            }
        }

        /// <summary>
        /// Same scan as IsActive, but on inclusion; labels in the group take their own IsIncluded
        /// from this.
        /// </summary>
        public override bool IsIncluded
        {
            get 
            {
                bool rval = false;
                foreach (Guid g in this.UsageReferences)
                {
                    if (this.ResourceManager.GetResource(g).IsIncluded)
                    {
                        rval = true;
                        break;
                    }
                }
                return rval;
            }
        }

        /// <summary>
        /// Returns the internal list itself, so changes made through it skip AddUsageRef's
        /// duplicate check and its Include reports.
        /// </summary>
        internal List<Guid> UsageReferences
        {
            get
            {
                return this.usageRefs;
            }
        }

        /// <summary>
        /// These setters write straight to the controlling label only, with no fan-out to other
        /// members and no modified tracking; Set is the path that changes every member.
        /// </summary>
        public override SeverityType Severity
        {
            get
            {
                return this.GetControllingLabel().Severity;
            }
            set
            {
                this.GetControllingLabel().Severity = value;
            }
        }

        public override RemediationType Remediation
        {
            get 
            {
                return this.GetControllingLabel().Remediation;
            }
            set 
            {
                this.GetControllingLabel().Remediation = value;
            }
        }

        public override UnsupportedBehaviorType UnsupportedBehavior
        {
            get 
            {
                return this.GetControllingLabel().UnsupportedBehavior;
            }

            set 
            {
                this.GetControllingLabel().UnsupportedBehavior = value;
            }
        }

        public string DisplayName
        {
            get
            {
                return this.displayName;
            }
            set
            {
                this.displayName = value;
            }
        }

        /// <summary>
        /// Builds a new list on each read, so the returned collection does not follow later
        /// additions to the group.
        /// </summary>
        public ReadOnlyCollection<PolicyLabel> PolicyGroupMembers
        {

            get
            {
                List<PolicyLabel> tmpList = new List<PolicyLabel>();
                foreach (KeyValuePair<Guid, PolicyLabel> kvp in this.groupMemberRefs)
                {
                    tmpList.Add(kvp.Value);
                }
                return new ReadOnlyCollection<PolicyLabel>(tmpList);
            }
        }
    }
}
