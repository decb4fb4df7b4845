/*
 * Keeps one policy label's settings and tracks which setting types have changed since they were
 * last saved or reloaded. Set compares an incoming control value with the stored field. Only on a
 * real change does it store the new value, write the stored value back into the control value and
 * record its type as modified. Finalize then writes that type to the XML document through the
 * document manager, while Revert reloads it from the XML; both clear the modified mark. When the
 * label belongs to a group, its included and active states come from that group through the
 * resource manager rather than from its own include flag.
 */
using Common;
using System;
using System.Collections.Generic;

namespace PolicyFramework
{
    public class PolicyLabel : PolicyResource
    {
        public const string LabelNotFound = "Policy label not found";
        /// <summary>
        /// Own include flag; for a group member, IsIncluded and IsActive ignore it and use the
        /// group's inclusion instead.
        /// </summary>
        private bool include;
        private bool valid;
        /// <summary>
        /// Becomes true once any change has been finalized and is never reset in this class.
        /// </summary>
        private bool dirty;
        private SeverityType severity;
        private UnsupportedBehaviorType unsupportedBehavior;
        private RemediationType remediation;
        private LabelValue labelValue;
        /// <summary>
        /// Distinct set of setting types changed by Set but not yet finalized or reverted;
        /// IsModified is true while it is non-empty.
        /// </summary>
        private List<PolicyControlValueType> modifiedItems;
        /// <summary>
        /// Id of the owning group; Guid.Empty means the label is in no group, which IsGroupMember
        /// and TryGroupReference test.
        /// </summary>
        private Guid grpId = Guid.Empty;

        internal PolicyLabel(PolicyResourceManager resMan, PolicyDocumentManager docMan) : base(resMan, docMan) 
        {
            modifiedItems = new List<PolicyControlValueType>();
            dirty = false;
        }

        /// <summary>
        /// Applies one incoming setting and returns a list holding that control value if it changed
        /// the label, or an empty list otherwise. Active and None match no case, so they never
        /// count as changes. Example: if severity is stored as one value and pcv carries another,
        /// the field takes the new value, pcv is refreshed from the field, Severity is recorded as
        /// modified and the returned list holds pcv.
        /// </summary>
        internal override List<PolicyControlValue> Set(PolicyControlValue pcv)
        {
            List<PolicyControlValue> changedItems = new List<PolicyControlValue>();
            bool itemDirty = false;
           
            switch (pcv.ControlValueType)
            {
                case PolicyControlValueType.Severity:
                    {
                        if (this.severity != pcv.GetSeverity())
                        {
                            this.severity = pcv.GetSeverity();
                            itemDirty = true;
                        }
                        break;
                    }
                case PolicyControlValueType.Include:
                    {
                        if (this.include != pcv.GetInclude())
                        {
                            itemDirty = true;
                            this.include = pcv.GetInclude();
                        }
                        break;
                    }
                case PolicyControlValueType.Valid:
                    {
                        if (this.valid != pcv.GetValid())
                        {
                            itemDirty = true;
                            this.valid = pcv.GetValid();
                        }
                        break;
                    }
                case PolicyControlValueType.Remediation:
                    {
                        if (this.remediation != pcv.GetRemediation())
                        {
                            itemDirty = true;
                            this.remediation = pcv.GetRemediation();
                        }
                        break;
                    }
                case PolicyControlValueType.UnsupportedBehavior:
                    {
                        if (this.unsupportedBehavior != pcv.GetUnsupportedBehavior())
                        {
                            itemDirty = true;
                            this.unsupportedBehavior = pcv.GetUnsupportedBehavior();
                        }
                        break;
                    }
                case PolicyControlValueType.Value:
                    {
                        // Value is compared with the label value's own ValuesMatch and copied in
                        // with SetValue on the existing labelValue rather than by assigning a new
                        // object.
                        if(!this.labelValue.ValuesMatch(pcv.Value))
                        {
                            itemDirty = true;
                            this.labelValue.SetValue(pcv.Value);
                        }
                        break;
                    }
            }
            
            // Order matters: the field is already updated, so UpdateControlValue echoes the new
            // stored value back into pcv before it is reported and marked modified.
            if(itemDirty)
            {
                UpdateControlValue(pcv);
                changedItems.Add(pcv);
                AddModifiedItem(pcv.ControlValueType);
            }
           
            return changedItems;
        }

        /// <summary>
        /// Ignores a type already present, so repeated changes to one setting leave a single entry.
        /// </summary>
        internal void AddModifiedItem(PolicyControlValueType pct)
        {
            if (!modifiedItems.Contains(pct))
            {
                modifiedItems.Add(pct);
            }
        }

        internal void RemoveModifiedItem(PolicyControlValueType pct)
        {
            modifiedItems.Remove(pct);
        }

        /// <summary>
        /// Builds a fresh control value for the label's identity. Active and Include use IsActive
        /// and IsIncluded, so a group member reports its group's inclusion. None returns the value
        /// with nothing set, and any other type throws the exception created for
        /// Policy.InvalidType.
        /// </summary>
        public override PolicyControlValue GetControlValue(PolicyControlValueType pcType)
        {
            PolicyControlValue pcVal = new PolicyControlValue(ResourceIdentity, pcType);
            switch (pcType)
            {
                case PolicyControlValueType.Active:
                    {
                        pcVal.SetValue(this.IsActive);
                        break;
                    }
                case PolicyControlValueType.Include:
                    {
                        pcVal.SetValue(this.IsIncluded);
                        break;
                    }
                case PolicyControlValueType.Severity:
                    {
                        pcVal.SetValue(this.severity);
                        break;
                    }
                case PolicyControlValueType.Remediation:
                    {
                        pcVal.SetValue(this.remediation);
                        break;
                    }
                case PolicyControlValueType.UnsupportedBehavior:
                    {
                        pcVal.SetValue(this.unsupportedBehavior);
                        break;
                    }
                case PolicyControlValueType.Valid:
                    {
                        pcVal.SetValue(this.valid);
                        break;
                    }
                case PolicyControlValueType.Value:
                    {
                        pcVal.SetValue(this.labelValue);
                        break;
                    }
                case PolicyControlValueType.None:
                    {
                        break;
                    }
                default:
                    {
                        throw LocksmithPolicyException.CreateAndProcessPolicyException(Policy.InvalidType);
                    }
            }
            return pcVal;
        }
      
        /// <summary>
        /// Overwrites pcVal's value with the stored field for its type. Unlike GetControlValue,
        /// Include here writes the label's own flag, not the group-derived one, and Active and None
        /// throw.
        /// </summary>
        internal void UpdateControlValue(PolicyControlValue pcVal)
        {
            switch (pcVal.ControlValueType)
            {
                case PolicyControlValueType.Severity:
                    {
                        pcVal.SetValue(this.severity);
                        break;
                    }
                case PolicyControlValueType.Include:
                    {
                        pcVal.SetValue(this.include);
                        break;
                    }
                case PolicyControlValueType.Valid:
                    {
                        pcVal.SetValue(this.valid);
                        break;
                    }
                case PolicyControlValueType.Remediation:
                    {
                        pcVal.SetValue(this.remediation);
                        break;
                    }
                case PolicyControlValueType.UnsupportedBehavior:
                    {
                        pcVal.SetValue(this.unsupportedBehavior);
                        break;
                    }
                case PolicyControlValueType.Value:
                    {
                        pcVal.SetValue(this.labelValue);
                        break;
                    }
                default:
                    {
                        throw LocksmithPolicyException.CreateAndProcessPolicyException(Policy.InvalidType);
                    }
            }
        }
        
        /// <summary>
        /// Returns false, with gid set to Guid.Empty, when the label has no group.
        /// </summary>
        internal override bool TryGroupReference(out Guid gid)
        {
            gid = grpId;
            if (gid == Guid.Empty)
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// True while Set has recorded a change that Finalize or Revert has not yet cleared.
        /// </summary>
        internal override bool IsModified
        {
            get
            {
                if (this.modifiedItems.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Both paths require valid. Example: a member with valid true and its own include false is
        /// still active when its group's IsIncluded is true, because the group path never reads the
        /// own flag.
        /// </summary>
        internal override bool IsActive
        {
            get
            {
                bool isActive;
                if (!this.IsGroupMember)
                {
                    isActive = this.valid && this.include;
                }
                else
                {
                    // Looks the group up by grpId on every read, so the result follows the group's
                    // current usage references.
                    PolicyLabelGroup plg = this.ResourceManager.GetPolicyLabelGroup(grpId);
                    isActive = (this.valid && plg.IsIncluded);
                }
                return isActive;
            }
        }

        public override bool IsValid
        {
            get
            {
                return this.valid;
            }
        }

        internal bool IsGroupMember
        {
            get
            {
                if (grpId != Guid.Empty)
                {
                    return true;
                }
                return false;
            }
        }

        internal Guid GroupReference
        {
            get
            {
                return this.grpId;
            }
            set
            {
                this.grpId = value;
            }
        }
        
        /// <summary>
        /// A member defers wholly to the group, whose IsIncluded is true when any resource using
        /// the group is included.
        /// </summary>
        public override bool IsIncluded
        {
            get
            {
                if(!this.IsGroupMember)
                {
                    return this.include;
                }
                else
                {
                    PolicyLabelGroup plg = this.ResourceManager.GetPolicyLabelGroup(grpId);
                    return plg.IsIncluded;
                }
            }
        }

        /// <summary>
        /// These setters and the public ones below change fields directly, with no modified
        /// tracking and no XML update; only Set records changes.
        /// </summary>
        internal bool Include
        {
            get
            {
                return this.include;
            }
            set
            {
                this.include = value;
            }
        }

        internal bool Valid
        {
            get
            {
                return this.valid;
            }
            set
            {
                this.valid = value;
            }
        }

        public override SeverityType Severity
        {
            get
            {
                return this.severity;
            }
            set
            {
                this.severity = value;
            }
        }

        public override UnsupportedBehaviorType UnsupportedBehavior
        {
            get
            {
                return this.unsupportedBehavior;
            }
            set
            {
                this.unsupportedBehavior = value;
            }
        }

        public override RemediationType Remediation
        {
            get
            {
                return this.remediation;
            }
            set
            {
                this.remediation = value;
            }
        }

        /// <summary>
        /// Both read through labelValue, so Value must be assigned before they are used.
        /// </summary>
        public ValueTypeType LabelValueType
        {
            get
            {
                return this.labelValue.ValueType;
            }
        }

        public ValueContentsType LabelContentType
        {
            get
            {
                return this.labelValue.ValueContents;
            }
        }

        public LabelValue Value
        {
            get
            {
                return this.labelValue;
            }
            set
            {
                this.labelValue = value;
            }
        }
        
        /// <summary>
        /// Persists one setting type: the document manager first writes the label's current field
        /// to the XML, then the type is unmarked and pcv is refreshed from the field.
        /// </summary>
        internal override void Finalize(PolicyControlValue pcv)
        {
            DocManager.UpdateXmlPolicyLabel(this, pcv.ControlValueType);
            RemoveModifiedItem(pcv.ControlValueType);
            if (!dirty)
            {
                dirty = true;
            }
            UpdateControlValue(pcv);
        }

        /// <summary>
        /// Undoes one pending setting: the document manager reloads that type from the XML into
        /// this label, the modified mark is cleared, and pcv is refreshed so callers see the
        /// restored value.
        /// </summary>
        internal override void Revert(PolicyControlValue pcv)
        {
            DocManager.InitPolicyLabelFromXml(this,pcv.ControlValueType);
            RemoveModifiedItem(pcv.ControlValueType);
            UpdateControlValue(pcv);
        }
    }
}
