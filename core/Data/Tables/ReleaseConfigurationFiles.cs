/*
 * Pairs a release with a configuration file id and the version number of that file.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ReleaseConfigurationFiles
    {
        public int Release_Id { get; set; }
        public int ConfigurationFile_Id { get; set; }
        public int Version_Number { get; set; }
    }
}
