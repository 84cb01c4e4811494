/*
 * Holds a named target of a release, keyed by its own id, with its start and end dates.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ReleaseTargetDates
    {
        public int ReleaseTargetDate_Id { get; set; }
        public int Release_Id { get; set; }
        public string Target_Name { get; set; }
        public DateTime Start_Date { get; set; }
        public DateTime End_Date { get; set; }
    }
}
