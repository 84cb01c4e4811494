// Replacement for the outside Privobex.WindowsServices library: what the service control manager
// does after a service fails (the Win32 SC_ACTION_TYPE values).
namespace Privobex.WindowsServices
{
    public enum ServiceControllerActionType
    {
        None = 0,
        Restart = 1,
        Reboot = 2,
        RunCommand = 3
    }
}
