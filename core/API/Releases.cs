using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.API
{
    /// <summary>
    /// Creating releases and changing what they include, as the release pages and the release API
    /// do it.
    /// </summary>
    public static class Releases
    {
        /// <summary>
        /// The number that follows <paramref name="lastReleaseNumber"/> in the application's release
        /// number scheme: the minor part goes up by one and the parts after it become 0 (MajorMinor:
        /// two parts, else three); with the Date scheme, today's date. The first number is 1.0.0
        /// (1.0); a number that is not made of digits has no successor (null).
        /// </summary>
        public static string GetNextReleaseNumber(string lastReleaseNumber, string schemeName)
        {
            if (string.Equals(schemeName, "Date", StringComparison.OrdinalIgnoreCase) || string.Equals(schemeName, "DateBased", StringComparison.OrdinalIgnoreCase))
                return DateTime.Now.ToString("yyyy.MM.dd");

            int partCount = string.Equals(schemeName, "MajorMinor", StringComparison.OrdinalIgnoreCase) ? 2 : 3;
            if (string.IsNullOrWhiteSpace(lastReleaseNumber))
                return partCount == 2 ? "1.0" : "1.0.0";

            var parts = lastReleaseNumber.Trim().Split('.');
            var numbers = new long[Math.Max(parts.Length, partCount)];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!long.TryParse(parts[i], out numbers[i]))
                    return null;
            }

            numbers[1]++;
            for (int i = 2; i < numbers.Length; i++)
                numbers[i] = 0;

            return string.Join(".", numbers);
        }

        /// <summary>
        /// Creates an active release of the application with the pipeline (the template's when
        /// none is given), name, target date, deployables and variable values, and returns its
        /// number.
        /// </summary>
        /// <exception cref="InvalidOperationException">The number is missing or taken, or there is no pipeline.</exception>
        public static string CreateRelease(int applicationId, string pipelineName, string releaseNumber, string releaseName = null, DateTime? targetDate = null,
            IEnumerable<ReleaseDeployable> deployableSnapshot = null, IEnumerable<KeyValuePair<string, string>> variables = null, ReleaseTemplate template = null)
        {
            releaseNumber = releaseNumber?.Trim();
            if (string.IsNullOrEmpty(releaseNumber))
                throw new InvalidOperationException("A release number is required.");

            pipelineName = string.IsNullOrWhiteSpace(pipelineName) ? template?.Pipeline : pipelineName;
            if (string.IsNullOrWhiteSpace(pipelineName))
                throw new InvalidOperationException("A pipeline is required.");

            using (var db = new DB.Context(true))
            {
                if (db.Releases_GetReleaseSlim(applicationId, releaseNumber) != null)
                    throw new InvalidOperationException($"Release {releaseNumber} already exists.");

                db.Releases_CreateOrUpdateRelease(applicationId, releaseNumber, pipelineName, targetDate, string.IsNullOrWhiteSpace(releaseName) ? null : releaseName.Trim(), template?.Name);
                var release = db.Releases_GetReleaseSlim(applicationId, releaseNumber);

                if (deployableSnapshot != null)
                    db.Releases_SetReleaseDeployables(release.Release_Id, deployableSnapshot.Select(d => new KeyValuePair<int, string>(d.DeployableId, d.ReferencedReleaseNumber)));

                foreach (var v in variables ?? Enumerable.Empty<KeyValuePair<string, string>>())
                {
                    bool sensitive = template?.TemplateVariables.FirstOrDefault(t => string.Equals(t.Name, v.Key, StringComparison.OrdinalIgnoreCase))?.Sensitive ?? false;
                    db.Variables_CreateOrUpdateReleaseVariable(release.Release_Id, v.Key, "S", Encoding.UTF8.GetBytes(v.Value ?? string.Empty), sensitive, false);
                }

                db.CommitTransaction();
                return releaseNumber;
            }
        }

        /// <summary>
        /// Creates a release from the application's release template of that name: its pipeline
        /// (unless one is given) and, when it names them, its deployables.
        /// </summary>
        /// <exception cref="InvalidOperationException">The template can't be loaded, or as <see cref="CreateRelease"/>.</exception>
        public static string CreateReleaseFromTemplate(int applicationId, string templateName, string releaseNumber, string releaseName = null,
            IEnumerable<KeyValuePair<string, string>> variables = null, IEnumerable<ReleaseDeployable> deployableSnapshot = null, string pipelineName = null)
        {
            var loaded = ReleaseTemplate.LoadFromRaft(new ApplicationId(applicationId), AH.CoalesceString(templateName, "Default"));
            var template = loaded.ReleaseTemplate ?? throw new InvalidOperationException(loaded.Error ?? $"Release template {templateName} was not found.");

            if (deployableSnapshot == null && template.DefaultDeployableOption == DefaultDeployableOption.Specific)
            {
                var deployables = DB.Applications_GetDeployables(applicationId);
                deployableSnapshot = from t in template.Deployables
                                     let d = deployables.FirstOrDefault(x => string.Equals(x.Deployable_Name, t.Name, StringComparison.OrdinalIgnoreCase))
                                     where d != null
                                     select new ReleaseDeployable(d.Deployable_Id, null, t.ReferencedReleaseNumber);
            }

            return CreateRelease(applicationId, pipelineName, releaseNumber, releaseName, null, deployableSnapshot, variables, template);
        }

        /// <summary>Makes the deployables the release includes those given.</summary>
        public static void UpdateReleaseDeployables(int applicationId, string releaseNumber, IEnumerable<ReleaseDeployable> deployables)
        {
            using (var db = new DB.Context(true))
            {
                var release = db.Releases_GetReleaseSlim(applicationId, releaseNumber) ?? throw new InvalidOperationException($"Release {releaseNumber} was not found.");
                db.Releases_SetReleaseDeployables(release.Release_Id, (deployables ?? Enumerable.Empty<ReleaseDeployable>()).Select(d => new KeyValuePair<int, string>(d.DeployableId, d.ReferencedReleaseNumber)));
                db.CommitTransaction();
            }
        }
    }
}
