// Replacement for the outside Privobex.Security library: the choice between the machine key and the
// configured key for encrypting stored secrets.
namespace Privobex.Security
{
    public static class EncryptionKey
    {
        /// <summary>When true the machine's key is used before the configured one.</summary>
        public static bool PreferMachineKey { get; set; }
    }
}
