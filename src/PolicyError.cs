/*
 * A plain holder for one error: a health-check error code and the policy labels it flags, exposed
 * as virtual get/set properties without checks. Both start empty, not null, until a caller assigns
 * null.
 */
using System.Collections.Generic;

namespace PolicyFramework
{
    public class PolicyError
    {
        private List<PolicyLabel> labels = new List<PolicyLabel>();// Labels that are in RED boxes
        private string errorCode = string.Empty;// HealthCheck error code

        public PolicyError()
        {
        }

        public virtual List<PolicyLabel> Labels
        {
            get 
            { 
                return labels; 
            } 
            set 
            { 
                labels = value; 
            } 
        }

        public virtual string ErrorCode 
        {
            get 
            { 
                return errorCode; 
            } 
            set 
            { 
                errorCode = value; 
            } 
        }
    }
}
