/*
 * Checks the Casting rules. The first test covers how one window snapshot gets a role. The second
 * covers how a list given front to back becomes a cast running back to front, with at most
 * MaxActors actors. The third covers how much of each member stays uncovered by the members above
 * it. The last covers how a signature string reflects what the stages show. Win builds a WinShot
 * whose Frame equals its Rect, so each case changes only the field it is about.
 * AutostartDefault.Apply is then driven with injected callbacks and fresh settings, counting how
 * often autostart is armed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace WindowRecess.Tests
{
    public class CastingTests
    {
        /// <summary>
        /// A 1280 by 1000 stage at the origin, shared by every case.
        /// </summary>
        static readonly Rectangle Stage = new Rectangle(0, 0, 1280, 1000);
        /// <summary>
        /// The style and extended style every plain window gets; cases add or clear bits from
        /// these.
        /// </summary>
        const int App = 0x14CF0000, Edge = 0x100;

        static WinShot Win(long h, Rectangle r, int ex = Edge, string cls = "App", int style = App)
        {
            return new WinShot { Hwnd = h, Rect = r, Frame = r, Class = cls, Style = style, ExStyle = ex };
        }

        [Fact]
        public void OnlyFullSizedSwitchableWindowsMostlyOnThisStageAct()
        {
            var big = new Rectangle(100, 100, 600, 400);
            // A 600 by 400 window lying wholly on the stage, at scale 1, is an actor.
            Assert.Equal(Role.Actor, Casting.RoleOf(Win(1, big), Stage, null, 1));
            Assert.Equal(Role.Prop, Casting.RoleOf(Win(1, big, Edge | 0x80), Stage, null, 1));        // a tool window
            // The last argument scales the size test: at 2, a 300 by 140 window is too small to
            // act.
            Assert.Equal(Role.Prop, Casting.RoleOf(Win(1, new Rectangle(0, 0, 300, 140)), Stage, null, 2)); // small at 2x
            // Only x 1000 to 1280 lies on the stage, 280 of 600 pixels or about 47%, so the window
            // is a prop.
            Assert.Equal(Role.Prop, Casting.RoleOf(Win(1, new Rectangle(1000, 0, 600, 400)), Stage, null, 1));
            // Giving the third argument turns the same window into a prop. Its rectangle spans x
            // 680 to 1280 and reaches only the last 20 pixels of big.
            Assert.Equal(Role.Prop, Casting.RoleOf(Win(1, big), Stage, new[] { new Rectangle(680, 0, 600, 1000) }, 1));
            Assert.Equal(Role.Prop, Casting.RoleOf(Win(1, big, Edge | Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT), Stage, null, 1));
            // A Progman-class window covering the whole stage is skipped outright rather than made
            // a prop.
            Assert.Equal(Role.Skip, Casting.RoleOf(Win(1, Stage, 0x80, "Progman"), Stage, null, 1));
            // Minimized wins over size and class: this snapshot, with Hwnd 0 and no extended
            // style, is skipped.
            Assert.Equal(Role.Skip, Casting.RoleOf(new WinShot { Rect = big, Frame = big, Class = "App", Style = App, Minimized = true }, Stage, null, 1));
            // An owned window plays when it has a whole caption.
            var owned = Win(1, big, 0);
            owned.Owned = true;
            Assert.Equal(Role.Actor, Casting.RoleOf(owned, Stage, null, 1));
            // 0x00800000 is only one of the two WS_CAPTION bits, so the owned window loses its
            // part.
            owned.Style = 0x00800000;
            Assert.Equal(Role.Prop, Casting.RoleOf(owned, Stage, null, 1));
        }

        [Fact]
        public void TheCastRunsBackToFrontKeepsTheForemostActorsAndDropsTheHidden()
        {
            var windows = new List<WinShot>();
            // MaxActors + 2 windows of 400 by 300, each 20 pixels right of the one before. They
            // are given front to back, so Hwnd 1 is frontmost.
            for (int i = 0; i < Casting.MaxActors + 2; i++) windows.Add(Win(i + 1, new Rectangle(i * 20, 0, 400, 300)));
            // Spans x 40 to 240 and y 10 to 210, inside window 1's 0 to 400 by 0 to 300.
            windows.Add(Win(99, new Rectangle(40, 10, 200, 200)));   // under the first, wholly covered
            // With the last argument true the wholly covered window 99 is dropped. Without it, as
            // in the final check, all MaxActors + 3 are kept.
            var cast = Casting.Assign(windows, Stage, null, 1, true);
            Assert.Equal(Casting.MaxActors + 2, cast.Members.Count);
            // The frontmost window ends up last in Members, so Members runs back to front.
            Assert.Equal(1, cast.Members[cast.Members.Count - 1].Window.Hwnd);
            // The two backmost windows are over the actor limit and become props.
            Assert.Equal(Role.Prop, cast.Members[0].Role);
            Assert.Equal(Role.Prop, cast.Members[1].Role);
            Assert.Equal(Casting.MaxActors, cast.Actors().Count);
            Assert.Equal(Casting.MaxActors + 3, Casting.Assign(windows, Stage, null, 1).Members.Count);
        }

        [Fact]
        public void CoverIsMeasuredAgainstTheMembersAbove()
        {
            var back = Win(1, new Rectangle(0, 0, 600, 600));
            var left = Win(2, new Rectangle(0, 0, 300, 600));
            var right = Win(3, new Rectangle(300, 0, 300, 300), Edge | Native.WS_EX_LAYERED);
            // Given front to back, so index 0 is back and index 2 is right.
            var cast = Casting.Assign(new[] { right, left, back }, Stage, null, 1);
            Assert.False(Casting.Hidden(cast, 0));
            Assert.False(Casting.Uncovered(cast, 0));
            // left covers 300 by 600 of back and the layered right covers another 300 by 300. That
            // leaves 300 by 300 of 600 by 600, which is 90000 / 360000 = 0.25, so a layered window
            // still counts as cover.
            Assert.Equal(0.25, Casting.VisibleShare(cast, 0), 6);
            // right is frontmost, with nothing above it.
            Assert.True(Casting.Uncovered(cast, 2));
            var solid = Win(3, new Rectangle(300, 0, 300, 600));
            // A solid right half together with left covers all of back, so back is hidden.
            Assert.True(Casting.Hidden(Casting.Assign(new[] { solid, left, back }, Stage, null, 1), 0));
        }

        [Fact]
        public void TheSignatureFollowsWhatTheStagesShow()
        {
            var stages = new[] { Stage };
            var a = Win(1, new Rectangle(0, 0, 400, 300));
            var b = Win(2, new Rectangle(100, 100, 400, 300));
            string sig = Casting.Signature(new[] { a, b }, stages);
            // The signature depends on order, so swapping a and b changes it.
            Assert.NotEqual(sig, Casting.Signature(new[] { b, a }, stages));
            var ghost = Win(3, new Rectangle(0, 0, 50, 50), Edge | Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT);
            // A layered, transparent window leaves the signature unchanged, as does the topmost
            // badge below.
            Assert.Equal(sig, Casting.Signature(new[] { a, ghost, b }, stages));
            var badge = Win(4, new Rectangle(0, 0, 50, 50), Edge | Native.WS_EX_TOPMOST);
            Assert.Equal(sig, Casting.Signature(new[] { badge, a, b }, stages));
            // A window lying wholly off the stage (x 2000 and beyond) adds nothing, so the
            // signature is empty.
            Assert.Equal("", Casting.Signature(new[] { Win(5, new Rectangle(2000, 0, 400, 300)) }, stages));
        }
    }

    public class AutostartTests
    {
        /// <summary>
        /// Each call points at a new directory under the temp path, so every case starts with no
        /// saved state.
        /// </summary>
        static Settings Fresh() { return Settings.Load(new Options { SettingsPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"), "s.txt") }); }

        [Fact]
        public void OnlyAFirstProductStartArmsAutostartOnce()
        {
            int armed = 0;
            Func<bool> arm = () => { armed++; return true; };
            var s = Fresh();
            // With the second argument false, Apply returns false and arm is never called.
            Assert.False(AutostartDefault.Apply(s, false, false, () => false, arm));
            Assert.True(AutostartDefault.Apply(s, true, false, () => false, arm));
            Assert.Equal(AutostartMark.Done, s.AutostartState);
            // The state is now Done, so the same settings do not arm again and armed stays 1.
            Assert.False(AutostartDefault.Apply(s, true, false, () => false, arm));
            Assert.Equal(1, armed);
            // A Run value that is already there is left alone.
            Assert.False(AutostartDefault.Apply(Fresh(), true, false, () => true, arm));
            Assert.Equal(1, armed);
        }

        [Fact]
        public void AStartFromTempWaitsForTheNextStart()
        {
            var s = Fresh();
            // The third argument true leaves the state Pending without arming. The next call with
            // it false then arms and returns true.
            Assert.False(AutostartDefault.Apply(s, true, true, () => false, () => true));
            Assert.Equal(AutostartMark.Pending, s.AutostartState);
            Assert.True(AutostartDefault.Apply(s, true, false, () => false, () => true));
            Assert.True(AutostartDefault.InTemp(@"C:\Temp\x.exe", new[] { @"C:\Temp" }));
            // Paths are compared by whole folder, so C:\Temp2 is not inside C:\Temp even though it
            // shares the prefix.
            Assert.False(AutostartDefault.InTemp(@"C:\Temp2\x.exe", new[] { @"C:\Temp" }));
        }
    }
}
