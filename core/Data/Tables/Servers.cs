/*
 * Holds a server with its agent and information configuration, whether it is active, and its
 * operating system code. It also carries an optional terminal services flag, a status code with
 * detail text, and the time it was last checked.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Servers
    {
        public int Server_Id { get; set; }
        public string Server_Name { get; set; }
        public string Agent_Configuration { get; set; }
        public string ServerInformation_Configuration { get; set; }
        public bool Active_Indicator { get; set; }
        public string OperatingSystem_Code { get; set; }
        public bool? EnableTerminalServices_Indicator { get; set; }
        public string ServerStatus_Code { get; set; }
        public string ServerStatus_Detail_Text { get; set; }
        public DateTime? LastChecked_Date { get; set; }
    }
}
