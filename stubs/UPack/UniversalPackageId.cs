// Replacement for the outside Privobex.UPack library: a universal package's name, with an optional
// group ("group/name").
using System;

namespace Privobex.UPack
{
    public sealed class UniversalPackageId : IEquatable<UniversalPackageId>
    {
        public UniversalPackageId(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
                throw new ArgumentNullException(nameof(fullName));
            var slash = fullName.LastIndexOf('/');
            this.Group = slash < 0 ? null : fullName.Substring(0, slash).Trim('/');
            this.Name = slash < 0 ? fullName : fullName.Substring(slash + 1);
            if (this.Name.Length == 0)
                throw new FormatException("Invalid package name: " + fullName);
        }

        public string Group { get; }
        public string Name { get; }

        public static UniversalPackageId Parse(string fullName) => new UniversalPackageId(fullName);

        public bool Equals(UniversalPackageId other) => other != null && string.Equals(this.Group ?? "", other.Group ?? "", StringComparison.OrdinalIgnoreCase) && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as UniversalPackageId);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.ToString());
        public override string ToString() => string.IsNullOrEmpty(this.Group) ? this.Name : this.Group + "/" + this.Name;
    }
}
