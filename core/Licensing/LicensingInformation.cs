using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;
using Privobex.Licensing;

namespace Privobex.BuildMaster.Licensing
{
    /// <summary>
    /// The state of the stored licence key (BuildMasterConfig.Licensing.Key) and activation code, as
    /// <see cref="LicenseValidator"/> judges them; cached until <see cref="InvalidateCache"/>.
    /// </summary>
    public sealed class LicensingInformation : LicenseDetails
    {
        private static volatile LicensingInformation current;
        private static readonly object autoActivateLock = new object();
        private static Task autoActivateTask;

        private LicensingInformation()
        {
            this.RawLicenseKey = BuildMasterConfig.Licensing.Key;
            this.ActivationCode = BuildMasterConfig.Licensing.ActivationCode;
            this.LicenseKey = LicenseValidator.TryParseLicenseKey(this.RawLicenseKey, out var error);
            this.LicenseKeyStatusDescription = this.LicenseKey == null ? error
                : this.IsLicenseKeyExpired ? "The license key expired on " + this.LicenseKey.ExpiresDate.Value.ToShortDateString() + "."
                : "The license key is valid.";
            this.IsActivationCodeValid = this.LicenseKey != null && LicenseValidator.IsActivationCodeValid(this.RawLicenseKey, this.ActivationCode);
            this.ActivationCodeStatusDescription = this.IsActivationCodeValid ? "Activated."
                : string.IsNullOrWhiteSpace(this.ActivationCode) ? "Not activated."
                : "The activation code is not valid.";
        }

        public static LicensingInformation Current => current ?? (current = new LicensingInformation());

        /// <summary>The accepted licence key; null when there is none or it was refused.</summary>
        public BuildMasterLicenseKey LicenseKey { get; }
        public bool IsLicenseKeyValid => this.LicenseKey != null;
        public bool IsLicenseKeyExpired => this.LicenseKey?.ExpiresDate < DateTime.Now;
        public string LicenseKeyStatusDescription { get; }
        public string ActivationCode { get; }
        public bool IsActivationCodeValid { get; }
        /// <summary>An accepted key works for a while before it is activated; no key is accepted here.</summary>
        public bool InActivationGracePeriod => false;
        public string ActivationCodeStatusDescription { get; }
        public override bool IsValid => this.IsLicenseKeyValid && !this.IsLicenseKeyExpired && (this.IsActivationCodeValid || this.InActivationGracePeriod) && EnumerateLicensableProperties().All(p => p.Compliant);

        public static void InvalidateCache() => current = null;

        /// <summary>True when the licence is not valid or is a free edition key (no enterprise features).</summary>
        public static bool IsFreeEditionOrInvalid => !Current.IsValid || Current.LicenseKey.LicenseType == BuildMasterLicenseType.Free;

        /// <summary>The limits of the licence key and whether this installation keeps them.</summary>
        public static IEnumerable<LicensableProperty> EnumerateLicensableProperties()
        {
            var maxUsers = Current.LicenseKey?.MaxFullUsers;
            if (maxUsers != null)
            {
                int users = DB.Security_GetNamedUsers().Count;
                yield return new LicensableProperty("Users", $"{users} of {maxUsers} named users", users <= maxUsers);
            }
        }

        /// <exception cref="LicensingException">The installation exceeds a limit of its licence key.</exception>
        public static void ValidateCompliance()
        {
            var broken = EnumerateLicensableProperties().FirstOrDefault(p => !p.Compliant);
            if (broken != null)
                throw new LicensingException("The license limit on " + broken.Name + " is exceeded: " + broken.Description + ".");
        }

        /// <summary>Asks the activation server for this machine's activation code of the stored key.</summary>
        public static string GetActivationCode() => LicenseValidator.RequestActivationCode(Current.RawLicenseKey);

        /// <summary>Stores <paramref name="activationCode"/> when it activates the stored key.</summary>
        /// <exception cref="ActivationException">The code does not activate the key.</exception>
        public static void SetActivationCode(string activationCode)
        {
            if (!LicenseValidator.IsActivationCodeValid(Current.RawLicenseKey, activationCode))
                throw new ActivationException("The activation code is not valid.");

            BuildMasterConfig.Licensing.ActivationCode = activationCode;
            InvalidateCache();
        }

        /// <summary>Asks the licence server for a new key of <paramref name="licenseType"/>.</summary>
        public static Task<string> RequestTrialKeyAsync(string emailAddress, string fullName, BuildMasterLicenseType licenseType)
        {
            return Task.Run(() => LicenseValidator.RequestLicenseKey(emailAddress, fullName, licenseType));
        }

        /// <summary>Activates the stored key, once per process; a failure is logged.</summary>
        public static Task AutoActivateOnceAsync()
        {
            lock (autoActivateLock)
            {
                return autoActivateTask ?? (autoActivateTask = Task.Run(() =>
                {
                    try
                    {
                        SetActivationCode(GetActivationCode());
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(MessageLevel.Warning, "Automatic activation failed: " + ex.Message, "Activation");
                    }
                }));
            }
        }
    }

    /// <summary>A limit of the licence key.</summary>
    public sealed class LicensableProperty
    {
        public LicensableProperty(string name, string description, bool compliant)
        {
            this.Name = name;
            this.Description = description;
            this.Compliant = compliant;
        }

        public string Name { get; }
        public string Description { get; }
        public bool Compliant { get; }
    }
}
