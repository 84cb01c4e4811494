/*
 * Holds the core fields of a release and exposes them through IReleaseData: its ids, number, name,
 * sequence, pipeline, status code and name, template, creation details and cancellation details.
 */
using System;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>
    /// Not sealed, so Releases_Extended can add its fields on top, and code that takes a
    /// Releases_Slim also accepts the extended form.
    /// </summary>
    public class Releases_Slim : IReleaseData
    {
        public int Release_Id { get; set; }
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public int Release_Sequence { get; set; }
        public string Pipeline_Name { get; set; }
        public string ReleaseStatus_Code { get; set; }
        public string ReleaseStatus_Name { get; set; }
        public string ReleaseTemplate_Name { get; set; }
        public DateTime? Target_Date { get; set; }
        public DateTime CreatedOn_Date { get; set; }
        public string CreatedBy_User_Name { get; set; }
        public DateTime? CancelledOn_Date { get; set; }
        public string CancelledBy_User_Name { get; set; }
        public string CancelledReason_Text { get; set; }
    }
}
