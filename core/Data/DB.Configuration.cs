/*
 * Reads and writes the Configuration key/value table. Setting a value is an upsert on Key_Name, so
 * writing an existing key replaces its Value_Text instead of adding a row.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static List<Tables.Configuration> Configuration_GetValues() => Context.Default.Configuration_GetValues();
        public static void Configuration_SetValue(string Key_Name, string Value_Text) => Context.Default.Configuration_SetValue(Key_Name, Value_Text);

        partial class Context
        {
            public List<Tables.Configuration> Configuration_GetValues() => this.Query<Tables.Configuration>("SELECT Key_Name, Value_Text FROM Configuration ORDER BY Key_Name");
            public void Configuration_SetValue(string Key_Name, string Value_Text) => this.Execute(SetValueSql, new { Key_Name, Value_Text });
            public Task Configuration_SetValueAsync(string Key_Name, string Value_Text) => this.ExecuteAsync(SetValueSql, new { Key_Name, Value_Text });

            /// <summary>
            /// Shared by the sync and async setters, so both follow the same insert-or-replace
            /// rule.
            /// </summary>
            private const string SetValueSql = "INSERT INTO Configuration (Key_Name, Value_Text) VALUES (@Key_Name, @Value_Text) ON CONFLICT (Key_Name) DO UPDATE SET Value_Text = EXCLUDED.Value_Text";
        }
    }
}
