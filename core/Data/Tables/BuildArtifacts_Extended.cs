/*
 * One artifact of a build, with the build's number and, where present, its release, application,
 * deployable and execution joined in.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class BuildArtifacts_Extended
    {
        public int Artifact_Id { get; set; }
        public int Build_Id { get; set; }
        public string Build_Number { get; set; }
        /// <summary>
        /// The release, application, deployable and execution ids are nullable, so a row may lack
        /// any of them.
        /// </summary>
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public string Artifact_Name { get; set; }
        public int? Deployable_Id { get; set; }
        public string Deployable_Name { get; set; }
        public int? Execution_Id { get; set; }
        public bool Purged_Indicator { get; set; }
        public DateTime Created_Date { get; set; }
    }
}
