// Stand-in for the Windows service control manager (see README.md "Stand-ins"): an installed
// service is a record in WindowsServices.xml of the folder StandInRecords names. Nothing is
// started by it; the password is not kept.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Privobex.WindowsServices
{
    public sealed class WindowsService : IDisposable
    {
        private const string FileName = "WindowsServices.xml";
        private const string RootName = "Services";

        private WindowsService(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        // The program only sets these; each change is written to the record at once.
        public string Description
        {
            set => this.Change(r => r.SetAttributeValue("Description", value));
        }
        public bool DelayedStart
        {
            set => this.Change(r => r.SetAttributeValue("DelayedStart", value));
        }
        public ServiceFailureActions FailureActions
        {
            set => this.Change(r =>
            {
                r.Elements("FailureActions").Remove();
                if (value != null)
                {
                    r.Add(new XElement("FailureActions",
                        new XAttribute("RebootMessage", value.RebootMessage ?? ""),
                        value.Actions.Select(a => new XElement("Action", new XAttribute("Type", a.Type), new XAttribute("Delay", a.Delay)))));
                }
            });
        }

        /// <summary>
        /// Installs a service. A service of the same name must not exist.
        /// </summary>
        public static WindowsService CreateService(string name, string displayName, string commandLine, string user, string password)
        {
            StandInRecords.Change(FileName, RootName, root =>
            {
                if (Find(root, name) != null)
                    throw new InvalidOperationException($"The specified service already exists: {name}");

                root.Add(new XElement("Service",
                    new XAttribute("Name", name),
                    new XAttribute("DisplayName", displayName ?? ""),
                    new XAttribute("CommandLine", commandLine ?? ""),
                    new XAttribute("User", user ?? "LocalSystem")));
            });

            return new WindowsService(name);
        }

        /// <summary>
        /// Opens an installed service.
        /// </summary>
        public static WindowsService GetService(string name)
        {
            if (Find(StandInRecords.Load(FileName, RootName), name) == null)
                throw NotInstalled(name);

            return new WindowsService(name);
        }

        /// <summary>
        /// Uninstalls the service: its record is removed.
        /// </summary>
        public void Delete() => this.Change(r => r.Remove());

        public void Dispose()
        {
            // Nothing is held open.
        }

        private void Change(Action<XElement> change)
        {
            StandInRecords.Change(FileName, RootName, root => change(Find(root, this.Name) ?? throw NotInstalled(this.Name)));
        }

        // Service names are not case-sensitive.
        private static XElement Find(XElement root, string name) => root.Elements("Service").FirstOrDefault(e => string.Equals((string)e.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));

        private static Exception NotInstalled(string name) => new InvalidOperationException($"The specified service does not exist as an installed service: {name}");
    }
}
