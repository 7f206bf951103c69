/*
 * Opens or creates a per-user registry key and returns it; callers must dispose it.
 */
using Microsoft.Win32;

namespace BusyLightApplication.Utillies
{
    public static class RegistryKeyUtility
    {
        public static RegistryKey SetRegistryKey()
        {
            return Registry.CurrentUser.CreateSubKey(@"Software\BusyLightApplication");
        }
    }
}
