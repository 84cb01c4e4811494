// Replacement for the outside Privobex.Extensibility library's extension version: major.minor.patch.
using System.Numerics;

namespace Privobex.Extensibility
{
    public sealed class ExtensionVersion
    {
        public ExtensionVersion(BigInteger major, BigInteger minor, BigInteger patch)
        {
            this.Major = major;
            this.Minor = minor;
            this.Patch = patch;
        }

        public BigInteger Major { get; }
        public BigInteger Minor { get; }
        public BigInteger Patch { get; }

        public override string ToString() => $"{this.Major}.{this.Minor}.{this.Patch}";
    }
}
