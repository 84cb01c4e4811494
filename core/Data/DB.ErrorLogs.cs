/*
 * Reads, writes and deletes LogMessages rows through static DB methods that forward to
 * Context.Default. Reads share one column list with the server name left-joined. The listing puts
 * every filter into one statement in which a null parameter turns its filter off. Dates given as
 * DateTime are converted to UTC offsets before they are compared with Logged_Date.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// Start_Date is inclusive and End_Date exclusive, so back-to-back ranges never share a
        /// message. The level filter keeps levels at or above Minimum_Level, and a null
        /// Message_Count returns every match.
        /// </summary>
        public static List<LogMessages_Extended> LogMessages_GetMessages(int? Message_Count = null, int? Minimum_Level = null, string Category_Name = null, int? Server_Id = null, System.DateTime? Start_Date = null, System.DateTime? End_Date = null) => Context.Default.LogMessages_GetMessages(Message_Count, Minimum_Level, Category_Name, Server_Id, Start_Date, End_Date);
        public static LogMessages_Extended LogMessages_GetMessage(int LogMessage_Id) => Context.Default.LogMessages_GetMessage(LogMessage_Id);
        public static List<LogMessageCategories> LogMessages_GetCategories() => Context.Default.LogMessages_GetCategories();
        public static void LogMessages_DeleteMessages(int? LogMessage_Id) => Context.Default.LogMessages_DeleteMessages(LogMessage_Id);
        public static int LogMessages_CreateMessage(int Message_Level, string Category_Name, string Message_Text, byte[] Details_Bytes = null, int? Server_Id = null) => Context.Default.LogMessages_CreateMessage(Message_Level, Category_Name, Message_Text, Details_Bytes, Server_Id);

        partial class Context
        {
            /// <summary>
            /// The left join keeps messages that have no server or an unknown Server_Id; for those,
            /// Server_Name is null.
            /// </summary>
            private const string LogMessageColumns = "SELECT l.LogMessage_Id, l.Logged_Date, l.Message_Level, l.Category_Name, l.Message_Text, l.Details_Bytes, l.Server_Id, s.Server_Name FROM LogMessages l LEFT JOIN Servers s ON s.Server_Id = l.Server_Id";

            /// <summary>
            /// The newest messages first; every null argument leaves its filter out. An empty
            /// category selects the messages without one.
            /// </summary>
            public List<LogMessages_Extended> LogMessages_GetMessages(int? Message_Count = null, int? Minimum_Level = null, string Category_Name = null, int? Server_Id = null, System.DateTime? Start_Date = null, System.DateTime? End_Date = null) => this.Query<LogMessages_Extended>(
                LogMessageColumns +
                " WHERE (@Minimum_Level::int IS NULL OR l.Message_Level >= @Minimum_Level)" +
                " AND (@Category_Name::text IS NULL OR COALESCE(l.Category_Name, '') = @Category_Name)" +
                " AND (@Server_Id::int IS NULL OR l.Server_Id = @Server_Id)" +
                " AND (@Start_Date::timestamptz IS NULL OR l.Logged_Date >= @Start_Date)" +
                " AND (@End_Date::timestamptz IS NULL OR l.Logged_Date < @End_Date)" +
                " ORDER BY l.Logged_Date DESC, l.LogMessage_Id DESC LIMIT @Message_Count",
                new { Message_Count, Minimum_Level, Category_Name, Server_Id, Start_Date = ToOffset(Start_Date), End_Date = ToOffset(End_Date) });

            /// <summary>
            /// ToUniversalTime treats a Local or Unspecified kind as local time and leaves Utc
            /// unchanged; the result is then wrapped with a zero offset for the timestamptz
            /// comparison. Example: 10:00 Unspecified on a machine at UTC+2 becomes 08:00 +00:00.
            /// Null stays null, so that filter stays off.
            /// </summary>
            private static System.DateTimeOffset? ToOffset(System.DateTime? d) => d == null ? (System.DateTimeOffset?)null : new System.DateTimeOffset(System.DateTime.SpecifyKind(d.Value.ToUniversalTime(), System.DateTimeKind.Utc));

            public LogMessages_Extended LogMessages_GetMessage(int LogMessage_Id) => this.QueryFirst<LogMessages_Extended>(LogMessageColumns + " WHERE l.LogMessage_Id = @LogMessage_Id", new { LogMessage_Id });

            /// <summary>
            /// One row per distinct category. If some messages have no category, a NULL row is
            /// included, and PostgreSQL's ascending order puts it last.
            /// </summary>
            public List<LogMessageCategories> LogMessages_GetCategories() => this.Query<LogMessageCategories>("SELECT DISTINCT Category_Name FROM LogMessages ORDER BY Category_Name");

            /// <summary>
            /// Deletes the message, or every message when the id is null.
            /// </summary>
            public void LogMessages_DeleteMessages(int? LogMessage_Id) => this.Execute("DELETE FROM LogMessages WHERE @LogMessage_Id::int IS NULL OR LogMessage_Id = @LogMessage_Id", new { LogMessage_Id });

            /// <summary>
            /// Logged_Date comes from the database clock via now(), not the caller's; Details_Bytes
            /// and Server_Id may be null.
            /// </summary>
            public int LogMessages_CreateMessage(int Message_Level, string Category_Name, string Message_Text, byte[] Details_Bytes = null, int? Server_Id = null) => this.Scalar<int>(
                "INSERT INTO LogMessages (Logged_Date, Message_Level, Category_Name, Message_Text, Details_Bytes, Server_Id) VALUES (now(), @Message_Level, @Category_Name, @Message_Text, @Details_Bytes, @Server_Id) RETURNING LogMessage_Id",
                new { Message_Level, Category_Name, Message_Text, Details_Bytes, Server_Id });
        }
    }
}
