using System;

namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>An extension was not loaded because it is built for an older version and must be updated.</summary>
    public sealed class DeprecatedExtensionException : Exception
    {
        public DeprecatedExtensionException(string message)
            : base(message)
        {
        }
    }
}
