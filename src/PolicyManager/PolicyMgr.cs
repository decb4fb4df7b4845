/*
 * Reads policy data files as text from PolicyData under the application base directory: for each
 * policy set its types XML and policy schema, plus one common schema.
 */
using System;
using System.IO;

namespace PolicyManager
{
    /// <summary>
    /// The policy sets shipped in the PolicyData folder beside the assembly.
    /// </summary>
    public static class PolicyMgr
    {
        private static string PolicyDataFile(params string[] parts)
        {
            // Each call reads the file anew; set Standard gives PolicyData/Standard/Policy.xsd,
            // and a missing file throws.
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "PolicyData", Path.Combine(parts)));
        }

        public static string GetPolicyTypesData(string policySetId)
        {
            return PolicyDataFile(policySetId, "PolicyTypes.xml");
        }

        public static string GetPolicySchema(string policySetId)
        {
            return PolicyDataFile(policySetId, "Policy.xsd");
        }

        public static string GetCommonSchema()
        {
            return PolicyDataFile("Common.xsd");
        }
    }
}
