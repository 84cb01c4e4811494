/*
 * Holds a release's variable as raw value bytes, with a value type code and flags marking it
 * sensitive or inherited.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ReleaseVariables
    {
        public int Release_Id { get; set; }
        public string Variable_Name { get; set; }
        public byte[] Variable_Value { get; set; }
        public string ValueType_Code { get; set; }
        public bool Sensitive_Indicator { get; set; }
        public bool Inherited_Indicator { get; set; }
    }
}
