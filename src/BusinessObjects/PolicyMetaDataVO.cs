/*
 * Carries a policy's identity, name, version, policy set, state and server reference.
 */
using System;

namespace BusinessObjects
{
    public class PolicyMetaDataVO
    {
        public Guid ID { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public string PolicySetId { get; set; }

        public PolicyState PolicyState { get; set; }

        public ServerRefVO ServerRefVO { get; set; }

        /// <summary>
        /// Only Read is read-only; New and ReadAndEdit both count as editable.
        /// </summary>
        public bool IsReadOnly
        {
            get { return PolicyState == PolicyState.Read; }
        }
    }
}
