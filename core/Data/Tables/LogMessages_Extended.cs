/*
 * Describes a logged message with its date, numeric level, category and text, optional details as
 * raw bytes, and an optional server.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class LogMessages_Extended
    {
        public int LogMessage_Id { get; set; }
        public DateTime Logged_Date { get; set; }
        public int Message_Level { get; set; }
        public string Category_Name { get; set; }
        public string Message_Text { get; set; }
        public byte[] Details_Bytes { get; set; }
        public int? Server_Id { get; set; }
        public string Server_Name { get; set; }
    }
}
