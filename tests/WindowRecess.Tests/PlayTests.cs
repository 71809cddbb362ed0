/*
 * Runs WindowRecess.exe end to end through App. App starts the process with {dir} in its arguments
 * naming the run's own directory, then reads back its log, its error output and the files it
 * leaves there. App.Touch is called before a start and again to break into a play. --idle 1 keeps
 * the wait short. Each run is ended by --max-play, --exit-after, an exit file or App.Stop. The log
 * is split into lines and checked for the program's start, pose, leaving, freeze and end entries,
 * and the settings file for its counters.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace WindowRecess.Tests
{
    // The program's jobs, each through WindowRecess.exe itself on the stand-in desktop.
    public class PlayTests
    {
        /// <summary>
        /// Splits on CRLF and drops empty entries, so a trailing line break adds no empty last
        /// line.
        /// </summary>
        static string[] Lines(string log) { return log.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries); }

        [Fact]
        public void AnAbsencePlaysOnceAndTheTiredWindowsWalkHome()
        {
            using (var app = new App())
            {
                app.Touch();
                // Play starts after 1 s idle and tires after 3 s of play, and the process exits at
                // 9 s.
                app.Start("--settings {dir}/s.txt --input {dir}/input --log {dir}/log --idle 1 --max-play 3 --exit-after 9");
                Assert.Equal(0, app.Exit(30));
                var lines = Lines(app.Log);
                Assert.Contains("start input=file", lines[0]);
                // Exactly one play within the 9 s run.
                Assert.Single(lines, l => l.Contains("play start stages=1 actors=3 props=0 backdrop=desktop layers=1 shadows=on placed=yes"));
                // The play starts from the desktop as it is, and moves.
                var poses = lines.Where(l => l.Contains(" pose t=")).ToList();
                Assert.EndsWith(App.Homes, poses[0]);
                // No pose between t=2 and t=3 sits at the homes, so the windows had moved away.
                Assert.DoesNotContain(poses, l => l.EndsWith(App.Homes) && l.Contains("t=2."));
                Assert.Contains(lines, l => l.EndsWith(" leaving"));
                Assert.EndsWith(App.Homes, lines.Last(l => l.Contains(" pose ")));
                Assert.EndsWith("end reason=Tired", lines.Last());
                // The settings file counts one play and no catches.
                Assert.Contains("plays=1", File.ReadAllLines(app.At("s.txt")));
                Assert.Contains("caught=0", File.ReadAllLines(app.At("s.txt")));
            }
        }

        [Fact]
        public void InputFreezesThePlayAndOneWindowGivesItAway()
        {
            using (var app = new App())
            {
                app.Touch();
                // --evidence Tilt forces the kind, and the exit file ends the process once
                // written.
                app.Start("--settings {dir}/s.txt --input {dir}/input --log {dir}/log --idle 1 --evidence Tilt --exit-file {dir}/exit");
                Assert.True(app.WaitFor("play start", 20));
                // Lets the play run 1.5 s before the input arrives.
                Thread.Sleep(1500);
                app.Touch();
                Assert.True(app.WaitFor("end reason=", 10));
                File.WriteAllText(app.At("exit"), "");
                Assert.Equal(0, app.Exit(10));
                var lines = Lines(app.Log);
                Assert.Contains(lines, l => l.Contains("freeze evidence=Tilt"));
                // The picture the stand-in printed was good enough to tilt.
                Assert.Contains(lines, l => l.EndsWith("landed Tilt"));
                Assert.Contains(lines, l => l.EndsWith("evidence done"));
                Assert.EndsWith("end reason=Input", lines.Last());
                // Everyone is home by 0.2 s into the freeze.
                var late = lines.Where(l => l.Contains(" pose freeze=")).Where(l => double.Parse(l.Split('=')[1].Split(' ')[0],
                    System.Globalization.CultureInfo.InvariantCulture) >= 0.2).ToList();
                Assert.NotEmpty(late);
                Assert.All(late, l => Assert.EndsWith(App.Homes, l));
                Assert.Contains("caught=1", File.ReadAllLines(app.At("s.txt")));
            }
        }

        [Fact]
        public void AChangedDesktopEndsThePlayAndTheSameAbsencePlaysAgain()
        {
            using (var app = new App())
            {
                app.Touch();
                app.Start("--settings {dir}/s.txt --input {dir}/input --log {dir}/log --idle 1 --exit-after 9");
                Assert.True(app.WaitFor("play start", 20));
                // Moves one window 20 pixels to the right while the play runs.
                File.WriteAllText(app.At("desktop.txt"), App.Desktop.Replace("100,100,600,400", "120,100,600,400"));
                Assert.True(app.WaitFor("end reason=Changed", 5));
                app.Exit(15);
                // The changed desktop ends the first play, and the same absence starts a second.
                Assert.Equal(2, Lines(app.Log).Count(l => l.Contains("play start")));
            }
        }

        [Fact]
        public void AClosedGateKeepsTheWindowsStill()
        {
            using (var app = new App())
            {
                // With the gate file present, no play starts during the 3 s run.
                File.WriteAllText(app.At("gate"), "");
                app.Start("--settings {dir}/s.txt --input {dir}/input --gate {dir}/gate --log {dir}/log --idle 1 --exit-after 3");
                app.Exit(20);
                Assert.Contains("start input=file", app.Log);
                Assert.DoesNotContain("play start", app.Log);
            }
        }

        [Fact]
        public void AWrongOptionIsNamedAndNothingStarts()
        {
            using (var app = new App())
            {
                // "soon" is not a number, so parsing fails. The process exits nonzero and names
                // --idle before anything is logged.
                app.Start("--idle soon --log {dir}/log");
                Assert.NotEqual(0, app.Exit(20));
                Assert.Contains("--idle", app.Error);
                Assert.Equal("", app.Log);
            }
        }

        [Fact]
        public void AProductStartWelcomesOnceAndTurnsAutostartOnOnce()
        {
            using (var app = new App())
            {
                // With no options, settings go under the default instance name, main.
                string settings = app.At(".config/WindowRecess/main/settings.txt");
                string run = app.At(".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
                app.Start("");
                var sw = System.Diagnostics.Stopwatch.StartNew();
                while (!(File.Exists(settings) && File.ReadAllText(settings).Contains("welcomed=1")) && sw.Elapsed.TotalSeconds < 20) Thread.Sleep(100);
                app.Stop();
                Assert.Contains("autostart=done", File.ReadAllLines(settings));
                Assert.Contains("WindowRecess", File.ReadAllText(run));
                // The user took autostart off: a later start leaves it off.
                File.Delete(run);
                app.Start("");
                Thread.Sleep(4000);
                app.Stop();
                Assert.False(File.Exists(run));
            }
        }
    }
}
