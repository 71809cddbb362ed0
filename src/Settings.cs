using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace WindowRecess
{
    // The user's choices and today's tally, as plain key=value lines in one
    // file per instance.
    public sealed class Settings
    {
        // The wait menu's choices, in minutes.
        public static readonly int[] WaitChoices = { 1, 3, 5, 10, 20, 30 };

        public int WaitMinutes = 5;
        public bool Enabled = true, PlayOnBattery, PlayHidden, Welcomed;
        public AutostartMark AutostartState;
        // The file did not exist when the settings were loaded.
        public bool Fresh { get; private set; }
        public string FilePath { get; private set; }

        // Today's tally: the day it counts (yyyy-MM-dd), plays, and plays the user came back to.
        string day = "";
        int plays, caught;

        public static Settings Load(Options o)
        {
            var s = new Settings();
            s.FilePath = o.SettingsPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WindowRecess", o.Instance, "settings.txt");
            s.Fresh = !File.Exists(s.FilePath);
            if (s.Fresh) return s;
            var v = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(s.FilePath))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) v[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            int n;
            // A wait that is not on the menu is left at the default.
            if (v.ContainsKey("wait") && int.TryParse(v["wait"], out n) && Array.IndexOf(WaitChoices, n) >= 0) s.WaitMinutes = n;
            s.Enabled = Flag(v, "enabled", true);
            s.PlayOnBattery = Flag(v, "battery", false);
            s.PlayHidden = Flag(v, "hidden", false);
            s.Welcomed = Flag(v, "welcomed", false);
            s.AutostartState = AutostartMarks.Parse(v.ContainsKey("autostart") ? v["autostart"] : null);
            if (v.ContainsKey("day")) s.day = v["day"];
            if (v.ContainsKey("plays")) int.TryParse(v["plays"], out s.plays);
            if (v.ContainsKey("caught")) int.TryParse(v["caught"], out s.caught);
            return s;
        }

        static bool Flag(Dictionary<string, string> v, string key, bool otherwise)
        {
            return v.ContainsKey(key) ? v[key] == "1" : otherwise;
        }

        // Writes everything; false when the file cannot be written.
        public bool Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                File.WriteAllLines(FilePath, new[]
                {
                    "wait=" + WaitMinutes,
                    "enabled=" + (Enabled ? 1 : 0),
                    "battery=" + (PlayOnBattery ? 1 : 0),
                    "hidden=" + (PlayHidden ? 1 : 0),
                    "welcomed=" + (Welcomed ? 1 : 0),
                    "autostart=" + AutostartMarks.Key(AutostartState),
                    "day=" + day, "plays=" + plays, "caught=" + caught
                });
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        static string Key(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        // One more play today; input = the user came back to it.
        public void Count(DateTime today, bool input)
        {
            if (day != Key(today)) { day = Key(today); plays = caught = 0; }
            plays++;
            if (input) caught++;
        }

        public string Today(DateTime today)
        {
            if (day != Key(today) || plays == 0) return "오늘은 아직 안 놀았어요";
            return "오늘 " + plays + "번 놀고 " + caught + "번 들켰어요";
        }
    }
}
