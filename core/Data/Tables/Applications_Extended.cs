/*
 * One application with its group, number schemes, configuration and audit columns, as Dapper fills
 * it from a query. Applications_Slim carries only the first few of these columns.
 */
using System;
using System.Collections.Generic;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>
    /// Deployables_Extended has no initializer, so it stays null unless the reading code sets it.
    /// </summary>
    public sealed class Applications_Extended
    {
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public string Application_Description { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public string ApplicationGroup_Name { get; set; }
        public bool Active_Indicator { get; set; }
        public string BuildNumber_Scheme_Name { get; set; }
        public string ReleaseNumber_Scheme_Name { get; set; }
        public string ArtifactStorage_AssetDirectory_Name { get; set; }
        public string ApplicationConfiguration_Xml { get; set; }
        public string Raft_Name { get; set; }
        public string CreatedBy_User_Name { get; set; }
        /// <summary>
        /// The created and modified dates are nullable, so rows without them read as null rather
        /// than as a default date.
        /// </summary>
        public DateTime? CreatedOn_Date { get; set; }
        public string ModifiedBy_User_Name { get; set; }
        public DateTime? ModifiedOn_Date { get; set; }

        /// <summary>The application's own deployables, where the procedure read them (Applications_GetApplication).</summary>
        public List<Deployables_Extended> Deployables_Extended { get; set; }
    }
}
