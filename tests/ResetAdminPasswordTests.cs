/*
 * Checks the service program's resetadminpassword console command against the test database. It
 * must let Admin sign in with password Admin, make Admin a member of Administrators, give the
 * Administer role every secured task, and grant that role to the group once. It must also set the
 * web settings to user directory 1 with integrated authentication off. The tests further check
 * that a second run leaves the security tables' row counts unchanged, and that the command
 * restores the Admin password after another one was set. Row counts are read with direct SQL
 * through Count.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Npgsql;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Consolation;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    [Collection("Database")]
    public class ResetAdminPasswordTests
    {
        /// <summary>
        /// These are the security tables whose row counts must match between the first and second
        /// runs.
        /// </summary>
        private static readonly string[] Tables = { "UserDirectories", "Users", "Groups", "UserGroups", "Roles", "RoleTasks", "Privileges", "Tasks" };

        public ResetAdminPasswordTests(TestDatabase database)
        {
        }

        [Fact]
        public void ResetAdminPassword_MakesAdminAnAdministrator()
        {
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });

            var directory = new BuiltInDirectory();
            var admin = directory.TryGetAndValidateUser("Admin", "Admin");
            Assert.NotNull(admin);
            Assert.Null(directory.TryGetAndValidateUser("Admin", "wrong"));
            Assert.True(admin.IsMemberOfGroup("Administrators"));

            var roles = DB.Security_GetRoles();
            var administer = roles.Roles.Single(r => r.Role_Name == "Administer");
            var roleTasks = roles.RoleTasks_Extended.Where(t => t.Role_Id == administer.Role_Id).Select(t => t.Task_Id).OrderBy(i => i);
            // The role's task ids, sorted, must equal every distinct value of the secured task
            // enum; Distinct removes enum members that share a value.
            Assert.Equal(Enum.GetValues(typeof(Privobex.Security.BuildMasterSecuredTask)).Cast<int>().Distinct().OrderBy(i => i), roleTasks);

            // Exactly one grant of Administer to the Administrators group in directory 1 must
            // exist, with no application group, application or environment set.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM Privileges WHERE UserDirectory_Id = 1 AND Principal_Name = 'Administrators' AND PrincipalType_Code = 'G' AND PrivilegeType_Code = 'G' AND Role_Id = " + administer.Role_Id
                + " AND ApplicationGroup_Id IS NULL AND Application_Id IS NULL AND Environment_Id IS NULL"));
            Assert.Equal((int?)1, BuildMasterConfig.Web.UserDirectoryId);
            Assert.False(BuildMasterConfig.Web.IntegratedAuthenticationEnabled);
        }

        [Fact]
        public void ResetAdminPassword_RunTwice_GivesSameRows()
        {
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            var first = Tables.Select(t => Count("SELECT COUNT(*) FROM " + t)).ToArray();

            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            var second = Tables.Select(t => Count("SELECT COUNT(*) FROM " + t)).ToArray();

            Assert.Equal(first, second);
        }

        [Fact]
        public void ResetAdminPassword_ReplacesChangedPassword()
        {
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            // Derives a 20-byte PBKDF2 hash of "changed" with a random 10-byte salt and 10000
            // iterations, then stores it as Admin's password, so "Admin" no longer validates.
            using (var pbkdf = new Rfc2898DeriveBytes("changed", 10, 10000))
                DB.Users_SetPassword("Admin", pbkdf.GetBytes(20), pbkdf.Salt);
            Assert.Null(new BuiltInDirectory().TryGetAndValidateUser("Admin", "Admin"));

            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });

            Assert.NotNull(new BuiltInDirectory().TryGetAndValidateUser("Admin", "Admin"));
            Assert.Null(new BuiltInDirectory().TryGetAndValidateUser("Admin", "changed"));
        }

        private static long Count(string sql)
        {
            using (var conn = new NpgsqlConnection(SharedConfig.ConnectionString))
            {
                conn.Open();
                // PostgreSQL returns COUNT(*) as bigint, which Npgsql hands back as a long, hence
                // the cast.
                return (long)new NpgsqlCommand(sql, conn).ExecuteScalar();
            }
        }
    }
}
