/*
 * Builds Policy objects for the tests by wrapping XML and metadata in a PolicyVO. A null XML gives
 * a new policy. Otherwise the XML is opened in the given state and version, by default editable at
 * the latest version. Every policy gets the name "Office" and the policy set "Standard", with a
 * fresh id each time.
 */
using System;

using BusinessObjects;
using Common;
using PolicyFramework;

namespace PolicyFramework.Tests
{
    /// <summary>
    /// Opens policies of the shipped Standard set as a caller does.
    /// </summary>
    internal static class Policies
    {
        internal static Policy New()
        {
            // A new policy gets a null version as well as null XML.
            return new Policy(Vo(PolicyState.New, null, null));
        }

        internal static Policy Open(string xml, PolicyState state = PolicyState.ReadAndEdit, string version = PolicyMigrator.LatestVersion)
        {
            return new Policy(Vo(state, xml, version));
        }

        internal static PolicyVO Vo(PolicyState state, string xml, string version)
        {
            return new PolicyVO
            {
                PolicyXML = xml,
                PolicyMetaDataVO = new PolicyMetaDataVO
                {
                    ID = Guid.NewGuid(),
                    Name = "Office",
                    Version = version,
                    PolicySetId = "Standard",
                    PolicyState = state,
                },
            };
        }

        internal static string Value(Policy policy, ItemId id)
        {
            // Reads the Value control for the identity; GetControlValue throws when the identity
            // matches no instance or several.
            return policy.GetControlValue(id, PolicyControlValueType.Value).Value.ValueAsString();
        }

        /// <summary>
        /// Sets the value through the policy and finalizes each control value it hands back.
        /// </summary>
        internal static void SetAndFinalize(Policy policy, ItemId id, PolicyControlValueType type, object contents)
        {
            PolicyControlValue pcv = policy.GetControlValue(id, type);
            pcv.SetValue(contents);
            // Finalizes every control value SetPolicyValue reports, including members changed by a
            // group edit.
            foreach (PolicyControlValue changed in policy.SetPolicyValue(pcv))
            {
                policy.FinalizePolicyValue(changed);
            }
        }
    }
}
