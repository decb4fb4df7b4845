/*
 * Holds the outcome of one constraint check. ConstraintValidationResult carries a severity, an
 * action, flags for a policy correction and a UI update, optional SupportingTextValue strings, and
 * a list of control values. HasSupportingText and HasFixValues are worked out from those fields
 * rather than stored. Every member is a plain get/set pair with no checks.
 */
using System.Collections.Generic;
using BusinessObjects;
using Common;

namespace PolicyFramework
{
	/// <summary>
	/// Supporting text for a constraint result.
	/// </summary>
    public class SupportingTextValue
	{
        private string textId;
        private string displayText;
        private string moreHelpText;
        private string questionText;

        public string TextId
        {
            get { return textId; }
            set { textId = value; }
        }

        /// <summary>
        /// Text reads and writes the displayText field; the property and field names differ.
        /// </summary>
        public string Text
        {
            get { return displayText; }
            set { displayText = value; }
        }

        public string Question
        {
            get { return questionText; }
            set { questionText = value; }
        }

        public string MoreHelp
        {
            get { return moreHelpText; }
            set { moreHelpText = value; }
        }

        public SupportingTextValue()
        {
        }
	}

    public class ConstraintValidationResult
    {
        private ConstraintSeverityType constraintSeverity;
        private SupportingTextValue supportingText;
        private ConstraintActionType actionType;

        private CorrectionProvidedType polCorrection;
        private UiUpdateProvidedType uiUpdate;

        /// <summary>
        /// Starts as an empty list so HasFixValues is false on a new result. HasFixValues reads
        /// Count, so the list must not be set to null.
        /// </summary>
        private List<PolicyControlValue> policyValues = new List<PolicyControlValue>();

        #region Constraint agent only properties
        private string actionGroupId;
        #endregion

        public ConstraintSeverityType ConstraintSeverity
        {
            get { return constraintSeverity; }
            set { constraintSeverity = value; }
        }

        public ConstraintActionType ConstraintAction
        {
            get { return actionType; }
            set { actionType = value; }
        }

        /// <summary>
        /// True once any SupportingTextValue is assigned, even if all its strings are null or
        /// empty.
        /// </summary>
        public bool HasSupportingText
        {
            get { if (supportingText != null) return true; else return false; }
        }

        /// <summary>
        /// Goes through the PolicyValues property, so a list swapped in by the setter is the one
        /// counted; one or more control values makes it true.
        /// </summary>
        public bool HasFixValues
        {
            get { if (PolicyValues.Count > 0) return true; else return false; }
        }

        public SupportingTextValue SupportingText
        {
            get { return supportingText; }
            set { supportingText = value; }
        }

        public UiUpdateProvidedType UiUpdateProvided
        {
            get { return uiUpdate; }
            set { uiUpdate = value; }
        }

        public CorrectionProvidedType PolicyCorrection
        {
            get { return polCorrection; }
            set { polCorrection = value; }
        }

        public List<PolicyControlValue> PolicyValues
        {
            get { return policyValues; }
            set { policyValues = value; }
        }

        public string ActionGroupId
        {
            get { return actionGroupId; }
            set { actionGroupId = value; }
        }

        /// <summary>
        /// Apart from policyValues, the fields keep their defaults: the enum fields hold their zero
        /// values and the strings and supporting text are null until set.
        /// </summary>
        public ConstraintValidationResult()
        {
            // intentionally blank
        }
    }
}
