/*
 * Each property opens the registry key fresh on every get or set, with no caching, so a change
 * made outside the program is seen on the next read. All values are plain strings, and any
 * parsing, such as of trial days or activation, is left to the callers.
 */
using Microsoft.Win32;

namespace WelmeTia
{
    // the program's settings, kept in the current user's registry
    public static class RegProperties
    {
        private const string m_KeyPath = @"Software\WelmeTia";

        public static string AppBuynowUrl
        {
            get { return GetValue("AppBuynowUrl"); }
            set { SetValue("AppBuynowUrl", value); }
        }

        public static string AppTrialDays
        {
            get { return GetValue("AppTrialDays"); }
            set { SetValue("AppTrialDays", value); }
        }

        public static string AppActived
        {
            get { return GetValue("AppActived"); }
            set { SetValue("AppActived", value); }
        }

        public static string UpdateDownloadUrl
        {
            get { return GetValue("UpdateDownloadUrl"); }
            set { SetValue("UpdateDownloadUrl", value); }
        }

        // the update and licence servers' scheme and host, in place of the vendor's
        public static string ServerUrl
        {
            get { return GetValue("ServerUrl"); }
            set { SetValue("ServerUrl", value); }
        }

        private static string GetValue(string name)
        {
            // OpenSubKey opens the key read-only and returns null while the key doesn't exist yet.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(m_KeyPath))
            {
                // A missing key, a missing value or a value of a non-string registry type all read
                // as null.
                return key == null ? null : key.GetValue(name) as string;
            }
        }

        private static void SetValue(string name, string value)
        {
            // CreateSubKey opens the key or creates it, so the first write makes the key. Passing
            // null as the value throws ArgumentNullException rather than deleting the entry.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(m_KeyPath))
            {
                key.SetValue(name, value);
            }
        }
    }
}
