// Replacement for the outside Privobex.Agents library: the agent services the project calls. Only the
// local agent (this machine) provides them here; agents on other machines can't be reached.
using System;
using System.Collections.Generic;
using System.Globalization;
using Privobex.IO;

namespace Privobex.Agents
{
    /// <summary>
    /// Runs a method on the agent's machine and returns its result.
    /// </summary>
    public interface IRemoteMethodExecuter
    {
        T InvokeFunc<T>(Func<T> function);
    }

    public interface IFileOperationsExecuter
    {
        /// <summary>
        /// The files and directories directly in <paramref name="path"/> whose names the mask takes.
        /// </summary>
        IList<SlimFileSystemInfo> GetFileSystemInfos(string path, MaskingContext mask);
    }

    public static class AgentEndpoint
    {
        /// <summary>
        /// The key as hexadecimal text (two digits a byte).
        /// </summary>
        public static string FormatEncryptionKey(byte[] key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            return BitConverter.ToString(key).Replace("-", string.Empty);
        }
        /// <summary>
        /// Reads a key written by <see cref="FormatEncryptionKey"/>; throws FormatException on other text.
        /// </summary>
        public static byte[] ParseEncryptionKey(string text)
        {
            text = text?.Trim() ?? throw new ArgumentNullException(nameof(text));
            if (text.Length == 0 || text.Length % 2 != 0)
                throw new FormatException("An encryption key is an even number of hexadecimal digits.");

            var key = new byte[text.Length / 2];
            for (int i = 0; i < key.Length; i++)
            {
                if (!byte.TryParse(text.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out key[i]))
                    throw new FormatException("An encryption key is an even number of hexadecimal digits.");
            }
            return key;
        }
    }
}
