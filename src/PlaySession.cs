using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace WindowRecess
{
    // One run of the whole program: casts the windows of every display,
    // stages them, plays the meeting and, when the user gives input, freezes
    // it and shows one piece of evidence before everything is put back.
    sealed class PlaySession
    {
        /// <summary>
        /// Seconds the meeting plays before the actors leave, used when the options give no
        /// positive limit.
        /// </summary>
        public const double DefaultMaxPlay = 900;

        // The first move of the meeting; input before it ends the run early.
        public const double FirstMove = 0.25;

        readonly Options options;
        readonly IInputClock clock;
        readonly Func<Gate> gate;
        readonly Action<string> log;
        readonly long startStamp;
        readonly bool watched, everyone;
        /// <summary>
        /// One seed per run: each stage's choreography gets its own offset of it, and the freeze's
        /// random picks are drawn from a value derived from it.
        /// </summary>
        readonly int seed = Environment.TickCount;

        /// <summary>
        /// Volatile so a write from another thread is seen here; the play, leave and freeze loops
        /// check it once per frame.
        /// </summary>
        public volatile bool StopNow;

        public PlaySession(Options options, IInputClock clock, Func<Gate> gate, Action<string> log,
            long startStamp, bool watched, bool everyone)
        {
            this.options = options;
            this.clock = clock;
            this.gate = gate;
            this.log = log;
            this.startStamp = startStamp;
            this.watched = watched;
            this.everyone = everyone;
        }

        // Watch lines only: what the program decided, and the events that
        // explain its decision. Nothing is written when no log is given.
        void Say(string line) { if (log != null) log(line); }

        /// <summary>
        /// Two decimals in the invariant culture, so log lines read the same under any locale: 1.5
        /// gives "1.50".
        /// </summary>
        static string F(double x) { return x.ToString("0.00", CultureInfo.InvariantCulture); }

        // The areas to play on: the stage rect when one is given, otherwise
        // the working area of every screen.
        List<Rectangle> Areas()
        {
            var list = new List<Rectangle>();
            if (options.StageRect != null) list.Add(options.StageRect.Value);
            else foreach (var s in Screen.AllScreens) list.Add(s.WorkingArea);
            return list;
        }

        // One animation frame: wait for the given number of composition
        // passes, let the messages through, and sleep a little when the
        // flush did not wait at all.
        static void NextFrame(Stopwatch frame, int refreshes)
        {
            // Mark the interval before the flush, not after it.
            long start = frame.ElapsedMilliseconds;
            for (int i = 0; i < refreshes; i++) Native.DwmFlush();
            Application.DoEvents();
            // Under 2 ms means the flushes returned without waiting; the 8 ms sleep keeps the loop
            // from spinning.
            if (frame.ElapsedMilliseconds - start < 2) Thread.Sleep(8);
        }

        // Composition passes per animation frame: one when watched, otherwise
        // two on a display that refreshes faster than 80 Hz.
        int Pace()
        {
            // A positive pace in the options overrides both the watched rule and the measurement.
            if (options.Pace > 0) return options.Pace;
            if (watched) return 1;
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < 6; i++) Native.DwmFlush();
            // Average of six flushes: about 6.9 ms on a 144 Hz display gives 2, and 16.7 ms at 60
            // Hz gives 1. The 12.5 ms bound is 80 Hz; 1 ms or less means the flush did not wait,
            // which also gives 1.
            double per = sw.Elapsed.TotalMilliseconds / 6;
            return per > 1 && per < 12.5 ? 2 : 1;
        }

        // True when a mouse button is held down or the foreground window has
        // changed: the user is working and is not to be kept waiting.
        static bool Hard(IntPtr front)
        {
            for (int btn = 1; btn <= 4; btn++)
            {
                // Virtual-key codes 1, 2 and 4 are the left, right and middle mouse buttons; 3 is
                // not a mouse button.
                if (btn == 3) continue;
                // The high bit of GetAsyncKeyState means the key is down right now.
                if ((Native.GetAsyncKeyState(btn) & 0x8000) != 0) return true;
            }
            return Native.GetForegroundWindow() != front;
        }

        // The run: casts, stages, and plays the meeting. Every object it
        // creates is disposed on the way out, whatever that was.
        public EndReason Run()
        {
            // Declared outside the try so the finally can dispose whatever had been created when a
            // step failed.
            var stages = new List<Stage>();
            var choreos = new List<Choreo>();
            ShadowCard shadowCard = null;
            TiltSprite sprite = null;
            Thread painter = null;
            // Set only after FullSpeed(true) succeeds, so the finally never turns off what was
            // never turned on.
            bool fast = false;
            try
            {
                // One cast per display, with the other displays passed along.
                var areas = Areas();
                // One census for every display, so all casts are built from the same set of
                // windows.
                var shots = Census.Take(options.OnlyPid);
                int actorTotal = 0, propTotal = 0;
                var casts = new List<Cast>();
                var scales = new List<float>();
                var rects = new List<Rectangle>();
                for (int i = 0; i < areas.Count; i++)
                {
                    // Every area except this one.
                    var others = new List<Rectangle>(areas);
                    others.RemoveAt(i);
                    float scale = Native.ScaleOf(areas[i]);
                    var cast = Casting.Assign(shots, areas[i], others, scale, !everyone);
                    int actors = cast.Actors().Count;
                    if (actors == 0) continue; // nothing to show
                    casts.Add(cast);
                    scales.Add(scale);
                    rects.Add(areas[i]);
                    actorTotal += actors;
                    // Members that are not actors count as props.
                    propTotal += cast.Members.Count - actors;
                }
                // Returns before any window is created when no display has an actor.
                if (casts.Count == 0) { Say("end reason=Nothing"); return EndReason.Nothing; }
                // The signature as cast. It is retaken every half second, and any difference ends
                // the run with Changed.
                string signature = Casting.Signature(shots, rects, scales);

                // One shadow card for every stage, placed just inside the first one.
                if (!options.NoShadows) shadowCard = new ShadowCard(
                    new Point(casts[0].Stage.X + 16, casts[0].Stage.Y + 16));

                // Null for a plain backdrop. When the cast is limited to one process, the backdrop
                // takes a fresh census of every process.
                var backdropShots = options.PlainBackdrop ? null
                    : (options.OnlyPid != 0 ? Census.Take(0) : shots);
                int layers = 0;
                for (int i = 0; i < casts.Count; i++)
                {
                    var backdrop = backdropShots == null ? null : Casting.Backdrop(backdropShots, casts[i].Stage);
                    // An empty backdrop list falls back to Census.Desktop().
                    if (backdrop != null && backdrop.Count == 0) backdrop = Census.Desktop();
                    var stage = new Stage(casts[i], scales[i], backdrop,
                        shadowCard == null ? IntPtr.Zero : shadowCard.Handle);
                    // A stage whose build fails is dropped and the others still play. Choreos are
                    // added only alongside stages, so the two lists stay parallel even though
                    // casts[i] may not.
                    if (!stage.Build()) { stage.Dispose(); continue; }
                    stages.Add(stage);
                    layers = Math.Max(layers, stage.BackdropLayers);
                    // The prime spacing gives each display a different choreography from the same
                    // run seed.
                    choreos.Add(new Choreo(stage.Info, stage.Bodies, seed + i * 7919));
                }
                if (stages.Count == 0) { Say("end reason=Error (no stage)"); return EndReason.Error; }
                // Shown only after every stage is built, so the displays appear together.
                foreach (var stage in stages) stage.Show();

                IntPtr front = Native.GetForegroundWindow();
                // Without an input file, held buttons and a change of foreground window can cut
                // the freeze short.
                bool watchClicks = options.InputFile == null;
                Native.DwmFlush();
                Native.FullSpeed(true);
                fast = true;
                bool placed = true;
                foreach (var stage in stages) if (!stage.InPlace()) placed = false;
                int step = Pace();
                Say("play start stages=" + stages.Count + " actors=" + actorTotal + " props=" + propTotal
                    + " backdrop=" + (options.PlainBackdrop ? "plain" : "desktop")
                    + " layers=" + layers + " shadows=" + (shadowCard == null ? "off" : "on")
                    + " placed=" + (placed ? "yes" : "no") + " pace=" + step);

                double maxSeconds = options.MaxPlay > 0 ? options.MaxPlay : DefaultMaxPlay;
                // Two clocks: the animation clock drives the poses, the frame
                // clock spaces the repainting.
                var anim = Stopwatch.StartNew();
                var frame = Stopwatch.StartNew();

                // The last pose applied on each stage; the leave and the freeze both start from
                // it.
                var from = new Pose[stages.Count][];
                for (int s = 0; s < stages.Count; s++) from[s] = choreos[s].At(0);
                // The first gate check comes after half a second; peek at zero logs the first pose
                // at once.
                double nextPoll = 0.5, peek = 0;
                Scene said = Scene.Meeting;

                bool escaped = false;
                EndReason? result = null;
                while (true)
                {
                    double now = anim.Elapsed.TotalSeconds;
                    if (StopNow) { result = EndReason.Stopped; break; }
                    if (clock.Stamp != startStamp)
                    {
                        // Input before the first move ends the run early;
                        // after it the meeting freezes.
                        if (now < FirstMove) { result = EndReason.Early; break; }
                        escaped = true; break;
                    }
                    // Every half second: ask the gate, and stop when the
                    // windows on the stages have changed.
                    if (now >= nextPoll)
                    {
                        // Scheduled from now rather than from the previous poll, so a stalled
                        // frame does not trigger a burst of polls.
                        nextPoll = now + 0.5;
                        var g = gate();
                        if (g != Gate.Open) { Say("gate " + g); result = EndReason.Gate; break; }
                        if (Casting.Signature(Census.Take(options.OnlyPid), rects, scales) != signature)
                            { result = EndReason.Changed; break; }
                        // While no input has come, the current foreground
                        // window is the one a later change is measured against.
                        var owner = Native.GetForegroundWindow();
                        // The baseline stops moving once input has arrived.
                        if (clock.Stamp == startStamp) front = owner;
                    }
                    // Past the play limit the meeting leaves.
                    if (now >= maxSeconds) { result = EndReason.Tired; break; }

                    var t = Choreo.Warp(now);
                    for (int s = 0; s < stages.Count; s++)
                        stages[s].Apply(from[s] = choreos[s].At(t));
                    if (log != null)
                    {
                        // The logged scene is read from the first stage's choreography only.
                        var s = choreos[0].SceneAt(t);
                        if (s != said) { said = s; Say("scene " + s); }
                        if (now >= peek) { peek = now + FirstMove; Say("pose t=" + F(now) + Rects(stages)); }
                    }
                    NextFrame(frame, step);
                }

                // Leaving: every choreography walks its actors home, with the
                // same checks as during the meeting.
                bool leaving = result == EndReason.Tired;
                if (leaving)
                {
                    Say("leaving");
                    var lw = Stopwatch.StartNew();
                    double limit = 0;
                    foreach (var c in choreos) limit = Math.Max(limit, c.LeaveLength);
                    var leaveFrom = from;
                    // A shallow clone is enough: the loop replaces each element of from and never
                    // writes into it, so leaveFrom keeps the poses at the moment the meeting
                    // ended.
                    from = (Pose[][])leaveFrom.Clone();
                    // Polling and pose logging restart on the leave clock.
                    nextPoll = 0.5; peek = 0;
                    while (lw.Elapsed.TotalSeconds < limit)
                    {
                        if (StopNow) { result = EndReason.Stopped; break; }
                        // Input during the leave clears Tired, so the freeze below runs and
                        // reports Input.
                        if (clock.Stamp != startStamp) { escaped = true; result = null; break; }
                        double now = lw.Elapsed.TotalSeconds;
                        if (now >= nextPoll)
                        {
                            nextPoll = now + 0.5;
                            var g = gate();
                            if (g != Gate.Open) { Say("gate " + g); result = EndReason.Gate; break; }
                            if (Casting.Signature(Census.Take(options.OnlyPid), rects, scales) != signature)
                                { result = EndReason.Changed; break; }
                            var owner = Native.GetForegroundWindow();
                            if (clock.Stamp == startStamp) front = owner;
                        }
                        for (int s = 0; s < stages.Count; s++)
                            stages[s].Apply(from[s] = choreos[s].Leave(leaveFrom[s], now));
                        if (log != null && now >= peek) { peek = now + FirstMove; Say("pose leave=" + F(now) + Rects(stages)); }
                        NextFrame(frame, step);
                    }
                    // Frames can stop just short of the limit, so every stage is finally given a
                    // time beyond the longest leave.
                    if (result == EndReason.Tired)
                        for (int s = 0; s < stages.Count; s++)
                            stages[s].Apply(choreos[s].Leave(leaveFrom[s], limit + 1));
                }

                if (escaped)
                {
                    // A held button or a new foreground window skips the evidence entirely; the
                    // result is still Input.
                    if (watchClicks && Hard(front)) Say("cut short");
                    else Freeze(stages, choreos, from, frame, front, watchClicks,
                        ref sprite, ref painter);
                    result = EndReason.Input;
                }

                Say("end reason=" + result.Value);
                // A gate or change during the leave is reported as Tired, because the meeting had
                // already run its full length.
                return (leaving && (result == EndReason.Gate || result == EndReason.Changed))
                    ? EndReason.Tired : result.Value;
            }
            catch (Exception ex)
            {
                // The screen is back through the finally below; this is what
                // tells whoever asked "why has nothing happened" the reason.
                Program.Log(ex);
                Say("end reason=Error (" + ex.GetType().Name + ")");
                return EndReason.Error;
            }
            finally
            {
                // Stages go first so the covers come down before anything else. Each Dispose is
                // guarded so one failure does not stop the rest.
                foreach (var stage in stages) { try { stage.Dispose(); } catch (Exception) { } }
                if (sprite != null) sprite.Hide();
                // Waits up to 300 ms for the worker to leave Prepare before its sprite is
                // disposed.
                if (painter != null) painter.Join(300);
                if (sprite != null) { try { sprite.Dispose(); } catch (Exception) { } }
                if (shadowCard != null) { try { shadowCard.Dispose(); } catch (Exception) { } }
                if (fast) Native.FullSpeed(false);
            }
        }

        static string Rects(List<Stage> stages)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var stage in stages)
            {
                for (int i = 0; i < stage.Bodies.Length; i++)
                {
                    var r = stage.RectOf(i);
                    // Body rects are relative to the stage; adding the stage origin gives screen
                    // coordinates. For example, a stage at 1920,0 with X 100 logs 2020.
                    sb.Append(' ').Append(stage.Cast.Members[stage.ActorMembers[i]].Window.Hwnd)
                        .Append('=').Append(r.X + stage.Cast.Stage.X).Append(',')
                        .Append(r.Y + stage.Cast.Stage.Y).Append(',').Append(r.Width).Append(',')
                        .Append(r.Height);
                }
            }
            return sb.ToString();
        }

        // The freeze: the meeting stops where it is, and one actor, picked at
        // random, shows the evidence of having moved.
        void Freeze(List<Stage> stages, List<Choreo> choreos, Pose[][] from, Stopwatch frame, IntPtr front,
            bool watchClicks, ref TiltSprite sprite, ref Thread painter)
        {
            // A generator separate from the choreographies, so the freeze's picks do not disturb
            // their sequences.
            var erng = new Random(seed ^ 0x5BD1E995);
            int total = 0, cs = 0;
            foreach (var stage in stages) total += stage.Bodies.Length;
            // This pick chooses only the stage, weighted by actor count; Evidence.Pick chooses the
            // actor.
            int pick = erng.Next(Math.Max(1, total));
            for (int s = 0; s < stages.Count; s++)
            {
                // With 3 and 2 bodies, a pick of 4 falls past the first 3 and lands on the second
                // stage.
                if (pick < stages[s].Bodies.Length) { cs = s; break; }
                pick -= stages[s].Bodies.Length;
            }
            var st = stages[cs];
            var shares = new List<double>();
            var clears = new List<bool>();
            foreach (var m in st.ActorMembers)
            {
                // Both lists are parallel to the stage's bodies.
                shares.Add(Casting.VisibleShare(st.Cast, m));
                clears.Add(Casting.Uncovered(st.Cast, m));
            }
            var plan = Evidence.Pick(st.Bodies, shares, clears, st.Info, erng, options.Evidence);
            var home = from[cs][plan.Actor];
            // An evidence named in the options is used as given, without settling.
            if (options.Evidence == null) Evidence.Settle(plan, st.Bodies[plan.Actor], home, st.Info.Unit);
            var subject = st.Cast.Members[st.ActorMembers[plan.Actor]].Window;
            if (plan.Kind == EvidenceKind.Tilt)
            {
                var s = new TiltSprite(subject, st.Cast.Stage);
                // Copied into locals so the worker never reads plan, whose Kind this thread may
                // change later.
                double angle = plan.Angle;
                // Set before Start so the finally hides and disposes the sprite even if the run
                // fails afterwards.
                sprite = s;
                // The sprite is prepared on a worker thread while this one
                // goes on drawing frames.
                var th = new Thread(() => s.Prepare(angle));
                th.IsBackground = true;
                // painter is set only once Start has succeeded; a failed start falls back to a
                // twitch.
                try { th.Start(); painter = th; }
                catch (Exception ex)
                {
                    Program.Log(ex);
                    s.Dispose(); sprite = null;
                    plan.Kind = EvidenceKind.Twitch;
                }
            }
            Say("freeze evidence=" + plan.Kind + " actor=" + subject.Hwnd
                + " angle=" + F(plan.Angle) + " dx=" + F(plan.Dx) + " dy=" + F(plan.Dy));

            var sw = Stopwatch.StartNew();
            bool landed = false; double pivot = 0;
            double drawn = plan.Angle; double peek = 0;  // the rotation the last frame drew
            while (!StopNow)
            {
                double t = sw.Elapsed.TotalSeconds;
                for (int s = 0; s < stages.Count; s++)
                {
                    // Every stage holds its last pose; only the chosen actor on the chosen stage
                    // is overridden.
                    var poses = choreos[s].Freeze(from[s], t);
                    if (s == cs) poses[plan.Actor] = Evidence.PoseAt(plan, st.Bodies[plan.Actor],
                        home, t, st.Info.Unit);
                    stages[s].Apply(poses);
                }
                // peek is the time of the next freeze pose line, so one is logged every 0.04 s.
                if (log != null && t >= peek) { peek = t + 0.04; Say("pose freeze=" + F(t) + Rects(stages)); }

                // The evidence lands no earlier than 0.20 s. A tilt waits for its picture until
                // 0.35 s at most.
                if (!landed && t >= 0.20)
                {
                    if (plan.Kind != EvidenceKind.Tilt) { landed = true; pivot = t; Say("landed " + plan.Kind); }
                    else if (sprite.Ready)
                    {
                        // The picture takes the real window's place once it is ready.
                        sprite.Present(true);
                        // Hidden only after the picture is presented, so no frame shows neither.
                        st.SetVisible(plan.Actor, false);
                        landed = true; pivot = t; Say("landed Tilt");
                    }
                    else if (sprite.Failed || t >= 0.35)
                    {
                        // No picture in time: fall back to a twitch.
                        plan.Kind = EvidenceKind.Twitch;
                        landed = true; pivot = 0.20; Say("landed Twitch (no picture)");
                    }
                }
                if (landed && plan.Kind == EvidenceKind.Tilt)
                {
                    double swing = t - pivot;
                    double angle = Evidence.TiltAngle(plan, swing);
                    // Redrawn only when the angle changes.
                    if (angle != drawn) { sprite.Draw(angle); sprite.Present(false); drawn = angle; }
                    // A tilt ends 1.48 s after it lands, whatever Evidence.Length says.
                    if (swing >= 1.48) break;
                }
                else if (landed && t >= Evidence.Length(plan.Kind)) break;

                // Meaningful user input can arrive during the freeze too.
                if (watchClicks && Hard(front))
                {
                    Say("cut short");
                    break;
                }
                // Always one composition pass per frame during the freeze, whatever the measured
                // pace.
                NextFrame(frame, 1);
            }
            Say("evidence done");
        }
    }
}
