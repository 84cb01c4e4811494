/*
 * Holds one deployable of a release, with the release's number and name and an inclusion type
 * code. The Referenced_ fields name another application and release.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ReleaseDeployables_Extended
    {
        public int Release_Id { get; set; }
        public int Application_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public int Deployable_Id { get; set; }
        public string Deployable_Name { get; set; }
        public string InclusionType_Code { get; set; }
        /// <summary>
        /// Nullable, so a row may carry no referenced application id.
        /// </summary>
        public int? Referenced_Application_Id { get; set; }
        public string Referenced_Application_Name { get; set; }
        public string Referenced_Release_Number { get; set; }
        public string Referenced_Release_Name { get; set; }
    }
}
