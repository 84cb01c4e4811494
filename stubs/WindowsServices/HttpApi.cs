// Stand-in for the HTTP.SYS URL reservations (see README.md "Stand-ins"): each reservation is a
// record in UrlReservations.xml of the folder StandInRecords names. Accounts are kept by name.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Privobex.WindowsServices
{
    public static class HttpApi
    {
        private const string FileName = "UrlReservations.xml";
        private const string RootName = "UrlReservations";

        public static UrlReservation[] GetAllReservations()
        {
            return StandInRecords.Load(FileName, RootName)
                .Elements("UrlReservation")
                .Select(e => new UrlReservation((string)e.Attribute("Url"), e.Elements("Account").Select(a => new UrlReservationAccount((string)a.Attribute("UserName"))).ToArray()))
                .ToArray();
        }

        /// <summary>
        /// Adds a reservation. The URL must not be reserved already.
        /// </summary>
        public static void ReserveUrl(UrlReservation reservation)
        {
            StandInRecords.Change(FileName, RootName, root =>
            {
                if (Find(root, reservation.Url) != null)
                    throw new InvalidOperationException($"The URL {reservation.Url} is already reserved.");

                root.Add(new XElement("UrlReservation",
                    new XAttribute("Url", reservation.Url),
                    reservation.Accounts.Select(a => new XElement("Account", new XAttribute("UserName", a.UserName)))));
            });
        }

        /// <summary>
        /// Removes the reservation of a URL. The URL must be reserved.
        /// </summary>
        public static void DeleteReservation(string url)
        {
            StandInRecords.Change(FileName, RootName, root =>
            {
                var record = Find(root, url) ?? throw new InvalidOperationException($"The URL {url} is not reserved.");
                record.Remove();
            });
        }

        // HTTP.SYS matches reserved URLs without regard to case.
        private static XElement Find(XElement root, string url) => root.Elements("UrlReservation").FirstOrDefault(e => string.Equals((string)e.Attribute("Url"), url, StringComparison.OrdinalIgnoreCase));
    }
}
