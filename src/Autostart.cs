using Microsoft.Win32;
using System;

namespace WindowRecess
{
    // The per-user autostart entry: just a Run value under HKCU.
    public static class Autostart
    {
        /// <summary>
        /// Set writes this value and HasValue and IsEnabled read it, so all three must keep using
        /// the same key and name.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ValueName = "WindowRecess";

        // Whether our Run value exists. Used by the first-run default to
        // respect a manual disable: if someone deliberately removed the
        // Run value, we must not resurrect it.
        public static bool HasValue()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue(ValueName) != null;
            }
            catch { return true; } // unreadable hive: assume present, never resurrect
        }

        // Whether the Run value currently points at exePath.
        public static bool IsEnabled(string exePath)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    var v = k == null ? null : k.GetValue(ValueName);
                    // Set stores the path in quotes, so the quotes are trimmed before the
                    // comparison. The comparison ignores case, matching Windows path lookup.
                    return v != null && string.Equals(v.ToString().Trim('"'), exePath,
                                                      StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        // Create or delete the Run value; on = the quoted exePath. Returns
        // whether the change went through.
        public static bool Set(string exePath, bool on)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The quotes keep a path with spaces from being split into a program and its
                    // arguments.
                    if (on) k.SetValue(ValueName, "\"" + exePath + "\"");
                    else k.DeleteValue(ValueName, false);
                }
                return true;
            }
            catch { return false; }
        }
    }
}
