using System;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// The database server's clock, in UTC.
        /// </summary>
        public static DateTime? BuildMaster_GetCurrentDateTime(object unused) => Context.Default.BuildMaster_GetCurrentDateTime(unused);

        partial class Context
        {
            public DateTime? BuildMaster_GetCurrentDateTime(object unused) => this.Scalar<DateTime?>("SELECT now()")?.ToUniversalTime();
            public Task<DateTime?> BuildMaster_GetCurrentDateTimeAsync() => this.ScalarAsync<DateTime?>("SELECT now()");
        }
    }
}
