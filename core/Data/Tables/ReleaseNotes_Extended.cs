/*
 * Holds one note of a release at its sequence, optionally tied to a build, with who created it and
 * when, and modification details that may be absent.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ReleaseNotes_Extended
    {
        public int Release_Id { get; set; }
        public int ReleaseNote_Sequence { get; set; }
        public int? Build_Id { get; set; }
        public string Build_Number { get; set; }
        public string Notes_Text { get; set; }
        public DateTime CreatedOn_Date { get; set; }
        public string CreatedBy_User_Name { get; set; }
        public DateTime? ModifiedOn_Date { get; set; }
        public string ModifiedBy_User_Name { get; set; }
    }
}
