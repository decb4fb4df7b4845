using System.Collections.ObjectModel;

using Common;

namespace PolicyFramework
{
    public class PolicyDefaults
    {
        public const string UnknownChoicesError = "Requested value does not have choices.";

        internal string CurrentPolicyVersion { get; set; }

        internal int MaxInstances { get; set; }
        internal int MinInstances { get; set; }

        internal bool PolicyDefaultInclude { get; set; }
        internal bool PolicyDefaultValid { get; set; }

        internal SeverityType PolicyDefaultSeverity { get; set; }
        internal RemediationType PolicyDefaultRemediation { get; set; }
        internal UnsupportedBehaviorType PolicyDefaultUnsupportedBehavior { get; set; }

        internal string ValueChoicesRef { get; set; }
        internal string SeverityChoicesRef { get; set; }
        internal string RemediationChoicesRef { get; set; }
        internal string UnsupportedBehaviorChoicesRef { get; set; }

        public PolicyDefaults()
        {
            // intentionally blank
        }
        /// <summary>
        /// The resource's own choices reference in the document takes priority; the policy-wide
        /// reference is the fallback and may be null.
        /// </summary>
        public string ChoicesReferenceRemediation(string name, PolicyDocumentManager docMan)
        {
            string cr;

            // first look in the document for the requested resource,
            // then fall back to the policy default.
            if (!docMan.HasChoicesReference(name, PolicyDocumentManager.RemediationChoicesRefElement, out cr))
                cr = this.RemediationChoicesRef;

            return cr;
        }

        public string ChoicesReferenceSeverity(string name, PolicyDocumentManager docMan)
        {
            string cr;

            // first look in the document for the requested resource,
            // then fall back to the policy default.
            if (!docMan.HasChoicesReference(name, PolicyDocumentManager.SeverityChoicesRefElement, out cr))
                cr = this.SeverityChoicesRef;

            return cr;
        }

        public string ChoicesReferenceUnsupportedBehavior(string name, PolicyDocumentManager docMan)
        {
            string cr;

            // first look in the document for the requested resource,
            // then fall back to the policy default.
            if (!docMan.HasChoicesReference(name, PolicyDocumentManager.UnsupportedBehaviorChoicesRefElement, out cr))
                cr = this.UnsupportedBehaviorChoicesRef;

            return cr;
        }

        public string ChoicesReferenceValue(string name, PolicyDocumentManager docMan)
        {
            string cr;

            // first look in the document for the requested resource,
            // then fall back to the policy default.
            if (!docMan.HasChoicesReference(name, PolicyDocumentManager.ValueChoicesRefElement, out cr))
                cr = this.ValueChoicesRef;

            return cr;
        }

        /// <summary>
        /// Interface to get policy default remediation choices
        /// </summary>
        public ReadOnlyCollection<ChoiceValue> ChoicesRemediationDefault()
        {
            return ChoiceManager.Instance.GetChoicesById(RemediationChoicesRef);
        }

        /// <summary>
        /// Interface to get policy default severity choices
        /// </summary>
        public ReadOnlyCollection<ChoiceValue> ChoicesSeverityDefault()
        {
            return ChoiceManager.Instance.GetChoicesById(SeverityChoicesRef);
        }

        /// <summary>
        /// Interface to get policy default unsupported behavior choices
        /// </summary>
        public ReadOnlyCollection<ChoiceValue> ChoicesUnsupportedBehaviorDefault()
        {
            return ChoiceManager.Instance.GetChoicesById(UnsupportedBehaviorChoicesRef);
        }

        /// <summary>
        /// Gets the choices for remediation - will find the "effective" version - group/policy/resource
        /// </summary>
        /// <param name="name">Name of the resource</param>
        /// <param name="docMan">Document manager</param>
        /// <returns>Readonly collection of choices</returns>
        public ReadOnlyCollection<ChoiceValue> ChoicesRemediation(string name, PolicyDocumentManager docMan)
        {
            ReadOnlyCollection<ChoiceValue> col = null;
            string cr = ChoicesReferenceRemediation(name, docMan);

            // A null reference returns null instead of asking ChoiceManager, so callers must
            // handle null as "no choices".
            if (cr != null)
            {
                col = ChoiceManager.Instance.GetChoicesById(cr);
            }
            return (col);
        }

        /// <summary>
        /// Gets the choices for unsupported behavior - will find the "effective" version - group/policy/resource
        /// </summary>
        /// <param name="name">Name of the resource</param>
        /// <param name="docMan">Document manager</param>
        /// <returns>Readonly collection of choices</returns>
        public ReadOnlyCollection<ChoiceValue> ChoicesUnsupportedBehavior(string name, PolicyDocumentManager docMan)
        {
            ReadOnlyCollection<ChoiceValue> col = null;
            string choiceRef = ChoicesReferenceUnsupportedBehavior(name, docMan);

            if (choiceRef != null)
                col = ChoiceManager.Instance.GetChoicesById(choiceRef);

            return (col);
        }

        /// <summary>
        /// Gets the choices for severity - will find the "effective" version - group/policy/resource
        /// </summary>
        /// <param name="name">Name of the resource</param>
        /// <param name="docMan">Document manager</param>
        /// <returns>Readonly collection of choices</returns>
        internal ReadOnlyCollection<ChoiceValue> ChoicesSeverity(string name, PolicyDocumentManager docMan)
        {
            ReadOnlyCollection<ChoiceValue> col = null;
            string choiceRef = ChoicesReferenceSeverity(name, docMan);

            if (choiceRef != null)
                col = ChoiceManager.Instance.GetChoicesById(choiceRef);

            return (col);
        }

        /// <summary>
        /// Gets the choices for value - will find the "effective" version - group/policy/resource
        /// </summary>
        /// <param name="name">Name of the resource</param>
        /// <param name="docMan">Document manager</param>
        /// <returns>Readonly collection of choices</returns>
        internal ReadOnlyCollection<ChoiceValue> ChoicesValue(string name, PolicyDocumentManager docMan)
        {
            ReadOnlyCollection<ChoiceValue> col = null;
            string choiceRef = ChoicesReferenceValue(name, docMan);

            if (choiceRef != null)
                col = ChoiceManager.Instance.GetChoicesById(choiceRef);

            return (col);
        }
    }
}
