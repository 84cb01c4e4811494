/*
 * Records a container image tied to a build, with its repository, source, tag, digest and active
 * flag. Build_Id is required, while Application_Id is nullable.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Containers_Extended
    {
        public int Container_Id { get; set; }
        public int Build_Id { get; set; }
        public int? Application_Id { get; set; }
        public string Repository_Name { get; set; }
        public string ContainerSource_Name { get; set; }
        public string Tag_Name { get; set; }
        public string Image_Digest { get; set; }
        public bool Active_Indicator { get; set; }
        public DateTime CreatedOn_Date { get; set; }
    }
}
