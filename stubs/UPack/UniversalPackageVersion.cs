// Replacement for the outside Privobex.UPack library: a package version (semantic version:
// major.minor.patch, optional -prerelease and +build), ordered as semantic versions are.
using System;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Privobex.UPack
{
    public sealed class UniversalPackageVersion : IComparable<UniversalPackageVersion>, IComparable, IEquatable<UniversalPackageVersion>
    {
        private static readonly Regex Format = new Regex(@"^(?<1>[0-9]+)\.(?<2>[0-9]+)\.(?<3>[0-9]+)(?:-(?<4>[0-9A-Za-z.-]+))?(?:\+(?<5>[0-9A-Za-z.-]+))?$", RegexOptions.ExplicitCapture);

        public UniversalPackageVersion(BigInteger major, BigInteger minor, BigInteger patch, string prerelease = null, string build = null)
        {
            this.Major = major;
            this.Minor = minor;
            this.Patch = patch;
            this.Prerelease = string.IsNullOrEmpty(prerelease) ? null : prerelease;
            this.Build = string.IsNullOrEmpty(build) ? null : build;
        }

        public BigInteger Major { get; }
        public BigInteger Minor { get; }
        public BigInteger Patch { get; }
        public string Prerelease { get; }
        public string Build { get; }

        public static UniversalPackageVersion Parse(string text) => TryParse(text) ?? throw new FormatException("Invalid package version: " + text);

        public static UniversalPackageVersion TryParse(string text)
        {
            var m = Format.Match(text?.Trim() ?? string.Empty);
            if (!m.Success)
                return null;
            return new UniversalPackageVersion(BigInteger.Parse(m.Groups[1].Value), BigInteger.Parse(m.Groups[2].Value), BigInteger.Parse(m.Groups[3].Value), m.Groups[4].Value, m.Groups[5].Value);
        }

        public int CompareTo(UniversalPackageVersion other)
        {
            if (other is null)
                return 1;
            int c = this.Major.CompareTo(other.Major);
            if (c == 0) c = this.Minor.CompareTo(other.Minor);
            if (c == 0) c = this.Patch.CompareTo(other.Patch);
            if (c != 0)
                return c;
            // a release is newer than its prereleases
            if (this.Prerelease == null || other.Prerelease == null)
                return (this.Prerelease == null ? 1 : 0) - (other.Prerelease == null ? 1 : 0);
            return string.CompareOrdinal(this.Prerelease, other.Prerelease);
        }
        int IComparable.CompareTo(object obj) => this.CompareTo(obj as UniversalPackageVersion);

        public bool Equals(UniversalPackageVersion other) => other is object && this.CompareTo(other) == 0 && this.Build == other.Build;
        public override bool Equals(object obj) => this.Equals(obj as UniversalPackageVersion);
        public override int GetHashCode() => this.ToString().GetHashCode();

        public override string ToString() => $"{this.Major}.{this.Minor}.{this.Patch}" + (this.Prerelease != null ? "-" + this.Prerelease : "") + (this.Build != null ? "+" + this.Build : "");
    }
}
