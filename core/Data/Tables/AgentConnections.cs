/*
 * One row about an agent connection, filled by Dapper, which binds columns to these settable
 * properties by name.
 */
using System;
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class AgentConnections
    {
        public int AgentConnection_Id { get; set; }
        public string FromAddress_Text { get; set; }
        public string ConnectionStatus_Code { get; set; }
        public string Details_Text { get; set; }
        public DateTime Established_Date { get; set; }
        public DateTime? Disconnected_Date { get; set; }
    }
}
