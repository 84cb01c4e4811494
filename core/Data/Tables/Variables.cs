namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>
    /// A configuration variable; its scope is the combination of the ids that are set (none: a
    /// system variable). ValueType_Code: S scalar, V vector, M map.
    /// </summary>
    public sealed class Variables
    {
        public int Variable_Id { get; set; }
        public string Variable_Name { get; set; }
        public byte[] Variable_Value { get; set; }
        public string ValueType_Code { get; set; }
        public bool Sensitive_Indicator { get; set; }
        public bool EvaluateVariables_Indicator { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public int? ServerRole_Id { get; set; }
        public string ServerRole_Name { get; set; }
        public int? Server_Id { get; set; }
        public string Server_Name { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public string ApplicationGroup_Name { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Deployable_Id { get; set; }
        public string Deployable_Name { get; set; }
    }
}
