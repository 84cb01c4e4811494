/*
 * Decides, from a stored setting value, whether a newer released version should be pointed out to
 * users. CreateFromConfigValue matches the trimmed value case-insensitively against each checker's
 * ConfigValue, and the public ShouldShowReminder passes the running assembly's version and the
 * latest version to the checker's own comparison.
 */
using System;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// When to remind users of a newer BuildMaster version (the Extensions.NextCheck setting).
    /// </summary>
    public abstract class UpdateNotificationChecker
    {
        public abstract string ConfigValue { get; }
        public abstract string Description { get; }

        /// <summary>
        /// The checker a setting names; an empty or unknown value means "immediately".
        /// </summary>
        public static UpdateNotificationChecker CreateFromConfigValue(string value)
        {
            // The immediate checker is left out because it is the fallback; the value
            // "Immediately" reaches it that way.
            foreach (var checker in new UpdateNotificationChecker[] { new MinorVersionUpdateNotification(), new MajorVersionUpdateNotification(), new NeverShowUpdateNotification() })
            {
                if (string.Equals(checker.ConfigValue, value?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return checker;
            }

            // Null, empty, whitespace-only and unrecognized values all land here.
            return new ImmediatelyShowUpdateNotification();
        }

        /// <summary>
        /// Whether <paramref name="latestVersion"/> calls for a reminder, compared with the running version.
        /// </summary>
        public bool ShouldShowReminder(Version latestVersion)
        {
            // Returning early means the subclass comparisons never receive a null latest version.
            if (latestVersion == null)
                return false;

            // The installed version is the version of the assembly that contains this class.
            return this.ShouldShowReminder(typeof(UpdateNotificationChecker).Assembly.GetName().Version, latestVersion);
        }

        protected abstract bool ShouldShowReminder(Version installed, Version latest);
    }

    public sealed class ImmediatelyShowUpdateNotification : UpdateNotificationChecker
    {
        public override string ConfigValue => "Immediately";
        public override string Description => "Any new version (including maintenance releases)";
        protected override bool ShouldShowReminder(Version installed, Version latest) => latest > installed;
    }

    public sealed class MinorVersionUpdateNotification : UpdateNotificationChecker
    {
        public override string ConfigValue => "Minor";
        public override string Description => "New minor or major versions";
        /// <summary>
        /// Build and revision are dropped: installed 6.2.5 against latest 6.2.9 compares 6.2 with
        /// 6.2 and gives false, while 6.3.0 gives true.
        /// </summary>
        protected override bool ShouldShowReminder(Version installed, Version latest) => new Version(latest.Major, latest.Minor) > new Version(installed.Major, installed.Minor);
    }

    public sealed class MajorVersionUpdateNotification : UpdateNotificationChecker
    {
        public override string ConfigValue => "Major";
        public override string Description => "New major versions only";
        /// <summary>
        /// Installed 6.1 against latest 6.9 gives false; against 7.0 it gives true.
        /// </summary>
        protected override bool ShouldShowReminder(Version installed, Version latest) => latest.Major > installed.Major;
    }

    public sealed class NeverShowUpdateNotification : UpdateNotificationChecker
    {
        public override string ConfigValue => "Never";
        public override string Description => "Never";
        protected override bool ShouldShowReminder(Version installed, Version latest) => false;
    }
}
