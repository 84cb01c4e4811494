/*
 * Holds a single test group name, with no other columns or behavior.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class BuildTestResults_AllGroups
    {
        public string Group_Name { get; set; }
    }
}
