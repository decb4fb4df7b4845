/*
 * Builds a new Standard policy from a value object, prints its labels sorted by name, and sets
 * PLSmtpMaxAttach to 16. It then writes the policy's XML into the same value object and opens it
 * again for editing to print the stored value.
 */
using System;
using System.Linq;

using BusinessObjects;
using Common;
using PolicyFramework;

// Creates a new policy of the Standard set, changes one setting and reads it back from the
// reopened policy.
PolicyVO vo = new PolicyVO
{
    PolicyMetaDataVO = new PolicyMetaDataVO { ID = Guid.NewGuid(), Name = "Office", PolicySetId = "Standard", PolicyState = PolicyState.New },
};
Policy policy = new Policy(vo);

Console.WriteLine("New policy {0}, version {1}:", policy.PolicyName, policy.Version);
foreach (PolicyLabel label in policy.PolicyLabels.OrderBy(l => l.Name, StringComparer.Ordinal))
{
    Console.WriteLine("  {0} = {1}", label.Name, label.Value.ValueAsString());
}

ItemId smtp = new ItemId("PLSmtpMaxAttach");
PolicyControlValue pcv = policy.GetControlValue(smtp, PolicyControlValueType.Value);
pcv.SetValue("16");
policy.SetPolicyValue(pcv);
policy.FinalizePolicyValue(pcv);
Console.WriteLine("Set {0} to {1}", smtp.Name, pcv.Value.ValueAsString());

// The XML goes into the value object before the second construction, since that construction is
// given only this object.
vo.PolicyXML = policy.PolicyXml;
vo.PolicyMetaDataVO.PolicyState = PolicyState.ReadAndEdit;
Policy reopened = new Policy(vo);
Console.WriteLine("Reopened: {0} = {1}", smtp.Name, reopened.GetControlValue(new ItemId(smtp.Name), PolicyControlValueType.Value).Value.ValueAsString());
