/*
 * Holds a named file's content as bytes, with the time it was last modified.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class TemporaryFiles
    {
        public string File_Name { get; set; }
        public byte[] Content_Bytes { get; set; }
        public DateTime Modified_Date { get; set; }
    }
}
