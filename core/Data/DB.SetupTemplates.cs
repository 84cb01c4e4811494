/*
 * Returns every SetupTemplates row, sorted by SetupTemplate_Name, through a static method that
 * forwards to Context.Default; SELECT * maps all of the table's columns onto
 * Tables.SetupTemplates.
 */
using System.Collections.Generic;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static List<Tables.SetupTemplates> SetupTemplates_GetSetupTemplates() => Context.Default.SetupTemplates_GetSetupTemplates();

        partial class Context
        {
            public List<Tables.SetupTemplates> SetupTemplates_GetSetupTemplates() => this.Query<Tables.SetupTemplates>("SELECT * FROM SetupTemplates ORDER BY SetupTemplate_Name");
        }
    }
}
