using System;
using System.IO;

namespace WindowRecess
{
    // The user's last input as Windows keeps it: ticks of GetTickCount.
    sealed class SystemInput : IInputClock
    {
        public long Stamp { get { return Last(); } }

        // uint arithmetic stays right across the tick count's wrap after 49.7 days.
        public double IdleSeconds { get { return unchecked(Native.GetTickCount() - Last()) / 1000.0; } }

        static uint Last()
        {
            var info = new Native.LASTINPUTINFO { cbSize = 8 };
            Native.GetLastInputInfo(ref info);
            return info.dwTime;
        }
    }

    // Input for runs without a person: the file's last write is the last input.
    sealed class FileInput : IInputClock
    {
        readonly string path;
        readonly DateTime made = DateTime.UtcNow;

        public FileInput(string path) { this.path = path; }

        public long Stamp { get { return File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0; } }

        // No file: no input since the clock was made.
        public double IdleSeconds
        {
            get { return (DateTime.UtcNow - (File.Exists(path) ? File.GetLastWriteTimeUtc(path) : made)).TotalSeconds; }
        }
    }
}
