/*
 * Checks Choreo and Evidence. Choreo turns a seed and a set of window bodies on a stage into a
 * pose for each body at any time. Evidence picks an actor and a kind of motion, fits that plan to
 * where the actor stood, and plays it back to home. The choreography cases sample the play every
 * 10 ms for 70 s. They require small steps, stage bounds after 2 s and a fixed scene cycle. They
 * also check that the same seed repeats the play. TiltSprite is checked only for surviving a
 * second Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace WindowRecess.Tests
{
    public class ChoreoTests
    {
        static readonly StageInfo Info = new StageInfo { W = 1280, H = 1000, Unit = 1.25 };
        /// <summary>
        /// One body starts partly left of the stage at x -300, and one fills the stage exactly, so
        /// the bounds check covers both edge cases.
        /// </summary>
        static readonly Body[] Bodies =
        {
            Body.From(new Rectangle(100, 100, 600, 400)), Body.From(new Rectangle(500, 350, 640, 480)),
            Body.From(new Rectangle(-300, 500, 700, 400)), Body.From(new Rectangle(0, 0, 1280, 1000))
        };

        /// <summary>
        /// The larger of the x and y distances between two poses; the other two pose fields are
        /// ignored.
        /// </summary>
        static double Gap(Pose a, Pose b) { return Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y)); }

        [Fact]
        public void ThePlayStartsAtHomeAndGlidesThroughTheScenesOnTheStage()
        {
            var c = new Choreo(Info, Bodies, 7);
            var start = c.At(0);
            for (int i = 0; i < Bodies.Length; i++) Assert.Equal(Bodies[i].Home, start[i]);
            var seen = new List<Scene>();
            var last = start;
            // 7000 samples at 10 ms steps.
            for (double t = 0.01; t < 70; t += 0.01)
            {
                var now = c.At(t);
                // A scene is recorded only when it differs from the last one recorded, so seen
                // lists scene changes in order.
                if (seen.Count == 0 || seen.Last() != c.SceneAt(t)) seen.Add(c.SceneAt(t));
                for (int i = 0; i < Bodies.Length; i++)
                {
                    // No jump from one frame to the next, within a scene or between two.
                    Assert.True(Gap(last[i], now[i]) < 12, "jump at " + t);
                    var r = Bodies[i].RectOf(now[i]);
                    // After 2 s each body must lie on the stage with a 1-pixel margin on every
                    // side. Before that, the body starting at x -300 may still be partly off it.
                    if (t > 2) Assert.True(new Rectangle(-1, -1, 1282, 1002).Contains(r), r + " off the stage at " + t);
                }
                last = now;
            }
            // Within 70 s the four scenes run twice in the same order, and a third Meeting has
            // begun.
            Assert.Equal(new[] { Scene.Meeting, Scene.LineDance, Scene.Train, Scene.Ring, Scene.Meeting, Scene.LineDance,
                Scene.Train, Scene.Ring, Scene.Meeting }, seen.ToArray());
            // By 5 s the first body is more than 50 pixels from home.
            Assert.True(Gap(c.At(5)[0], Bodies[0].Home) > 50);
        }

        [Fact]
        public void TheSameSeedGivesTheSamePlay()
        {
            // Assert.Equal compares the arrays element by element, so equal poses compare by
            // value.
            Assert.Equal(new Choreo(Info, Bodies, 3).At(30), new Choreo(Info, Bodies, 3).At(30));
            Assert.NotEqual(new Choreo(Info, Bodies, 3).At(30), new Choreo(Info, Bodies, 4).At(30));
        }

        [Fact]
        public void NothingMovesBeforeTheFirstMove()
        {
            Assert.Equal(0, Choreo.Warp(0.25));
            // Warp is 0 at 0.25 and reaches 1 at 1.25, to 9 decimal places.
            Assert.Equal(1, Choreo.Warp(1.25), 9);
        }

        [Fact]
        public void LeavingAndFreezingEndExactlyAtHome()
        {
            var c = new Choreo(Info, Bodies, 1);
            var from = c.At(12);
            var homes = Bodies.Select(b => b.Home).ToArray();
            Assert.Equal(from, c.Leave(from, 0));
            // Leaving is already home 0.3 s before LeaveLength ends.
            Assert.Equal(homes, c.Leave(from, c.LeaveLength - 0.3));
            // Freezing is home by 0.2 s and still away at 0.1 s.
            Assert.Equal(homes, c.Freeze(from, 0.2));
            var mid = c.Freeze(from, 0.1);
            Assert.NotEqual(homes[0], mid[0]);
            // Each Freeze call returns a new array, even for the same arguments.
            Assert.NotSame(c.Freeze(from, 1), c.Freeze(from, 1));
        }
    }

    public class EvidenceTests
    {
        static readonly StageInfo Info = new StageInfo { W = 1280, H = 1000, Unit = 1 };
        static readonly Body[] Two = { Body.From(new Rectangle(0, 0, 400, 300)), Body.From(new Rectangle(500, 500, 400, 300)) };

        static EvidencePlan Pick(int seed, double[] shares, bool[] clears, EvidenceKind? kind = null)
        {
            // Each seed gives its own Random, so every seed in a loop is a separate, repeatable
            // pick.
            return Evidence.Pick(Two, shares.ToList(), clears.ToList(), Info, new Random(seed), kind);
        }

        [Fact]
        public void ATiltGoesOnlyToAClearActorAndTheWellSeenAreChosen()
        {
            var kinds = new HashSet<EvidenceKind>();
            for (int seed = 0; seed < 60; seed++)
            {
                var p = Pick(seed, new[] { 1.0, 1.0 }, new[] { false, true });
                kinds.Add(p.Kind);
                // Only actor 1 is clear here, so a Tilt always goes to it.
                if (p.Kind == EvidenceKind.Tilt) Assert.Equal(1, p.Actor);
                // For every seed, the actor with the larger share wins: 0.9 over 0.2 picks actor
                // 1, and 0.3 over 0.1 picks actor 0.
                Assert.Equal(1, Pick(seed, new[] { 0.2, 0.9 }, new[] { true, true }).Actor);
                Assert.Equal(0, Pick(seed, new[] { 0.3, 0.1 }, new[] { true, true }).Actor);
                // A kind that is given is kept, clear or not.
                Assert.Equal(EvidenceKind.Tilt, Pick(seed, new[] { 1.0, 1.0 }, new[] { false, false }, EvidenceKind.Tilt).Kind);
            }
            // Over the 60 seeds, all four kinds turn up.
            Assert.Equal(4, kinds.Count);
        }

        [Fact]
        public void SettlingFitsThePlanToWhereTheActorStood()
        {
            var home = Two[0].Home;
            var late = new EvidencePlan { Kind = EvidenceKind.Late };
            Evidence.Settle(late, Two[0], home, 1);
            // A Late plan for an actor that stood at home becomes a Twitch.
            Assert.Equal(EvidenceKind.Twitch, late.Kind);
            // It stood to the left and above: it stops short there, and leans the way it went.
            var off = new EvidencePlan { Kind = EvidenceKind.Offside, Dx = 12, Dy = 5 };
            Evidence.Settle(off, Two[0], new Pose(home.X - 300, home.Y - 100, 0.6, 0.6), 1);
            Assert.True(off.Dx < 0 && off.Dy < 0);
            // The offset (12, 5) has length 13, since 144 + 25 = 169. Settling turns it up and
            // left but keeps that length.
            Assert.Equal(13, Math.Sqrt(off.Dx * off.Dx + off.Dy * off.Dy), 6);
            var tilt = new EvidencePlan { Kind = EvidenceKind.Tilt, Angle = -3 };
            Evidence.Settle(tilt, Two[0], new Pose(home.X - 300, home.Y, 1, 1), 1);
            // Standing to the left flips the angle from -3 to 3.
            Assert.Equal(3, tilt.Angle);
        }

        [Fact]
        public void EachKindShowsItselfAndEndsAtHome()
        {
            var b = Two[1];
            var from = new Pose(200, 200, 0.5, 0.5);
            var offside = new EvidencePlan { Kind = EvidenceKind.Offside, Dx = 10, Dy = -6 };
            // At 0.4 s, Offside stands at home plus the plan's offset, at full scale 1 by 1.
            Assert.Equal(new Pose(b.HomeX + 10, b.HomeY - 6, 1, 1), Evidence.PoseAt(offside, b, from, 0.4, 1));
            var late = new EvidencePlan { Kind = EvidenceKind.Late };
            // At 0.2 s, Late is still more than 100 pixels from home horizontally.
            Assert.True(Math.Abs(Evidence.PoseAt(late, b, from, 0.2, 1).X - b.HomeX) > 100);
            var twitch = new EvidencePlan { Kind = EvidenceKind.Twitch };
            Assert.Equal(b.Home, Evidence.PoseAt(twitch, b, from, 0.2, 1));
            // Twitch is at home at 0.2 s, then moves at some sample between 0.21 and 0.40 s.
            Assert.Contains(Enumerable.Range(21, 20), i => Evidence.PoseAt(twitch, b, from, i / 100.0, 1).X != b.HomeX);
            foreach (var p in new[] { offside, late, twitch })
                Assert.Equal(b.Home, Evidence.PoseAt(p, b, from, Evidence.Length(p.Kind), 1));
            // A Tilt shows only through its angle; its pose stays at home.
            Assert.Equal(b.Home, Evidence.PoseAt(new EvidencePlan { Kind = EvidenceKind.Tilt }, b, from, 0.2, 1));
        }

        [Fact]
        public void ATiltSwingsLessAndLessInTenthsAndStandsUpright()
        {
            var plan = new EvidencePlan { Kind = EvidenceKind.Tilt, Angle = -4.3 };
            Assert.Equal(-4.3, Evidence.TiltAngle(plan, 0));
            // The angle starts at the plan's value and is exactly 0 at 1.48 s.
            Assert.Equal(0, Evidence.TiltAngle(plan, 1.48));
            double peak = 5;
            bool swungBack = false;
            for (double s = 0; s < 1.48; s += 0.01)
            {
                double a = Evidence.TiltAngle(plan, s);
                // Every angle is a whole number of tenths and never exceeds 5 in size.
                Assert.Equal(Math.Round(a, 1), a);
                Assert.True(Math.Abs(a) <= peak);
                swungBack |= a > 0;
            }
            // At least one sample swings past upright to the other side.
            Assert.True(swungBack);
        }

        [Fact]
        public void ATiltPictureMayBeDisposedTwice()
        {
            var frame = new Rectangle(100, 100, 600, 400);
            // Built from a snapshot with a made-up handle and a 1280 by 1024 area. A second
            // Dispose must not throw.
            var sprite = new TiltSprite(new WinShot { Hwnd = 0x2010, Rect = frame, Frame = frame }, new Rectangle(0, 0, 1280, 1024));
            sprite.Dispose();
            sprite.Dispose();
        }
    }
}
