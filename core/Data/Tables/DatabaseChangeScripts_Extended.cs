/*
 * Describes a database change script in a release of an application, with its GUID, optional
 * deployable, group, text, active flag and last modification.
 */
using System;
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class DatabaseChangeScripts_Extended
    {
        public int Script_Id { get; set; }
        public Guid Script_Guid { get; set; }
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        /// <summary>
        /// Required here, so every script row names a release.
        /// </summary>
        public int Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        /// <summary>
        /// A nullable long beside the text Release_Number; nothing here derives one from the other.
        /// </summary>
        public long? Numeric_Release_Number { get; set; }
        public int? Deployable_Id { get; set; }
        public string Deployable_Name { get; set; }
        public string Script_Name { get; set; }
        public string Script_Text { get; set; }
        public bool Active_Indicator { get; set; }
        public string Group_Name { get; set; }
        public DateTime ModifiedOn_Date { get; set; }
        public string ModifiedBy_User_Name { get; set; }
    }
}
