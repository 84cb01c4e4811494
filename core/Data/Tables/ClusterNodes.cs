using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed partial class ClusterNodes
    {
        public int ClusterNode_Id { get; set; }
        public string Node_Name { get; set; }
        public string NodeType_Code { get; set; }
        public string Node_Configuration { get; set; }
        public string MessengerEndpointAddress_Text { get; set; }
        public bool Primary_Indicator { get; set; }
        public DateTime LastUpdated_Date { get; set; }
    }
}

namespace Privobex.BuildMaster.Data.Tables
{
    partial class ClusterNodes
    {
        /// <summary>
        /// The node's own messenger endpoint; when it has none and <paramref name="includeDefault"/>
        /// is true, the configured endpoint the service falls back to.
        /// </summary>
        public string GetMessengerEndpoint(bool includeDefault)
        {
            if (!string.IsNullOrWhiteSpace(this.MessengerEndpointAddress_Text) || !includeDefault)
                return this.MessengerEndpointAddress_Text;
            return BuildMasterConfig.Service.MessengerEndpoint;
        }
    }
}
