using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.XPath;

using Common;

namespace PolicyFramework
{
    /// <summary>
    /// Base abstract class for all policy resources.
    /// Contains all common attributes for policy labels and feature usages.
    /// </summary>
    public abstract class PolicyResource
    {
        /// <summary>
        /// Name (ergonimic) of the policy resource.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The unique ID for the policy resource.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// XPath navigator to the XML source of the PolicyResource in the policy document.
        /// </summary>
        internal XPathNavigator ResourceNavigator { get; set; }

        // Pointer to the document manager
        private PolicyDocumentManager docManager;

        // Pointer to the resource manager
        private PolicyResourceManager resourceManager;

        /// <summary>
        /// PolicyResource Constructor
        /// </summary>
        /// <param name="resMan">
        /// A pointer to the Resource Manager
        /// </param>
        /// <param name="docMan">
        /// A pointer to the Document Manager
        /// </param>
        public PolicyResource(PolicyResourceManager resMan, PolicyDocumentManager docMan)
        {
            // Stored only here; subclasses reach them through DocManager and ResourceManager, so
            // both must be non-null before any choice lookup or control value request.
            resourceManager = resMan;
            docManager = docMan;
        }

        /// <summary>
        /// Removes a policy resource from the policy XML.
        /// </summary>
        internal void DeleteXmlFromPolicyDocument()
        {
            // Removes the node from the policy XML in place; the navigator must still point at
            // this resource's own element, or a different node is deleted.
            ResourceNavigator.DeleteSelf();
        }

        /// <summary>
        /// Default choice lookup for labels, keyed by Name: the document's per-resource choices
        /// reference wins, otherwise the policy default reference is used. A null result means
        /// neither reference exists.
        /// </summary>
        internal virtual ReadOnlyCollection<ChoiceValue> PossibleChoices(PolicyControlValueType type)
        {
            ReadOnlyCollection<ChoiceValue> retChoices;

            switch (type)
            {
                case PolicyControlValueType.Remediation:
                    retChoices = DocManager.PolicyDefaults.ChoicesRemediation(Name, DocManager);
                    break;

                case PolicyControlValueType.Severity:
                    retChoices = DocManager.PolicyDefaults.ChoicesSeverity(Name, DocManager);
                    break;

                case PolicyControlValueType.UnsupportedBehavior:
                    retChoices = DocManager.PolicyDefaults.ChoicesUnsupportedBehavior(Name, DocManager);
                    break;

                case PolicyControlValueType.Value:
                    retChoices = DocManager.PolicyDefaults.ChoicesValue(Name, DocManager);
                    break;

                // Only Remediation, Severity, UnsupportedBehavior and Value carry choices;
                // Include, Valid, Active and None reach this branch, which logs and throws.
                default:
                    throw LocksmithPolicyException.CreateAndProcessPolicyException(PolicyDefaults.UnknownChoicesError);
            }

            return retChoices;
        }

        /// <summary>
        /// A fresh ItemId is built on each read, so changes made to the returned object never reach
        /// this resource.
        /// </summary>
        public ItemId ResourceIdentity
        {
            get
            {
                ItemId identity = new ItemId(Name);
                identity.UniqueId = Id;
                identity.Resource = ResourceType.Policy;
                return identity;
            }
        }

        internal PolicyDocumentManager DocManager
        {
            get { return docManager; }
        }

        internal PolicyResourceManager ResourceManager
        {
            get { return resourceManager; }
        }

        /// <summary>
        /// Finalize writes the control value into the XML document; Revert reloads it from the
        /// document. Both update the passed control value to match.
        /// </summary>
        internal abstract void Finalize(PolicyControlValue pcv);
        internal abstract void Revert(PolicyControlValue pcv);

        /// <summary>
        /// Gets the control value of the type requested.
        /// </summary>
        /// <param name="pcType">
        /// The control value type (PolicyControlValueType) requested.
        /// </param>
        /// <returns>
        /// A policy control value of the requested type.  Note:  the policy control
        /// value is not initialized with a policy reference.
        /// </returns>
        public abstract PolicyControlValue GetControlValue(PolicyControlValueType pcType);

        /// <summary>
        /// Metod used to set policy values (value, severity, remediation, unsupported.)
        /// </summary>
        /// <param name="val">
        /// The type and value being set.
        /// </param>
        /// <returns>
        /// A collection of changed (active) policy control values
        /// </returns>
        internal abstract List<PolicyControlValue> Set(PolicyControlValue val);

        /// <summary>
        /// Here to support usage and group mapping from within the model.
        /// </summary>
        /// <param name="gid">
        /// The group ID as a return - if there is one.  If no group false is returned
        /// </param>
        /// <returns>
        /// Whether the resource contains a group id reference - true yes false no.  The value the
        /// gid is set to only valid when the call returns true.
        /// </returns>
        internal abstract bool TryGroupReference(out Guid gid);

        /// <summary>
        /// Indication of whether the policy resource has been modified from the base policy.
        /// Is true whether or not the policy was opened ReadAndEdit.
        /// </summary>
        internal abstract bool IsModified { get; }

        /// <summary>
        /// Boolean indicator that is true if the policy resource is valid - false otherwise.
        /// </summary>
        public abstract bool IsValid { get; }

        /// <summary>
        /// Boolean indicator that is true if the policy resource is active - false otherwise.
        /// A policy resource being active implies that it is both valid and includeded
        /// in the effective policy applied to the device.
        /// </summary>
        internal abstract bool IsActive { get; }

        /// <summary>
        /// Boolean indicator that is true if the policy resource is included - false otherwise.
        /// </summary>
        public abstract bool IsIncluded { get; }

        /// <summary>
        /// Remediation being applied to the policy resource.  Set only for policy resources that
        /// are read/write.
        /// </summary>
        public abstract RemediationType Remediation { get; set; }

        /// <summary>
        /// Severity being applied to the policy resource.  Set only for policy resources that
        /// are read/write.
        /// </summary>
        public abstract SeverityType Severity { get; set; }

        /// <summary>
        /// Boolean indicator that the value should be set (true) or not set (false) if the
        /// device does not support the referenced resource.
        /// </summary>
        public abstract UnsupportedBehaviorType UnsupportedBehavior { get; set; }
    }
}
