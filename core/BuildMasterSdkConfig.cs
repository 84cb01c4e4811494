using System;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// Tells the shared Privobex SDK which product it runs in.
    /// </summary>
    public static class BuildMasterSdkConfig
    {
        public static void Initialize()
        {
            PrivobexLib.ApplicationName = "BuildMaster";
            PrivobexLib.ApplicationVersion = typeof(BuildMasterSdkConfig).Assembly.GetName().Version;
        }
    }
}
