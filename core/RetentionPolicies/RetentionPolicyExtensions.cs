using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.RetentionPolicies
{
    public static class RetentionPolicyExtensions
    {
        /// <summary>
        /// The policy's name, or for an unnamed policy what it purges ("Purge Builds").
        /// </summary>
        public static string GetFriendlyName(this RetentionPolicies_Extended policy)
        {
            if (!string.IsNullOrWhiteSpace(policy.RetentionPolicy_Name))
                return policy.RetentionPolicy_Name;

            return "Purge " + RetentionPolicyTypeCodes.GetName(policy.PurgeType_Code);
        }
    }
}
