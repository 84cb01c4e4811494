using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Serialization;

namespace Privobex.BuildMaster.ClusterManagement
{
    /// <summary>
    /// What a component of the cluster reports about itself, stored as the persisted XML of its
    /// ClusterNodes row; the cluster page compares each node's values with <see cref="Current"/>.
    /// </summary>
    public sealed class ClusterNodeConfiguration
    {
        private const string ServiceNodeType = "S";
        private const string EncryptionCheckText = "BuildMaster cluster encryption check";

        public string ApplicationVersion { get; set; }
        public string[] InstalledExtensions { get; set; }
        public string[] IpAddresses { get; set; }
        public string Platform { get; set; }
        /// <summary>
        /// A fixed text encrypted with this node's key (AES, from the messenger key the nodes of a
        /// cluster share); another node's value matches only when its key is the same.
        /// </summary>
        public string AesEncryptedValue { get; set; }

        public bool AesEncryptedValid => string.Equals(this.AesEncryptedValue, Current.AesEncryptedValue, StringComparison.Ordinal);

        /// <summary>
        /// This machine's values, read when asked.
        /// </summary>
        public static ClusterNodeConfiguration Current => new ClusterNodeConfiguration
        {
            ApplicationVersion = typeof(ClusterNodeConfiguration).Assembly.GetName().Version.ToString(),
            InstalledExtensions = new string[0],
            IpAddresses = GetIpAddresses(),
            Platform = Environment.OSVersion.VersionString + (Type.GetType("Mono.Runtime") != null ? " (Mono)" : ""),
            AesEncryptedValue = EncryptCheckText()
        };

        /// <summary>
        /// The name this node is registered under: BUILDMASTER_NODE_NAME when set, else the machine name.
        /// </summary>
        public static string NodeName => Environment.GetEnvironmentVariable("BUILDMASTER_NODE_NAME") is string n && !string.IsNullOrWhiteSpace(n) ? n : Environment.MachineName;

        /// <summary>
        /// This node's id among the service nodes ("S") of ClusterNodes. With <paramref name="update"/>
        /// the node is registered or its configuration and heartbeat refreshed; without, the id is only
        /// read, and null when the node is not registered.
        /// </summary>
        public static async Task<int?> GetOrUpdateServiceId(bool update)
        {
            if (update)
                return await DB.ClusterNodes_CreateOrUpdateAsync(NodeName, ServiceNodeType, Current.SerializeToPersistedObjectXml()).ConfigureAwait(false);

            var nodes = await DB.ClusterNodes_GetNodesAsync(ServiceNodeType).ConfigureAwait(false);
            return nodes.FirstOrDefault(n => string.Equals(n.Node_Name, NodeName, StringComparison.OrdinalIgnoreCase))?.ClusterNode_Id;
        }

        /// <summary>
        /// This node's id among the web nodes ("W") of ClusterNodes, registered or refreshed with
        /// <paramref name="update"/>, as <see cref="GetOrUpdateServiceId"/> does for the service.
        /// </summary>
        public static async Task<int?> GetOrUpdateWebId(bool update)
        {
            if (update)
                return await DB.ClusterNodes_CreateOrUpdateAsync(NodeName, WebNodeType, Current.SerializeToPersistedObjectXml()).ConfigureAwait(false);

            var nodes = await DB.ClusterNodes_GetNodesAsync(WebNodeType).ConfigureAwait(false);
            return nodes.FirstOrDefault(n => string.Equals(n.Node_Name, NodeName, StringComparison.OrdinalIgnoreCase))?.ClusterNode_Id;
        }

        private const string WebNodeType = "W";

        private static string[] GetIpAddresses()
        {
            try
            {
                return Dns.GetHostAddresses(Dns.GetHostName()).Select(a => a.ToString()).Distinct().ToArray();
            }
            catch (Exception)
            {
                return new string[0];
            }
        }

        private static string EncryptCheckText()
        {
            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(SharedConfig.MessengerKey ?? string.Empty));
                aes.IV = new byte[16];
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = Encoding.UTF8.GetBytes(EncryptionCheckText);
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
                }
            }
        }
    }
}
