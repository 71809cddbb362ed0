using System;
using System.IO;
using Xunit;

namespace WindowRecess.Tests
{
    public class IdleRuleTests
    {
        [Fact]
        public void OneAbsenceGivesOnePlay()
        {
            // With Wait set to 5, an idle time of 4 is refused, an idle time of 6 is refused while
            // the gate is Busy, and it is allowed once the gate is Open.
            var rule = new IdleRule { Wait = 5 };
            Assert.False(rule.ShouldStart(4, 4, Gate.Open));
            Assert.False(rule.ShouldStart(6, 6, Gate.Busy));
            Assert.True(rule.ShouldStart(6, 6, Gate.Open));
            rule.Started(6);
            rule.Ended(20, EndReason.Tired);
            // After the play ends as Tired at 20, the same absence stays refused at 30, even
            // though the idle time has reached 30.
            Assert.False(rule.ShouldStart(30, 30, Gate.Open));
            // The user is back for a moment: the next absence plays.
            rule.ShouldStart(31, 0.5, Gate.Open);
            Assert.True(rule.ShouldStart(36, 5.5, Gate.Open));
        }

        [Fact]
        public void APlayCutOffByTheDesktopPlaysAgainAfterAPause()
        {
            // The idle time stays at 100 throughout, so only the Changed end at 11 holds the next
            // play back: it is refused at 15 and allowed at 16, five seconds after the end.
            var rule = new IdleRule { Wait = 5 };
            rule.Started(10);
            rule.Ended(11, EndReason.Changed);
            Assert.False(rule.ShouldStart(15, 100, Gate.Open));
            Assert.True(rule.ShouldStart(16, 100, Gate.Open));
        }

        [Fact]
        public void AnArrivalCountsAsInput()
        {
            // Arrived(10) restarts the wait even though the reported idle time is 100: 4 seconds
            // later is too soon, and 5 seconds later matches Wait.
            var rule = new IdleRule { Wait = 5 };
            rule.Arrived(10);
            Assert.False(rule.ShouldStart(14, 100, Gate.Open));
            Assert.True(rule.ShouldStart(15, 100, Gate.Open));
        }

        [Fact]
        public void APreviewNeedsThreeSecondsAndLapses()
        {
            // A preview shortens the wait from 300 to 3. Starting a play clears the preview, and a
            // preview left unused has lapsed 61 seconds later, when WaitNow is back to 300.
            var rule = new IdleRule { Wait = 300 };
            rule.Preview(0);
            Assert.Equal(3, rule.WaitNow(1));
            Assert.True(rule.ShouldStart(3.5, 3.5, Gate.Open));
            rule.Started(3.5);
            Assert.False(rule.Previewing(4));
            rule.Preview(10);
            Assert.Equal(300, rule.WaitNow(71));
        }
    }

    public class GateTests
    {
        [Fact]
        public void ClosedGatesComeFirstAndAnAskedPlayIgnoresOnlyFullScreen()
        {
            // A false first argument gives Disabled whatever the other flags are, and a closed
            // gate is reported rather than Open.
            Assert.Equal(Gate.Disabled, Gates.Read(false, false, true, true));
            Assert.Equal(Gate.Locked, Gates.Read(true, true, true, true));
            Assert.Equal(Gate.DisplayOff, Gates.Read(true, true, true, false));
            // Lenient turns Busy and Watching into Open and passes Locked through unchanged.
            Assert.Equal(Gate.Open, Gates.Lenient(Gate.Busy));
            Assert.Equal(Gate.Open, Gates.Lenient(Gate.Watching));
            Assert.Equal(Gate.Locked, Gates.Lenient(Gate.Locked));
        }

        [Fact]
        public void TheStatusLineSaysTheWaitOrWhy()
        {
            // For an Open gate the status line leads with the wait, in minutes for 300 and in
            // seconds for 30. Different closed gates get different text.
            Assert.StartsWith("5분", Gates.Say(Gate.Open, 300));
            Assert.StartsWith("30초", Gates.Say(Gate.Open, 30));
            Assert.NotEqual(Gates.Say(Gate.Busy, 300), Gates.Say(Gate.Battery, 300));
        }
    }

    public class OptionTests
    {
        [Fact]
        public void OnlyInstanceAndSettingsKeepAStartPlain()
        {
            // Only --instance and --settings leave Plain true. Any other option clears it, and
            // Instance falls back to "main" when it is not given.
            var o = Options.Parse(new[] { "--instance", "b", "--settings", "s.txt" });
            Assert.True(o.Plain);
            Assert.Equal("b", o.Instance);
            o = Options.Parse(new[] { "--idle", "1.5", "--stage", "0,0,800,600", "--evidence", "Late", "--brave" });
            Assert.False(o.Plain);
            Assert.Equal(1.5, o.IdleSeconds);
            Assert.Equal(new System.Drawing.Rectangle(0, 0, 800, 600), o.StageRect);
            Assert.Equal(EvidenceKind.Late, o.Evidence);
            Assert.Equal("main", o.Instance);
        }

        [Theory]
        [InlineData("--max-play", "1,5")]
        [InlineData("--evidence", "1")]
        [InlineData("--stage", "1,2,3")]
        [InlineData("--log", null)]
        [InlineData("--fast", null)]
        public void AWrongOptionIsNamed(string name, string value)
        {
            // Each bad input must throw ArgumentException naming the option: a comma-decimal
            // number, a numeric evidence kind, a three-part stage, a flag without its value, or an
            // unrecognised flag.
            var ex = Assert.Throws<ArgumentException>(() => Options.Parse(value == null ? new[] { name } : new[] { name, value }));
            Assert.Contains(name, ex.Message);
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void ChoicesAndTheTallySurviveARestart()
        {
            // The random folder does not exist yet, so Load starts Fresh with a wait of 5 minutes,
            // and Save has to create the folder.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "s.txt");
            var o = new Options { SettingsPath = path };
            var s = Settings.Load(o);
            Assert.True(s.Fresh);
            Assert.Equal(5, s.WaitMinutes);
            s.WaitMinutes = 10; s.Enabled = false; s.PlayHidden = true; s.AutostartState = AutostartMark.Pending;
            // The second argument of Count marks a play that was caught, so these two calls record
            // 2 plays with 1 caught.
            s.Count(new DateTime(2026, 1, 2), true);
            s.Count(new DateTime(2026, 1, 2), false);
            Assert.True(s.Save());
            var again = Settings.Load(o);
            Assert.False(again.Fresh);
            Assert.Equal(10, again.WaitMinutes);
            Assert.False(again.Enabled);
            Assert.True(again.PlayHidden);
            Assert.False(again.PlayOnBattery);
            Assert.Equal(AutostartMark.Pending, again.AutostartState);
            Assert.Contains("2번", again.Today(new DateTime(2026, 1, 2)));
            Assert.Contains("1번 들켰", again.Today(new DateTime(2026, 1, 2)));
            // A new day starts a new tally.
            Assert.Equal(Settings.Load(new Options { SettingsPath = "none" }).Today(DateTime.Today), again.Today(new DateTime(2026, 1, 3)));
            again.Count(new DateTime(2026, 1, 3), false);
            Assert.Contains("1번 놀고 0번", again.Today(new DateTime(2026, 1, 3)));
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void AFailedSaveSaysSo()
        {
            // The temp file is used as a folder, so the settings path cannot be written, and Save
            // must report false instead of throwing.
            string file = Path.GetTempFileName();
            var s = Settings.Load(new Options { SettingsPath = Path.Combine(file, "s.txt") });
            Assert.False(s.Save());
            File.Delete(file);
        }
    }

    public class InputTests
    {
        [Fact]
        public void AnInputFileStampsEveryWrite()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The file does not exist yet, so Stamp is 0 and the idle time is counted from when
            // the clock was created. After a write, the idle time comes from the file's last-write
            // time, backdated here by 10 seconds.
            var clock = new FileInput(path);
            Assert.Equal(0, clock.Stamp);
            System.Threading.Thread.Sleep(50);
            Assert.True(clock.IdleSeconds >= 0.05);
            File.WriteAllText(path, "");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(-10));
            long first = clock.Stamp;
            Assert.InRange(clock.IdleSeconds, 9.5, 11);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            Assert.NotEqual(first, clock.Stamp);
            Assert.True(clock.IdleSeconds < 1);
            File.Delete(path);
        }
    }
}
