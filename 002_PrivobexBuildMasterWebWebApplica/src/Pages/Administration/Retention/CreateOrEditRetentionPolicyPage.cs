/*
 * Renders a modal form that creates a retention policy or edits an existing one, and saves it
 * through an AJAX handler. When an id is supplied, the stored policy is loaded and its purge
 * window is converted from UTC minutes to local clock times for display. These values go to a
 * Knockout client entry point, together with a time-picker pattern taken from the current culture
 * and lists of applications, groups, environments and pipelines. The client posts the form to
 * SavePolicy through a delegate URL. SavePolicy parses the form into a policy record, validates it
 * and calls the create-or-update procedure, which is given a null id for a new policy.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Retention
{
    [CanonicalUrl("/administration/retention/edit")]
    [ModalPage(Height = 625), PageTitle("Create Retention Policy")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageRetention)]
    internal sealed class CreateOrEditRetentionPolicyPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Optional: null means the page is in create mode, any value means edit mode.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? RetentionPolicyId { get; set; }

        public static string BuildUrl(int? retentionPolicyId = null) => HttpArgumentProvider.BuildUrl<CreateOrEditRetentionPolicyPage>(Arg(nameof(RetentionPolicyId), retentionPolicyId));

        protected override void IncludePageClientResources()
        {
            this.IncludeClientResource(PrivobexLibCR.jquery_timepicker);
            this.IncludeClientResource(PrivobexLibWebCR.knockout);
            base.IncludePageClientResources();
        }

        protected override void CreateChildControls()
        {
            // Stays null when creating, so the client gets no Model and the two time helpers
            // return null.
            RetentionPolicies_Extended policy = null;
            if (RetentionPolicyId != null)
            {
                this.Title = "Edit Retention Policy";
                policy = DB.RetentionPolicies_GetRetentionPolicy(this.RetentionPolicyId);
            }

            // Every list and setting the client script needs is passed once here as input
            // arguments; SavePolicyUrl is the only way the form gets back to the server.
            this.MainContent.Add(
                new KnockoutContainer(this)
                {
                    EntryPoint = "BmCreateOrEditRetentionPolicyPage",
                    InputArguments = new
                    {
                        SavePolicyUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(SavePolicy),
                        Model = policy,
                        ExecutionStartTimeLocal = this.ParseLocalStartTime(policy),
                        ExecutionEndTimeLocal = this.ParseLocalEndTime(policy),
                        TimePickerFormat = new TimePickerFormatConverter().GetTimePattern(),
                        TypeOptions = RetentionPolicyTypeCodes.GetValues().Select(code => new
                        {
                            id = code,
                            name = RetentionPolicyTypeCodes.GetName(code)
                        }),
                        Applications = GetApplications(),
                        Groups = GetApplicationGroups(),
                        Environments = GetEnvironments(),
                        Pipelines = GetPipelines()
                    }
                }
            );
        }

        /// <summary>
        /// The stored start is minutes after UTC midnight, anchored to today's UTC date and shown
        /// in local time; e.g. 120 gives 02:00 UTC, shown as 3:00 AM under UTC+1 with an en-US
        /// short pattern. Returns null unless both start and duration exist, the same pairing
        /// ValidatePolicy enforces.
        /// </summary>
        private string ParseLocalStartTime(RetentionPolicies_Extended policy)
        {
            if (policy?.PurgeWindow_Start_Minutes == null || policy.PurgeWindow_Duration_Minutes == null)
                return null;

            var d = DateTime.UtcNow.Date.AddMinutes((double) policy.PurgeWindow_Start_Minutes.Value);
            return d.ToLocalTime().ToShortTimeString();
        }

        /// <summary>
        /// The end is start plus duration and may pass midnight; e.g. 1380 + 120 = 1500 minutes is
        /// 01:00 UTC the next day, and only the time of day is shown.
        /// </summary>
        private string ParseLocalEndTime(RetentionPolicies_Extended policy)
        {
            if (policy?.PurgeWindow_Start_Minutes == null || policy.PurgeWindow_Duration_Minutes == null)
                return null;

            var d = DateTime.UtcNow.Date.AddMinutes(
                policy.PurgeWindow_Start_Minutes.Value + policy.PurgeWindow_Duration_Minutes.Value
            );

            return d.ToLocalTime().ToShortTimeString();
        }

        /// <summary>
        /// Applications in a group sort first (key 0) as "Group: App", then ungrouped ones (key 1),
        /// each block ordered by display name.
        /// </summary>
        private static IEnumerable<object> GetApplications()
        {
            return ApplicationCache.GetApplications(false)
                .Select(a => new 
                {
                    displayName = a.ApplicationGroup_Id == null ? a.Application_Name : (a.ApplicationGroup_Name + ": " + a.Application_Name),
                    applicationId = a.Application_Id,
                    orderByKey = a.ApplicationGroup_Id == null ? 1 : 0
                })
                .OrderBy(a => a.orderByKey)
                .ThenBy(a => a.displayName);
        }

        private static IEnumerable<object> GetApplicationGroups()
        {
            return DB.ApplicationGroups_GetApplicationGroups().Select(g => new {displayName = g.ApplicationGroup_Name, applicationGroupId = g.ApplicationGroup_Id});
        }

        private static IEnumerable<object> GetEnvironments()
        {
            return DB.Environments_GetEnvironments().Select(e => new {environmentId = e.Environment_Id, displayName = e.Environment_Name});
        }

        /// <summary>
        /// A lazy iterator. Global pipelines come first, prefixed "global::", in the order the
        /// cache returns them. Then come application pipeline names, merged into a case-insensitive
        /// SortedSet, so a name shared by several applications appears once and the final order is
        /// alphabetical whatever the application order.
        /// </summary>
        private static IEnumerable<string> GetPipelines()
        {
            foreach (var pipeline in PipelineCache.GetGlobalPipelines(false, false))
                yield return "global::" + pipeline.Name;

            var pipelines = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var apps = ApplicationCache.GetApplications(false);
            foreach (var application in apps.OrderBy(a => a.Application_Name))
            {
                foreach (var pipeline in PipelineCache.GetApplicationPipelines(application.Application_Id, false, false))
                    pipelines.Add(pipeline.Name);
            }

            foreach (var pipeline in pipelines)
                yield return pipeline;
        }
        /// <summary>
        /// AJAX endpoint posted by the client script; it checks ManageRetention itself, and
        /// exceptions thrown by validation leave the handler before anything is written.
        /// </summary>
        [AjaxMethod, WriteExceptionsAsText, SecuredTaskRequired(BuildMasterSecuredTask.ManageRetention)]
        private static void SavePolicy(HttpContext context)
        {
            // Parsing first means the validation that follows sees values already normalised per
            // purge type (fields not used by that type are nulled or forced false).
            var policy = ParseForm(context.Request.Form);
            ValidatePolicy(policy);

            // A policy id of 0, which ParseForm gives when no id was posted, becomes null here, so
            // the procedure creates a new policy instead of updating one.
            DB.RetentionPolicies_CreateOrUpdateRetentionPolicy(
                RetentionPolicy_Name: policy.RetentionPolicy_Name,
                PurgeType_Code: policy.PurgeType_Code,
                PurgeIn_Application_Id: policy.PurgeIn_Application_Id,
                PurgeIn_ApplicationGroup_Id: policy.PurgeIn_ApplicationGroup_Id,
                PurgeIn_OnlyDeployedReleases_Indicator: policy.PurgeIn_OnlyDeployedReleases_Indicator,
                PurgeIn_OnlyRejectedBuilds_Indicator: policy.PurgeIn_OnlyRejectedBuilds_Indicator,
                PurgeOrphanedArtifacts_Indicator: policy.PurgeOrphanedArtifacts_Indicator,
                PurgeIn_Pipeline_Name: policy.PurgeIn_Pipeline_Name,
                PurgeIn_Environment_Id: policy.PurgeIn_Environment_Id,
                Retention_Count: policy.Retention_Count,
                Retention_Size: policy.Retention_Size,
                Retention_Days_Count: policy.Retention_Days_Count,
                PurgeWindow_Start_Minutes: policy.PurgeWindow_Start_Minutes,
                PurgeWindow_Duration_Minutes: policy.PurgeWindow_Duration_Minutes,
                Active_Indicator: policy.Active_Indicator,
                RetentionPolicy_Id: AH.NullIf(policy.RetentionPolicy_Id, 0)
            );
        }

        /// <summary>
        /// Throws on the first broken rule. Null counts and a null window pass, because lifted
        /// comparisons against null are false.
        /// </summary>
        private static void ValidatePolicy(RetentionPolicies_Extended policy)
        {
            RetentionPolicyTypeCodes.Validate(policy.PurgeType_Code);

            if (policy.PurgeIn_ApplicationGroup_Id != null && policy.PurgeIn_Application_Id != null)
                throw new InvalidOperationException("Cannot filter by both an application and application group.");

            if (policy.Retention_Count != null && policy.Retention_Count < 1)
                throw new ArgumentOutOfRangeException("Retention count must be a positive integer.");

            if (policy.Retention_Days_Count != null && policy.Retention_Days_Count < 1)
                throw new ArgumentOutOfRangeException("Retention count days must be a positive integer.");

            // Start and duration must be both present or both absent.
            if ((policy.PurgeWindow_Start_Minutes == null) != (policy.PurgeWindow_Duration_Minutes == null))
                throw new InvalidOperationException("If a purge start time is supplied, and end time must be supplied as well.");

            // Valid start is 0 to 1439 minutes; valid duration is 1 to 1440, so a zero-length
            // window is rejected.
            if (policy.PurgeWindow_Start_Minutes < 0 || policy.PurgeWindow_Start_Minutes >= 1440)
                throw new InvalidOperationException("The purge window start time must be a positive integer between 0 and 1440.");
            if (policy.PurgeWindow_Duration_Minutes <= 0 || policy.PurgeWindow_Duration_Minutes > 1440)
                throw new InvalidOperationException("The purge window duration must be a positive integer between 0 and 1440.");
        }

        /// <summary>
        /// Builds an unsaved policy record from the posted form fields.
        /// </summary>
        private static RetentionPolicies_Extended ParseForm(NameValueCollection form)
        {
            // True only for a value that parses as true; a missing or unparsable flag counts as
            // false.
            bool parseF(string u) => bool.TryParse(u, out bool v) && v;

            // Only the time-of-day part of these parsed values is used.
            var purgeStartUtc = form["PurgeWindow_Start_Time"].ParseDate();
            var purgeEndUtc = form["PurgeWindow_End_Time"].ParseDate();

            TimeSpan? purgeWindowStartMinutes = null;
            int? purgeWindowDurationMinutes = null;
            // The submitted times are treated as local clock times on today's local date and
            // converted to UTC, so the stored start follows today's UTC offset.
            if (purgeStartUtc != null && purgeEndUtc != null)
            {
                var localToday = DateTime.Now;

                var startTimeLocal = localToday.Date.Add(purgeStartUtc.Value.TimeOfDay).ToUniversalTime();
                var endTimeLocal = localToday.Date.Add(purgeEndUtc.Value.TimeOfDay).ToUniversalTime();

                purgeWindowStartMinutes = startTimeLocal.TimeOfDay;
                // Adding 1440 before the modulo wraps windows that cross midnight; e.g. local
                // 22:00 to 02:00 differs by -1200 minutes, and (-1200 + 1440) % 1440 = 240. Equal
                // start and end give 0, which ValidatePolicy rejects.
                purgeWindowDurationMinutes = ((int)endTimeLocal.Subtract(startTimeLocal).TotalMinutes + 1440) % 1440;
            }

            var purgeType = form["PurgeType_Code"];

            // Fields that do not apply to the chosen purge type are dropped even if posted:
            // rejected-builds is forced false for "R", orphaned artifacts is kept only for "A",
            // count is nulled for "L", and size is nulled for "B" and "R".
            return new RetentionPolicies_Extended()
            {
                RetentionPolicy_Name = form["RetentionPolicy_Name"].NullIf(string.Empty),
                PurgeType_Code = purgeType,
                PurgeIn_Application_Id = form["PurgeIn_Application_Id"].ParseInt(),
                PurgeIn_ApplicationGroup_Id = form["PurgeIn_ApplicationGroup_Id"].ParseInt(),
                PurgeIn_OnlyDeployedReleases_Indicator = parseF(form["PurgeIn_OnlyDeployedReleases_Indicator"]),
                PurgeIn_OnlyRejectedBuilds_Indicator = purgeType != "R" && parseF(form["PurgeIn_OnlyRejectedBuilds_Indicator"]),
                PurgeOrphanedArtifacts_Indicator = purgeType != "A" ? (bool?)null : parseF(form["PurgeOrphanedArtifacts_Indicator"]),
                PurgeIn_Environment_Id = form["PurgeIn_Environment_Id"].ParseInt(),
                PurgeIn_Pipeline_Name = form["PurgeIn_Pipeline_Name"].NullIf(string.Empty),
                Retention_Count = purgeType != "L" ? form["Retention_Count"].ParseInt() : (int?)null,
                Retention_Size =
                    purgeType != "B" && 
                    purgeType != "R"
                        ? (long?)form["Retention_Size"].ParseInt() 
                        : (long?)null,
                Retention_Days_Count = form["Retention_Days_Count"].ParseInt(),
                PurgeWindow_Start_Minutes = (int?)purgeWindowStartMinutes?.TotalMinutes,
                PurgeWindow_Duration_Minutes = purgeWindowDurationMinutes,
                Active_Indicator = parseF(form["Active_Indicator"]),
                RetentionPolicy_Id = form["RetentionPolicy_Id"].ParseInt() ?? 0
            };
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new JavascriptResource("/pages/administration/retention/createoreditretentionpolicypage.cs.js"));
        }

        /// <summary>
        /// Turns a .NET short time pattern into the client time-picker's tokens; e.g. "h:mm tt"
        /// becomes "g:i a" and "HH:mm" becomes "H:i". Characters that match no token, such as ":"
        /// and spaces, are left unchanged.
        /// </summary>
        private sealed class TimePickerFormatConverter
        {
            /// <summary>
            /// One alternation with groups named 1 to 7 in dictionary order. The lookarounds let a
            /// lone h or H match alternatives 1 and 2, while doubled letters fall through to
            /// alternatives 3 and 4.
            /// </summary>
            private static readonly Regex TimeFormatRegex = new Regex(
                string.Join(
                    "|",
                    new Dictionary<string, string>
                    {
                        { @"(?<!h)h(?!h)", @"g" },
                        { @"(?<!H)H(?!H)", @"G" },
                        { @"hh", @"h" },
                        { @"HH", @"H" },
                        { @"m{1,2}", @"i" },
                        { @"s{1,2}", @"s" },
                        { @"t{1,2}", @"a" }
                    }
                    .Select((p, i) => string.Format("(?<{0}>{1})", i + 1, p.Key))
                ),
                RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

            /// <summary>
            /// Must list the same keys in the same order as the regex, so that group n maps to
            /// replacement n - 1.
            /// </summary>
            private static readonly string[] TimeFormatReplacements = new Dictionary<string, string>()
            {
                { @"(?<!h)h(?!h)", @"g" },
                { @"(?<!H)H(?!H)", @"G" },
                { @"hh", @"h" },
                { @"HH", @"H" },
                { @"m{1,2}", @"i" },
                { @"s{1,2}", @"s" },
                { @"t{1,2}", @"a" }
            }
            .Select(p => p.Value)
            .ToArray();

            public string TimeFormat { get; set; } = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

            public string GetTimePattern()
            {
                return ConvertTimePattern(CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);
            }

            /// <summary>
            /// For each match, finds the first successful group after group 0 (the whole match,
            /// mapped to 0 and skipped) and uses its index minus one to pick the replacement.
            /// </summary>
            private static string ConvertTimePattern(string timePattern)
            {
                return TimeFormatRegex.Replace(
                    timePattern,
                    m => TimeFormatReplacements[m.Groups.Cast<Group>()
                        .Select((g, i) => g.Success ? i : 0)
                        .First(i => i > 0) - 1]
                );
            }
        }
    }
}
