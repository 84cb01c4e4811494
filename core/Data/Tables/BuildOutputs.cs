/*
 * One output of an execution, numbered by Output_Sequence, with its type code and its content as
 * raw bytes.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class BuildOutputs
    {
        public int Execution_Id { get; set; }
        public int Output_Sequence { get; set; }
        public string Output_Name { get; set; }
        public string OutputType_Code { get; set; }
        public byte[] Output_Bytes { get; set; }
        public DateTime CreatedOn_Date { get; set; }
    }
}
