namespace Privobex.BuildMaster.ApiKeys
{
    /// <summary>
    /// What an API key may reach; stored as persisted object XML in the key's ApiKey_Configuration column.
    /// </summary>
    public sealed class ApiKey
    {
        public bool AllowNativeApi { get; set; }
        public bool CanViewInfrastructure { get; set; }
        public bool CanUpdateInfrastructure { get; set; }
        public bool AllowReleaseAndPackageDeploymentApi { get; set; }
        public bool AllowApplicationManagementApi { get; set; }
        public bool AllowVariablesManagementApi { get; set; }
        public bool AllowCIBadgeApi { get; set; }
        /// <summary>The user whose credentials requests with this key run under; null for the API key user.</summary>
        public string ImpersonateUser { get; set; }
    }
}
