// Stand-in for the records that the Windows service control manager and HTTP.SYS keep: here they are
// XML files in one folder. The folder is the one named by the environment variable
// PRIVOBEX_WINDOWSSERVICES_DATA when it is set, else <CommonApplicationData>/Privobex/WindowsServices
// (on Linux under Mono: /usr/share/Privobex/WindowsServices).
using System;
using System.IO;
using System.Xml.Linq;

namespace Privobex.WindowsServices
{
    internal static class StandInRecords
    {
        public const string FolderVariable = "PRIVOBEX_WINDOWSSERVICES_DATA";
        private static readonly object fileLock = new object();

        public static string Folder => Environment.GetEnvironmentVariable(FolderVariable) is string p && p != ""
            ? p
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "WindowsServices");

        /// <summary>
        /// Returns the root element of the file, or a new empty one when the file does not exist.
        /// </summary>
        public static XElement Load(string fileName, string rootName)
        {
            lock (fileLock)
            {
                var path = Path.Combine(Folder, fileName);
                return File.Exists(path) ? XElement.Load(path) : new XElement(rootName);
            }
        }

        /// <summary>
        /// Loads the file, lets <paramref name="change"/> edit its root element, and writes it back.
        /// </summary>
        public static void Change(string fileName, string rootName, Action<XElement> change)
        {
            lock (fileLock)
            {
                var root = Load(fileName, rootName);
                change(root);
                Directory.CreateDirectory(Folder);
                root.Save(Path.Combine(Folder, fileName));
            }
        }
    }
}
