/*
 * One package attached to a build, with its source, its version, and its hash as bytes.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class BuildPackages_Extended
    {
        public int Package_Id { get; set; }
        public int Build_Id { get; set; }
        public int? Application_Id { get; set; }
        public string Package_Name { get; set; }
        public string PackageSource_Name { get; set; }
        public string Version_Text { get; set; }
        public byte[] Package_Hash { get; set; }
        /// <summary>
        /// Holds a PackageTypes code; PackageTypes.ToAttachedPackageType reads any value but "N" as
        /// ProGet.
        /// </summary>
        public string PackageType_Code { get; set; }
        public bool Active_Indicator { get; set; }
        public DateTime CreatedOn_Date { get; set; }
    }
}
