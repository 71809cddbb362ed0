using System;
using System.IO;

namespace WindowRecess
{
    public enum AutostartMark
    {
        None,    // no decision recorded
        Done,    // decision made
        Pending  // last run started from a temp path: decide on the next start
    }

    // Text form of AutostartMark for the settings storage.
    public static class AutostartMarks
    {
        public static string Key(AutostartMark m)
        {
            switch (m)
            {
                case AutostartMark.Done: return "done";
                case AutostartMark.Pending: return "pending";
                // None has no stored text. Parse turns "" back into None, so the round trip holds.
                default: return "";
            }
        }

        public static AutostartMark Parse(string value)
        {
            // The match is exact and case-sensitive: null, "Done" or any unknown text reads as
            // None.
            return value == "done" ? AutostartMark.Done
                 : value == "pending" ? AutostartMark.Pending
                 : AutostartMark.None;
        }
    }

    // First-run autostart default for an installed app, under HKCU.
    // Decided once: recorded in settings (AutostartState), not inferred
    // from the Run value.
    public static class AutostartDefault
    {
        // A product start is the plain default instance with no other
        // settings location.
        public static bool RealApp(Options o)
        {
            return o != null && o.Plain && o.Instance == "main" && o.SettingsPath == null;
        }

        // The single place that arms autostart for a product run. Evaluated
        // at most once, and only when the default settings file did not
        // exist yet. A start from a temp location defers the decision to
        // the next start. Returns whether the Run value was written.
        public static bool Apply(Settings s, bool realApp, bool fromTemp,
                                 Func<bool> runValueExists, Func<bool> enable)
        {
            if (s == null) return false;
            // Fresh means the default state really had no persisted file.
            bool fresh = s.Fresh && !File.Exists(s.FilePath);
            if (!FirstRun(realApp, fresh, s.AutostartState)) return false;
            if (fromTemp)
            {
                // a pending decision makes no system change and is retried
                // on the next start
                if (s.AutostartState != AutostartMark.Pending)
                {
                    s.AutostartState = AutostartMark.Pending;
                    s.Save();
                }
                return false;
            }
            // Mark BEFORE arming and enable only when the mark was saved, so
            // a failed save never arms.
            s.AutostartState = AutostartMark.Done;
            // The mark stays Done in memory even if Save fails. ShouldEnable then refuses, so
            // nothing is armed this run.
            bool sealed_ = s.Save();
            // runValueExists is always called here. Because of the short-circuit, enable is called
            // only when ShouldEnable agrees.
            return ShouldEnable(true, sealed_, runValueExists()) && enable();
        }

        // Records the decision as made without writing a Run value.
        public static void Settle(Settings s)
        {
            // Repeated calls do not save again.
            if (s == null || s.AutostartState == AutostartMark.Done) return;
            s.AutostartState = AutostartMark.Done;
            s.Save();
        }

        // Pure first-run criterion: product start with no recorded decision
        // on a fresh state, or a deferred pending decision.
        public static bool FirstRun(bool realApp, bool fresh, AutostartMark mark)
        {
            // Pending does not require fresh. The deferring start already saved the file, so on
            // the retry the file exists.
            return realApp && (mark == AutostartMark.Pending
                   || (fresh && mark == AutostartMark.None));
        }

        // Pure enable criterion: the decision was persisted and no Run value
        // exists yet.
        public static bool ShouldEnable(bool firstRun, bool markSaved, bool runValueExists)
        {
            return firstRun && markSaved && !runValueExists;
        }

        // Whether exe lies inside one of the given temp directories, with a
        // boundary suffix: C:\Temp2\x.exe starts with "C:\Temp" but is NOT
        // under C:\Temp\.
        public static bool InTemp(string exe, string[] tempDirs)
        {
            if (string.IsNullOrEmpty(exe) || tempDirs == null) return false;
            foreach (var raw in tempDirs)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                try
                {
                    // The trailing separator makes "C:\Temp" into "C:\Temp\", which keeps C:\Temp2
                    // out. Requiring more than 3 characters rejects a drive root such as "C:\", so
                    // a temp variable set to a root cannot match every path on the drive.
                    var full = Path.GetFullPath(raw).TrimEnd('\\', '/') + '\\';
                    if (full.Length > 3
                        && Path.GetFullPath(exe).StartsWith(full, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { }
            }
            return false;
        }

        public static string[] TempDirs()
        {
            try
            {
                // TEMP or TMP may be null. InTemp skips null and empty entries, and duplicates do
                // no harm.
                return new[]
                {
                    Path.GetTempPath(),
                    Environment.GetEnvironmentVariable("TEMP"),
                    Environment.GetEnvironmentVariable("TMP"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp")
                };
            }
            catch { return new string[0]; }
        }
    }
}
