/*
 * Serves the local agent's requests in this process. InvokeFunc runs the delegate on the calling
 * thread, and GetFileSystemInfos lists a directory on this machine. GetService hands out this same
 * object for any interface it implements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privobex.Agents;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.Agents.Local
{
    /// <summary>
    /// The local agent: its services work on this machine directly.
    /// </summary>
    public sealed class LocalAgentConnection : Agent, IRemoteMethodExecuter, IFileOperationsExecuter
    {
        public T InvokeFunc<T>(Func<T> function)
        {
            if (function == null)
                throw new ArgumentNullException(nameof(function));
            return function();
        }

        public IList<SlimFileSystemInfo> GetFileSystemInfos(string path, MaskingContext mask)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            mask = mask ?? MaskingContext.Default;
            // Lists only the directory's immediate entries and keeps those whose name the mask
            // matches. It sorts them by name, ignoring case, and maps each to a file record with
            // its length or to a directory record.
            return new DirectoryInfo(path).EnumerateFileSystemInfos()
                .Where(e => mask.IsMatch(e.Name))
                .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .Select(e => e is FileInfo f ? (SlimFileSystemInfo)new SlimFileInfo(f.FullName, f.Length, f.LastWriteTimeUtc) : new SlimDirectoryInfo(e.FullName, e.LastWriteTimeUtc))
                .ToList();
        }

        /// <summary>
        /// Returns null, not an exception, for a service type this class does not implement.
        /// </summary>
        protected override object GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
