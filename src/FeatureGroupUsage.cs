using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.XPath;

using Common;

namespace PolicyFramework
{
    /// <summary>
    /// Class that maintains control value instances of feature group usages.  All feature group
    /// usages are maintained by the resource manager.  Figuring out if a group is being used
    /// at all is done by the resource manager.  Figuring out if the group is specified and/or
    /// enabled is part of the core of this class.
    /// </summary>
    public class FeatureGroupUsage : PolicyResource
    {
        private const string UnknownBehaviorElementError = "Unknown element in group.  policy is corrupt.";

        /// <summary>
        /// Policy group associated with this usage
        /// </summary>
        internal PolicyLabelGroup GroupForUsage { get; set; }

        /// <summary>
        /// Include boolean on the policy value.
        /// </summary>
        internal bool Include { get; set; }

        /// <summary>
        /// Data element indicating whether the usage reference is valid.
        /// </summary>
        internal bool Valid { get; set; }

        internal bool isDirty;              // dirty indicator
        /// <summary>
        /// Holds each control value type at most once. A non-empty list makes IsModified true until
        /// Finalize or Revert removes the type.
        /// </summary>
        private List<PolicyControlValueType> modifiedItems; // Control values modified since originaly loaded from base policy.

        /// <summary>
        /// Constructor for policy feature usages
        /// </summary>
        /// <param name="resMan">
        /// Pointer to the resource manager
        /// </param>
        /// <param name="docMan">
        /// Pointer to the document manager
        /// </param>
        public FeatureGroupUsage(PolicyResourceManager resMan, PolicyDocumentManager docMan)
            : base(resMan, docMan)
        {
            // Static initialization
            modifiedItems = new List<PolicyControlValueType>();

            // Initialize control variables for the feature usage
            isDirty = false;
        }

        /// <summary>
        /// Feature usages take Severity, Remediation and UnsupportedBehavior from their group, so
        /// PossibleChoices returns null rather than calling the base lookup.
        /// </summary>
        internal override ReadOnlyCollection<ChoiceValue> PossibleChoices(PolicyControlValueType type)
        {
            ReadOnlyCollection<ChoiceValue> choices = null;

            // Feature usages have no choices of their own.
            return (choices);
        }

        /// <summary>
        /// Constructs a PolicyControlValue for the feature usage.
        /// </summary>
        /// <param name="pcType">
        /// Type of control value (value, validity, severity, etc.)
        /// </param>
        /// <returns>
        /// A PolicyControlValue object matching the type specified.
        /// </returns>
        public override PolicyControlValue GetControlValue(PolicyControlValueType pcType)
        {
            PolicyControlValue retPcv = null;

            switch (pcType)
            {
                case PolicyControlValueType.Active:
                    retPcv = new PolicyControlValue(ResourceIdentity, pcType);
                    retPcv.SetValue(IsActive);
                    break;

                case PolicyControlValueType.Include:
                    retPcv = new PolicyControlValue(ResourceIdentity, pcType);
                    retPcv.SetValue(Include);
                    break;

                case PolicyControlValueType.Valid:
                    retPcv = new PolicyControlValue(ResourceIdentity, pcType);
                    retPcv.SetValue(Valid);
                    break;

                case PolicyControlValueType.Value:
                    retPcv = new PolicyControlValue(ResourceIdentity, PolicyControlValueType.Value);
                    // The group id is set first and then the group's list of Value control values
                    // is set on the same object. Whether the second call replaces the first
                    // depends on SetValue.
                    retPcv.SetValue(GroupForUsage.Id);

                    // load the list of items for the usage
                    List<PolicyControlValue> pcvList
                        = ResourceManager.GetControlValues(new ItemId(GroupForUsage.Name), PolicyControlValueType.Value);
                    retPcv.SetValue(pcvList);
                    break;

                // These three are read from the group, so the returned control value carries the
                // group's identity, not this usage's.
                case PolicyControlValueType.UnsupportedBehavior:
                case PolicyControlValueType.Remediation:
                case PolicyControlValueType.Severity:
                    retPcv = ResourceManager.GetResource(GroupForUsage.Id).GetControlValue(pcType);
                    break;

                // Any type not listed here, such as Name, falls through and returns null.
                case PolicyControlValueType.None:
                    // Create a default meaning known type of PolicyControlValue but an unknown object value
                    retPcv = new PolicyControlValue(ResourceIdentity, pcType);
                    break;
            }

            return (retPcv);
        }

        /// <summary>
        /// Used to set (update many, revert, initialize) feature usages
        /// </summary>
        /// <param name="pcv">
        /// Policy control value(s) PolicyControlValue
        /// </param>
        /// <returns>
        /// Returns a list of control values if things changed as PolicyControlValue
        /// </returns>
        internal override List<PolicyControlValue> Set(PolicyControlValue pcv)
        {
            bool changedValue = false;
            Guid gid;

            // Array of changed policy control values
            List<PolicyControlValue> changedPVs = new List<PolicyControlValue>();

            switch (pcv.ControlValueType)
            {
                case PolicyControlValueType.Value:
                    // The value must be a Guid string; a malformed string throws FormatException
                    // before anything changes.
                    gid = new Guid(pcv.Value.ValueAsString());
                    if (gid != GroupForUsage.Id)
                    {
                        // value has changed from the group...
                        changedValue = true;

                        // Adjust pointer and reference lists
                        // Adjust resource manager groupId to usage mapping
                        changedPVs.AddRange(GroupForUsage.RemoveUsageRef(this.Id));
                        GroupForUsage = ResourceManager.GetPolicyLabelGroup(gid);
                        changedPVs.AddRange(GroupForUsage.AddUsageRef(this.Id));
                    }
                    break;

                case PolicyControlValueType.Include:
                    if (Include != pcv.GetInclude())
                    {
                        // include value has changed
                        changedValue = true;
                        Include = pcv.GetInclude();
                        // The group is told about Include and Valid changes because its own
                        // activity depends on its usages.
                        changedPVs.Add(new PolicyControlValue(GroupForUsage.ResourceIdentity, pcv));
                    }
                    break;

                case PolicyControlValueType.Valid:
                    if (Valid != pcv.GetValid())
                    {
                        // valid value has changed
                        changedValue = true;
                        Valid = pcv.GetValid();
                        changedPVs.Add(new PolicyControlValue(GroupForUsage.ResourceIdentity, pcv));
                    }
                    break;
            }

            // Severity, Remediation, UnsupportedBehavior and Active are not handled here, so
            // setting them returns an empty list and marks nothing modified.
            if (changedValue)
            {
                // update values on the control value
                UpdateControlValue(pcv);
                AddModifiedItem(pcv.ControlValueType);
                changedPVs.Add(pcv);
            }

            return (changedPVs);
        }

        /// <summary>
        /// Used to revert a policy value (back to document version)
        /// </summary>
        /// <param name="pcv">
        /// The control value being reverted
        /// </param>
        internal override void Revert(PolicyControlValue pcv)
        {
            // changing group - remove the pointer and adjust references...
            if (pcv.ControlValueType == PolicyControlValueType.Value)
                GroupForUsage.RemoveUsageRef(this.Id);

            // load control value into instance
            DocManager.InitializeFeatureUsageFromXml(this, pcv.ControlValueType, ResourceManager);

            // changing group - remove the pointer and adjust references...
            if (pcv.ControlValueType == PolicyControlValueType.Value)
                GroupForUsage.AddUsageRef(this.Id);

            RemoveModifiedItem(pcv.ControlValueType);

            UpdateControlValue(pcv);
        }

        /// <summary>
        /// Helper method - adds a control value to a list of modified policy values on the resource.
        /// </summary>
        /// <param name="item">
        /// The type of control value being added (validity, severity, etc.)
        /// </param>
        internal void AddModifiedItem(PolicyControlValueType item)
        {
            if (!modifiedItems.Contains(item))
                modifiedItems.Add(item);

            return;
        }

        /// <summary>
        /// Helper method - removes a control value from the collection of modified values
        /// </summary>
        /// <param name="item">The type of control value being removed from consieration</param>
        internal void RemoveModifiedItem(PolicyControlValueType item)
        {
            modifiedItems.Remove(item);
        }

        /// <summary>
        /// Used to update a policy control value incase the underlying resource has changed.
        /// </summary>
        /// <param name="pcVal">
        /// Control value to change.
        /// </param>
        internal void UpdateControlValue(PolicyControlValue pcVal)
        {
            switch (pcVal.ControlValueType)
            {
                case PolicyControlValueType.Value:
                    pcVal.SetValue(GroupForUsage.Id);
                    break;

                case PolicyControlValueType.Include:
                    pcVal.SetValue(Include);
                    break;

                case PolicyControlValueType.Valid:
                    pcVal.SetValue(Valid);
                    break;

                case PolicyControlValueType.Active:
                    pcVal.SetValue(IsActive);
                    break;

                case PolicyControlValueType.UnsupportedBehavior:
                case PolicyControlValueType.Remediation:
                case PolicyControlValueType.Severity:
                default:
                    // nothing to do...
                    break;
            }
        }

        /// <summary>
        /// Used to push the control value XML back into the policy document.
        /// </summary>
        /// <param name="pcv">
        /// The control value being finalized
        /// </param>
        internal override void Finalize(PolicyControlValue pcv)
        {
            // update the document...
            DocManager.UpdateXmlFeatureUsage(this, pcv.ControlValueType);

            // and fix modified items...
            RemoveModifiedItem(pcv.ControlValueType);

            // isDirty is only ever set here and never cleared in this class.
            if (!isDirty)
                isDirty = true;

            UpdateControlValue(pcv);
        }

        /// <summary>
        /// Used to get the group guid for a feature usage
        /// </summary>
        /// <param name="gid">
        /// The guid of the group assocated with the feature usage (out value)
        /// </param>
        /// <returns>
        /// True if the feature usage class is mapping to a group
        /// </returns>
        internal override bool TryGroupReference(out Guid gid)
        {
            // Always true: a usage always maps to a group. GroupForUsage must be set, or this
            // throws.
            gid = GroupForUsage.Id;

            return true;
        }

        /// <summary>
        /// Indication of whether the policy resource has been modified from the base policy.
        /// Is true whether or not the policy was opened ReadAndEdit.
        /// </summary>
        internal override bool IsModified
        {
            get
            {
                if (modifiedItems.Count > 0)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Boolean indicator that is true if the feature usage is valid - false otherwise.
        /// </summary>
        public override bool IsValid
        {
            get { return Valid; }
        }

        /// <summary>
        /// Boolean indicator that is true if the policy resource is included - false otherwise.
        /// </summary>
        public override bool IsIncluded
        {
            get { return Include; }
        }

        /// <summary>
        /// Boolean indicator that is true if the policy resource is active - false otherwise.
        /// A policy resource being active implies that it is both valid and includeded
        /// in the effective policy applied to the device.
        /// </summary>
        internal override bool IsActive
        {
            get
            {
                // Active requires both flags; for example, Valid true with Include false gives
                // false.
                if (Valid && Include)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Severity being applied to the policy resource.  Set only for policy resources that
        /// are read/write.  Not settable on feature usages.
        /// </summary>
         public override SeverityType Severity
        {
            get 
            { 
                return GroupForUsage.Severity; 
            }
            // The setter is empty so that assignment compiles on the base type; the group's value
            // is unchanged.
            set {} // Settable for labels...
        }

        /// <summary>
        /// Remediation being applied to the policy resource.  Set only for policy resources that
        /// are read/write.
        /// </summary>
         public override RemediationType Remediation
        {
            get 
            { 
                return GroupForUsage.Remediation; 
            }
            set {} // Settable for labels...
        }

        /// <summary>
        /// Boolean indicator that the value should be set (true) or not set (false) if the
        /// device does not support the referenced resource.
        /// </summary>
         public override UnsupportedBehaviorType UnsupportedBehavior
         {
             get 
             { 
                 return GroupForUsage.UnsupportedBehavior; 
             }
             set {} // Settable for labels...
         }
    }
}
