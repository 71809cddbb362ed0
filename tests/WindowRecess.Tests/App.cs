using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace WindowRecess.Tests
{
    // WindowRecess.exe started as the README starts it, under Mono on the stand-in desktop, in a
    // folder of its own that is also its home (settings, registry).
    sealed class App : IDisposable
    {
        // Front to back: three application windows over the desktop window.
        public const string Desktop =
            "0x2010 5100 Notepad 100,100,600,400 0x14CF0000 0x100\n" +
            "0x2020 5200 CabinetWClass 500,350,640,480 0x14CF0000 0x100\n" +
            "0x2030 5300 Chrome_WidgetWin_1 200,500,700,400 0x14CF0000 0x100\n" +
            "0x2040 5400 Progman 0,0,1280,1024 0x96000000 0x80\n";
        // The three windows' own rects as the log writes them.
        public const string Homes = " 8240=200,500,700,400 8224=500,350,640,480 8208=100,100,600,400";

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "recess-" + Guid.NewGuid().ToString("N"));
        Process process;
        public string Error = "";

        public App(string desktop = Desktop)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(At("desktop.txt"), desktop);
        }

        public string At(string name) { return Path.Combine(Dir, name); }

        public App Start(string args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Choreo).Assembly.Location + "\" " + args.Replace("{dir}", Dir))
            {
                UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = Dir
            };
            psi.Environment["STANDIN_DESKTOP"] = At("desktop.txt");
            psi.Environment["HOME"] = Dir;
            psi.Environment["XDG_CONFIG_HOME"] = At(".config");
            process = Process.Start(psi);
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) Error += e.Data + "\n"; };
            process.BeginErrorReadLine();
            return this;
        }

        public string Log { get { return File.Exists(At("log")) ? File.ReadAllText(At("log")) : ""; } }

        // Waits until the log holds the text; false after the given seconds.
        public bool WaitFor(string text, double seconds)
        {
            var sw = Stopwatch.StartNew();
            while (!Log.Contains(text)) { if (sw.Elapsed.TotalSeconds > seconds) return false; Thread.Sleep(50); }
            return true;
        }

        // Input, as --input reads it.
        public void Touch() { File.WriteAllText(At("input"), DateTime.Now.ToString("O")); }

        public int Exit(double seconds)
        {
            Assert(process.WaitForExit((int)(seconds * 1000)), "still running after " + seconds + " s");
            process.WaitForExit();
            return process.ExitCode;
        }

        static void Assert(bool ok, string why) { if (!ok) throw new TimeoutException(why); }

        public void Stop()
        {
            if (process != null && !process.HasExited) { process.Kill(); process.WaitForExit(); }
        }

        public void Dispose()
        {
            Stop();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
