/*
 * Holds one policy control value: an identity, a type tag, and either a single LabelValue, a list
 * of child control values, or both. The typed SetValue overloads check that the type tag allows
 * the argument and then convert it into a fresh LabelValue: booleans stay booleans, enum members
 * become lowercase strings, and guids are wrapped. The object overload picks a conversion by the
 * type tag and parses strings. The typed getters require an exact type match and convert the
 * stored label back. Set the type tag, by constructor or property, before using any checking
 * setter, because every check reads it.
 */
using System;
using System.Collections.Generic;
using Common;

namespace PolicyFramework
{
    public class PolicyControlValue
    {
        // the control value Identity in the Policy Database. This must be fully 
        // defined (org, device, and user) for return of policies from the Populate
        // routine
        private ItemId controlValueId = null;

        // The control value type which will do validation checks of the value list
        // including valid english values for the control lists and valid data sets of
        // input and inclusion lists
        private PolicyControlValueType controlValueType;

        // This describes the details of the control value and allows the end user
        // to identify what value(s) they wish to identify in the control
        private LabelValue labelValue = null;

        // include the ability to make a list of control values
        private List<PolicyControlValue> groupValues = null;

        /// <summary>
        /// Public messages passed to the exception factories; the private NoValueForTypeError below
        /// is used only by the getters and by the Value and GroupValues properties.
        /// </summary>
        public const string UnknownControlValueError = "Control value type is unknown.";
        public const string InvalidValueForTypeError = "Value provided can not be used for contents.";
        private const string NoValueForTypeError = "Value is not of correct type";

        public PolicyControlValue() { }

        /// <summary>
        /// Copies type, label and group list from oldVal under a new identity. The label is copied
        /// through the LabelValue copy constructor, and the group list is a new list holding the
        /// same child references, so edits to a shared child show through both.
        /// </summary>
        public PolicyControlValue(ItemId newId, PolicyControlValue oldVal)
        {
            controlValueId = newId;
            controlValueType = oldVal.controlValueType;
            SetValue(oldVal);
        }

        public PolicyControlValue(ItemId refIdentity, PolicyControlValueType type)
        {
            controlValueId = refIdentity;
            controlValueType = type;
        }

        public void SetValue(UnsupportedBehaviorType ub)
        {
            // Each typed overload accepts its own type tag and also the generic Value tag.
            if ((controlValueType != PolicyControlValueType.UnsupportedBehavior) && (controlValueType != PolicyControlValueType.Value))
            { throw LocksmithValueException.CreateAndProcessValueException(InvalidValueForTypeError); }

            SetUnsupportedBehaviorValue(ub);
        }

        public void SetValue(SeverityType sev)
        {
            if ((controlValueType != PolicyControlValueType.Severity) && (controlValueType != PolicyControlValueType.Value))
            { throw LocksmithValueException.CreateAndProcessValueException(InvalidValueForTypeError); }

            SetSeverityValue(sev);
        }

        public void SetValue(RemediationType rem)
        {
            if ((controlValueType != PolicyControlValueType.Remediation) && (controlValueType != PolicyControlValueType.Value))
            { throw LocksmithValueException.CreateAndProcessValueException(InvalidValueForTypeError); }

            SetRemediationValue(rem);
        }

        public void SetValue(bool val)
        {
            if ((controlValueType != PolicyControlValueType.Include) && (controlValueType != PolicyControlValueType.Active) && (controlValueType != PolicyControlValueType.Valid)  && (controlValueType != PolicyControlValueType.Value))
            { throw LocksmithValueException.CreateAndProcessValueException(InvalidValueForTypeError); }

            SetBooleanValue(val);
        }

        /// <summary>
        /// A group list can only be attached to a Value-typed control. A null list throws from
        /// AddRange in SetGroupValue.
        /// </summary>
        public void SetValue(List<PolicyControlValue> vals)
        {
            if ((controlValueType != PolicyControlValueType.Value))
            { throw LocksmithValueException.CreateAndProcessValueException(InvalidValueForTypeError); }

            SetGroupValue(vals);
        }

        /// <summary>
        /// No type check here. A null label leaves the current label unchanged, and a non-null
        /// label is stored as a copy, unlike the Value property setter, which stores the reference
        /// it is given.
        /// </summary>
        public void SetValue(LabelValue val)
        {
            SetLabelValue(val);
        }

        /// <summary>
        /// Copies whichever parts pcv has. Parts it lacks leave this instance's current label or
        /// group list as they were, and the type tag is never copied.
        /// </summary>
        public void SetValue(PolicyControlValue pcv)
        {
            if (pcv.HasValue)
            { SetLabelValue(pcv.Value); }

            if (pcv.HasGroupValues)
            { SetGroupValue(pcv.GroupValues); }
        }

        public void SetValue(Guid refVal)
        {
            if (controlValueType != PolicyControlValueType.Value)
            { throw LocksmithValueException.CreateAndProcessValueException(InvalidValueForTypeError); }

            SetReferenceValue(refVal);
        }

        /// <summary>
        /// Null contents is silently ignored. Otherwise the type tag picks the parser. For example,
        /// with type Active, the string "False" becomes a boolean label false, while "no" throws
        /// InvalidValueForTypeError.
        /// </summary>
        public void SetValue(object contents)
        {
            if (contents == null)
            { return; }

            switch (controlValueType)
            {
                case (PolicyControlValueType.Value):
                    {
                        // For a Value-typed control, this only updates an existing label and
                        // cannot create one, so a label must already have been set through another
                        // overload.
                        SetLabelValue(contents);
                        break;
                    }
                case (PolicyControlValueType.Active):
                case (PolicyControlValueType.Valid):
                case (PolicyControlValueType.Include):
                    {
                        SetBooleanValue(contents);
                        break;
                    }
                case (PolicyControlValueType.Remediation):
                    {
                        SetRemediationValue(contents);
                        break;
                    }
                case (PolicyControlValueType.Severity):
                    {
                        SetSeverityValue(contents);
                        break;
                    }
                case (PolicyControlValueType.UnsupportedBehavior):
                    {
                        SetUnsupportedBehaviorValue(contents);
                        break;
                    }
                default:
                    {
                        throw LocksmithValueException.CreateAndProcessValueException(UnknownControlValueError);
                    }
            }
        }

        /// <summary>
        /// Replaces any earlier list rather than appending to it.
        /// </summary>
        private void SetGroupValue(List<PolicyControlValue> newVal)
        {
            groupValues = new List<PolicyControlValue>();
            groupValues.AddRange(newVal);
        }

        private void SetReferenceValue(Guid refVal)
        {
            labelValue = new LabelValue(refVal);
        }

        private void SetLabelValue(LabelValue labVal)
        {
            if (labVal != null)
            { labelValue = new LabelValue(labVal); }
        }

        /// <summary>
        /// With no existing label, this throws UnknownControlValueError rather than the
        /// invalid-value message.
        /// </summary>
        private void SetLabelValue(object contents)
        {
            if (HasValue)
            {
                labelValue.SetValue(contents);
                return;
            }
            throw LocksmithValueException.CreateAndProcessValueException(UnknownControlValueError);
        }

        /// <summary>
        /// Accepts a real bool or a string that Boolean.TryParse understands ("true"/"false" in any
        /// letter case, surrounding whitespace allowed). Any other type, or a string that fails to
        /// parse, throws and leaves the old label in place.
        /// </summary>
        private void SetBooleanValue(object contents)
        {
            bool boolContents;
            bool acceptableValue = false;

            if (contents is bool)
            {
                acceptableValue = true;
                boolContents = (bool)contents;
                labelValue = new LabelValue(boolContents);
            }
            else if (contents is string)
            {
                acceptableValue = System.Boolean.TryParse(contents as string, out boolContents);
                if (acceptableValue)
                { labelValue = new LabelValue(boolContents); }
            }

            if (!acceptableValue)
            { throw LocksmithValueException.CreateAndProcessValueException(InvalidValueForTypeError); }
        }

        /// <summary>
        /// Strings only. The case-insensitive Enum.Parse means any capitalisation of a member name
        /// is accepted, and the member is then stored in lowercase by the typed overload. Unknown
        /// names raise ArgumentException, which is turned into InvalidValueForTypeError.
        /// </summary>
        private void SetRemediationValue(object contents)
        {
            RemediationType remVal = default(RemediationType);

            if (contents is string)
            {
                try
                {
                    // This call resolves to the RemediationType overload because remVal is typed
                    // as the enum, so it does not recurse back into this method.
                    remVal = (RemediationType)Enum.Parse(typeof(RemediationType), (string)contents, true);
                    SetRemediationValue(remVal);
                }
                catch (ArgumentException)
                { throw LocksmithValueException.CreateAndProcessValueException(InvalidValueForTypeError); }
            }
            else
            { throw LocksmithValueException.CreateAndProcessValueException(InvalidValueForTypeError); }
        }

        private void SetRemediationValue(RemediationType rem)
        {
            labelValue = new LabelValue(rem.ToString().ToLower(), ValueContentsType.Value, ValueTypeType.String);
        }

        /// <summary>
        /// Follows the same steps as SetRemediationValue: case-insensitive parse of a string, then
        /// storage as a lowercase string label. Non-string contents throw.
        /// </summary>
        private void SetSeverityValue(object contents)
        {
            SeverityType sevVal = default(SeverityType);

            if (contents is string)
            {
                try
                {
                    sevVal = (SeverityType)Enum.Parse(typeof(SeverityType), (string)contents, true);
                    SetSeverityValue(sevVal);
                }
                catch (ArgumentException)
                { throw LocksmithValueException.CreateAndProcessValueException(InvalidValueForTypeError); }
            }
            else
            { throw LocksmithValueException.CreateAndProcessValueException(InvalidValueForTypeError); }
        }

        private void SetSeverityValue(SeverityType sev)
        {
            labelValue = new LabelValue(sev.ToString().ToLower(), ValueContentsType.Value, ValueTypeType.String);
        }

        /// <summary>
        /// Follows the same steps for unsupported-behavior values. The None default is overwritten
        /// by the parse or never used, because failure throws.
        /// </summary>
        private void SetUnsupportedBehaviorValue(object contents)
        {
            UnsupportedBehaviorType ub = UnsupportedBehaviorType.None;

            if (contents is string)
            {
                try
                {
                    ub = (UnsupportedBehaviorType)Enum.Parse(typeof(UnsupportedBehaviorType), (string)contents, true);
                    SetUnsupportedBehaviorValue(ub);
                }
                catch (ArgumentException)
                { throw LocksmithValueException.CreateAndProcessValueException(InvalidValueForTypeError); }
            }
            else
            { throw LocksmithValueException.CreateAndProcessValueException(InvalidValueForTypeError); }
        }

        /// <summary>
        /// The lowercase member name is stored as a string label. The getter parses it back
        /// ignoring case, so the lowercasing round-trips.
        /// </summary>
        private void SetUnsupportedBehaviorValue(UnsupportedBehaviorType ub)
        {
            string val = ub.ToString().ToLowerInvariant();

            labelValue = new LabelValue(val, ValueContentsType.Value, ValueTypeType.String);
        }

        /// <summary>
        /// Only an exact Include tag is accepted here, even though SetValue(bool) also allows the
        /// Value tag. So a boolean stored on a Value-typed control cannot be read through this
        /// getter.
        /// </summary>
        public bool GetInclude()
        {
            if (controlValueType != PolicyControlValueType.Include)
            { throw LocksmithValueException.CreateAndProcessValueException(NoValueForTypeError); }

            return labelValue.ValueAsBool();
        }

        public bool GetValid()
        {
            if (controlValueType != PolicyControlValueType.Valid)
            { throw LocksmithValueException.CreateAndProcessValueException(NoValueForTypeError); }

            return labelValue.ValueAsBool();
        }

        public SeverityType GetSeverity()
        {
            if (controlValueType != PolicyControlValueType.Severity)
            { throw LocksmithValueException.CreateAndProcessValueException(NoValueForTypeError); }

            // The stored lowercase name is parsed back to the enum with ignoreCase set to true.
            // Parsing it with ignoreCase false would fail for any member whose declared name has
            // capitals.
            return (SeverityType)Enum.Parse(typeof(SeverityType), labelValue.ValueAsString(), true);
        }

        public RemediationType GetRemediation()
        {
            if (controlValueType != PolicyControlValueType.Remediation)
            { throw LocksmithValueException.CreateAndProcessValueException(NoValueForTypeError); }

            return (RemediationType)Enum.Parse(typeof(RemediationType), labelValue.ValueAsString(), true);
        }

        public bool GetActive()
        {
            if (controlValueType != PolicyControlValueType.Active)
            { throw LocksmithValueException.CreateAndProcessValueException(NoValueForTypeError); }

            return labelValue.ValueAsBool();
        }

        public UnsupportedBehaviorType GetUnsupportedBehavior()
        {
            if (controlValueType != PolicyControlValueType.UnsupportedBehavior)
            { throw LocksmithValueException.CreateAndProcessValueException(NoValueForTypeError); }

            return (UnsupportedBehaviorType)Enum.Parse(typeof(UnsupportedBehaviorType), labelValue.ValueAsString(), true);
        }

        /// <summary>
        /// return control identification for this control value.
        /// </summary>
        public ItemId ControlValueIdentity
        {
            get { return controlValueId; }
            // The setter stores a new ItemId built from the given one, while the getter returns
            // the held instance itself.
            set { controlValueId = new ItemId(value); }
        }

        /// <summary>
        /// return type of control value.
        /// </summary>
        public PolicyControlValueType ControlValueType
        {
            get { return controlValueType; }
            set { controlValueType = value; }
        }

        /// <summary>
        /// return label of control.
        /// </summary>
        public LabelValue Value
        {
            // Reading this throws when no label has been set, so check HasValue first.
            get { return HasValue ? labelValue : throw LocksmithPolicyException.CreateAndProcessPolicyException(NoValueForTypeError); }
            // Stores the given reference directly, with no copy and no type check. Null is allowed
            // and makes HasValue false.
            set { labelValue = value; }
        }

        /// <summary>
        /// return group nod values of a control.
        /// </summary>
        public List<PolicyControlValue> GroupValues
        {
            // Returns the held list itself, so callers can change this control's children through
            // it. It throws when no group was ever set.
            get { return HasGroupValues ? groupValues : throw LocksmithPolicyException.CreateAndProcessPolicyException(NoValueForTypeError); }
        }

        /// <summary>
        /// True once any setter has stored a label, regardless of the type tag.
        /// </summary>
        public bool HasValue
        {
            get
            {
                if (labelValue != null)
                { return true; }

                return false;
            }
        }

        public bool HasGroupValues
        {
            get
            {
                if (groupValues != null)
                { return true; }

                return false;
            }
        }
        /// <summary>
        /// Two values match when their type tags are equal and their labels match by
        /// LabelValue.LabelsMatch. Group values and identities are not compared, so two controls
        /// with different children can still match.
        /// </summary>
        public bool ContentsMatch(PolicyControlValue compareValue)
        {
            bool isSame = false;
            // first do simple check for the control value type
            if (this.controlValueType == compareValue.controlValueType)
            {
                // second check if the "value" data matches
                if (this.labelValue.LabelsMatch(compareValue.labelValue))
                {
                    isSame = true;
                }
            }
            return isSame;
        }
    }
}
