// Replacement for the outside Privobex.Licensing library, and the licence-key stand-in: no key can be
// had here, so every licence key is refused and the activation server always refuses.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Privobex.Licensing
{
    /// <summary>The handler (or AJAX method) can be reached without a valid licence.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class LicenseNotRequiredAttribute : Attribute
    {
    }

    /// <summary>A handler that decides for itself whether it needs a licence.</summary>
    public interface ILicenseable
    {
        bool LicenseRequired { get; }
    }

    public class LicensingException : Exception
    {
        public LicensingException(string message)
            : base(message)
        {
        }
    }

    public class ActivationException : LicensingException
    {
        public ActivationException(string message)
            : base(message)
        {
        }
    }

    public enum BuildMasterLicenseType
    {
        Free,
        Trial,
        Enterprise,
        EnterpriseTrial
    }

    /// <summary>A product's licence key and whether it lets the product run.</summary>
    public abstract class LicenseDetails
    {
        /// <summary>The licence key as it is stored.</summary>
        public string RawLicenseKey { get; protected set; }
        /// <summary>True when the key is accepted, in force, activated and kept to its limits.</summary>
        public abstract bool IsValid { get; }
    }

    /// <summary>A licence key that the validator accepted.</summary>
    public sealed class BuildMasterLicenseKey
    {
        private BuildMasterLicenseKey()
        {
        }

        public BuildMasterLicenseType LicenseType { get; private set; }
        public DateTime? ExpiresDate { get; private set; }
        public int? MaxFullUsers { get; private set; }
        /// <summary>True when the licence allows LDAP/Active Directory user directories.</summary>
        public bool Ldap { get; private set; }
    }

    /// <summary>
    /// Stand-in for the key validator and the activation server: every key is refused, no activation
    /// code is valid, and the activation server refuses every request.
    /// </summary>
    public static class LicenseValidator
    {
        /// <summary>This machine's identifier, as the activation portal asks for it.</summary>
        public static string MachineUID { get; } = ComputeMachineUID();

        /// <summary>The accepted key of <paramref name="rawKey"/>, or null with the reason it was refused.</summary>
        public static BuildMasterLicenseKey TryParseLicenseKey(string rawKey, out string error)
        {
            error = string.IsNullOrWhiteSpace(rawKey) ? "No license key is set." : "The license key is not valid.";
            return null;
        }

        /// <summary>Whether <paramref name="activationCode"/> activates <paramref name="rawKey"/> on this machine.</summary>
        public static bool IsActivationCodeValid(string rawKey, string activationCode) => false;

        /// <summary>Asks the activation server for this machine's activation code of <paramref name="rawKey"/>.</summary>
        public static string RequestActivationCode(string rawKey) => throw new ActivationException("The activation server refused to activate the license key.");

        /// <summary>Asks the licence server for a new key.</summary>
        public static string RequestLicenseKey(string emailAddress, string fullName, BuildMasterLicenseType licenseType) => throw new LicensingException("The license server refused the request.");

        private static string ComputeMachineUID()
        {
            using (var sha = SHA1.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
                return BitConverter.ToString(hash, 0, 10).Replace("-", "");
            }
        }
    }
}
