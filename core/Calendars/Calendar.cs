using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Calendars
{
    /// <summary>
    /// A calendar and its views. A personal calendar belongs to a user, a team calendar to a group,
    /// a global one to everyone.
    /// </summary>
    public sealed class Calendar
    {
        private Calendar(Data.Tables.Calendars data, IEnumerable<Data.Tables.CalendarViews> views)
        {
            this.Data = data;
            this.Views = views
                .Select(v =>
                {
                    var view = Persistence.TryDeserializeFromPersistedObjectXml(v.CalendarView_Configuration, out View value) ? value : new View { Name = "(unreadable view)" };
                    view.Id = v.CalendarView_Id;
                    view.Scope ??= new Scope();
                    return view;
                })
                .ToList()
                .AsReadOnly();
        }

        public Data.Tables.Calendars Data { get; }
        public IReadOnlyList<View> Views { get; }
        public CalendarType Type => ConvertType(this.Data.CalendarType_Code) ?? CalendarType.Personal;

        /// <summary>The calendar with its views; null for a null or unknown id.</summary>
        public static Calendar Create(int? calendarId)
        {
            if (calendarId == null)
                return null;

            var data = DB.Calendars_GetCalendar(calendarId.Value);
            var calendar = data.Calendars.FirstOrDefault();
            return calendar == null ? null : new Calendar(calendar, data.CalendarViews);
        }

        /// <summary>The calendars the user sees: global ones, the user's own, and those of the user's groups.</summary>
        public static IEnumerable<Calendar> EnumerateUserCalendars(UserContext userContext)
        {
            return EnumerateAll().Where(c => c.IsVisibleToUser(userContext));
        }

        /// <summary>The calendars the user may edit.</summary>
        public static IEnumerable<Calendar> EnumerateCalendarsManageableByUser(UserContext userContext)
        {
            return EnumerateAll().Where(c => c.IsManangeableByUser(userContext));
        }

        /// <summary>The type's code: P personal, T team, G global; null for no type.</summary>
        public static string ConvertType(CalendarType? type)
        {
            switch (type)
            {
                case CalendarType.Personal: return "P";
                case CalendarType.Team: return "T";
                case CalendarType.Global: return "G";
                default: return null;
            }
        }
        public static CalendarType? ConvertType(string typeCode)
        {
            switch (typeCode)
            {
                case "P": return CalendarType.Personal;
                case "T": return CalendarType.Team;
                case "G": return CalendarType.Global;
                default: return null;
            }
        }

        /// <summary>
        /// Users who may manage calendars manage every one; others only their own personal calendar
        /// (anonymous users none).
        /// </summary>
        public bool IsManangeableByUser(UserContext userContext)
        {
            if (userContext == null || userContext.IsAnonymous)
                return false;
            if (userContext.CanPerformTask((int)BuildMasterSecuredTask.Calendars_Manage))
                return true;
            return this.Type == CalendarType.Personal && string.Equals(this.Data.Principal_Name, userContext.UserInfo.Name, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsVisibleToUser(UserContext userContext)
        {
            switch (this.Type)
            {
                case CalendarType.Global:
                    return true;
                case CalendarType.Team:
                    return userContext != null && !userContext.IsAnonymous && this.Data.Principal_Name != null && userContext.UserInfo.IsMemberOfGroup(this.Data.Principal_Name);
                default:
                    return userContext != null && !userContext.IsAnonymous && string.Equals(this.Data.Principal_Name, userContext.UserInfo.Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static IEnumerable<Calendar> EnumerateAll()
        {
            var data = DB.Calendars_GetCalendars();
            var views = data.CalendarViews.ToLookup(v => v.Calendar_Id);
            return data.Calendars.Select(c => new Calendar(c, views[c.Calendar_Id])).ToList();
        }
    }
}
