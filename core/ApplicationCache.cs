using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// The applications (active and inactive), read from the database once a web request (outside one,
    /// at each lookup), so that what the service or another page changed is seen by the next request;
    /// looked up by id or by name (any case).
    /// </summary>
    public static class ApplicationCache
    {
        /// <summary>The application, or null when there is none with this id (or the id is global).</summary>
        public static Applications_Extended GetApplication(ApplicationId applicationId)
        {
            if (applicationId.IsGlobal)
                return null;
            return Load().FirstOrDefault(a => a.Application_Id == applicationId.Id);
        }

        /// <summary>The application of this name (any case), or null.</summary>
        public static Applications_Extended GetApplication(string applicationName)
        {
            if (string.IsNullOrEmpty(applicationName))
                return null;
            return Load().FirstOrDefault(a => string.Equals(a.Application_Name, applicationName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The active applications by name; with <paramref name="throwIfMissing"/> true (the form
        /// the callers use to list every application, such as the inactive ones to restore) the
        /// inactive ones too.
        /// </summary>
        public static List<Applications_Extended> GetApplications(bool throwIfMissing = false)
        {
            return Load().Where(a => throwIfMissing || a.Active_Indicator).OrderBy(a => a.Application_Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Forgets the applications read in this request; the next lookup reads them again.</summary>
        public static void Invalidate() => HttpContext.Current?.Items.Remove(typeof(ApplicationCache));

        private static List<Applications_Extended> Load()
        {
            var items = HttpContext.Current?.Items;
            var applications = items?[typeof(ApplicationCache)] as List<Applications_Extended> ?? DB.Applications_GetApplications(null, true);
            if (items != null)
                items[typeof(ApplicationCache)] = applications;
            return applications;
        }
    }
}
