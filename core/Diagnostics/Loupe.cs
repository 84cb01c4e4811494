// Stand-in for Loupe telemetry: telemetry is off here, so enabling it only records the request;
// nothing is collected or sent.
using System;

namespace Privobex.BuildMaster.Diagnostics
{
    public static class Loupe
    {
        /// <summary>
        /// Always false: no telemetry session is ever started.
        /// </summary>
        public static bool Enabled => false;

        public static void Enable(string product, string application, Version version)
        {
        }
        public static void Shutdown()
        {
        }
    }
}
