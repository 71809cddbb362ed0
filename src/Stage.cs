using System;
using System.Collections.Generic;
using System.Drawing;

namespace WindowRecess
{
    // The program's own screen on one display: a topmost layered window the
    // size of the stage, never activated, with the desktop as a backdrop, one
    // DWM thumbnail per cast member and a shadow thumbnail under every actor.
    sealed class Stage : IDisposable
    {
        public readonly Cast Cast;
        public readonly List<int> ActorMembers;
        public readonly Body[] Bodies;

        readonly IList<WinShot> desktop;
        readonly IntPtr shadowSource;

        QuietForm window;
        IntPtr[] thumbs;  // parallel to the cast's members
        IntPtr[] shadows; // indexed by actor
        // Each body's rectangle as it was sent last frame: a thumbnail
        // property is not re-submitted when it has not changed.
        Rectangle[] last;
        byte[] lastShade; // the shadow's opacity, moved with the same care as the rect
        bool[] hidden;

        public readonly StageInfo Info = new StageInfo(); // geometry the body plans read

        public Stage(Cast cast, float scale, IList<WinShot> desktop, IntPtr shadowSource)
        {
            Cast = cast;
            Info.W = cast.Stage.Width;
            Info.H = cast.Stage.Height;
            Info.Unit = scale;
            this.desktop = desktop;
            this.shadowSource = shadowSource;
            ActorMembers = cast.Actors();
            Bodies = new Body[ActorMembers.Count];
            for (int i = 0; i < Bodies.Length; i++)
                Bodies[i] = Body.From(cast.Members[ActorMembers[i]].Home);
        }

        public IntPtr Handle { get { return window == null ? IntPtr.Zero : window.Handle; } }
        // How many member thumbnails were registered.
        public int Registered { get; private set; }

        // How many thumbnails the backdrop is (0 when it is a plain colour).
        public int BackdropLayers { get { return backdrops.Count; } }

        readonly List<IntPtr> backdrops = new List<IntPtr>();

        static IntPtr Register(IntPtr dest, IntPtr source, Rectangle to, Rectangle? from, byte opacity)
        {
            // Returns zero on any failure. A handle whose properties cannot be set is unregistered
            // rather than returned.
            IntPtr t;
            if (source == IntPtr.Zero
                || Native.DwmRegisterThumbnail(dest, source, out t) != 0 || t == IntPtr.Zero) return IntPtr.Zero;
            var p = new Native.THUMBNAIL();
            p.dwFlags = Native.DWM_TNP_RECTDESTINATION | Native.DWM_TNP_VISIBLE
                | Native.DWM_TNP_SOURCECLIENTAREAONLY | Native.DWM_TNP_OPACITY
                | (from != null ? Native.DWM_TNP_RECTSOURCE : 0);
            p.rcDestination = new Native.RECT(to);
            if (from != null) p.rcSource = new Native.RECT(from.Value);
            p.opacity = opacity;
            p.fVisible = true;
            // False shows the whole source window, frame included.
            p.fSourceClientAreaOnly = false;
            if (Native.DwmUpdateThumbnailProperties(t, ref p) != 0)
            {
                Native.DwmUnregisterThumbnail(t);
                return IntPtr.Zero;
            }
            return t;
        }

        // A body's shadow: its rectangle grown by a tenth on every side and
        // nudged down a little.
        static Rectangle ShadowRect(Rectangle r)
        {
            const double blur = 0.125;
            // 0.125 × 0.8 adds a tenth per side. A 400×300 rect becomes 480×360 at X−40, Y−30+8.
            int bx = (int)Math.Round(r.Width * blur * 0.8), by = (int)Math.Round(r.Height * blur * 0.8);
            return new Rectangle(r.X - bx, r.Y - by + (int)Math.Round(r.Height * 0.025),
                r.Width + 2 * bx, r.Height + 2 * by);
        }

        public bool Build()
        {
            // The plain colour shows only when there is no backdrop; black sits under the backdrop
            // thumbnails.
            window = new QuietForm(true) { BackColor = desktop == null ? Color.FromArgb(52, 62, 80) : Color.Black };
            window.Bounds = Cast.Stage;
            IntPtr hwnd = window.Handle;
            // A layered window is not drawn until its attributes are set; failure fails the build.
            if (!Native.SetLayeredWindowAttributes(hwnd, 0, 255, Native.LWA_ALPHA)) return false;

            if (desktop != null)
            {
                foreach (var s in desktop)
                {
                    var c = Rectangle.Intersect(s.Rect, Cast.Stage);
                    if (c.Width <= 0 || c.Height <= 0) continue;
                    // Each backdrop window is clipped to the stage. A window at −100,0 sized
                    // 800×600 on a stage at 0,0 gives destination 0,0,700,600 and source
                    // 100,0,700,600.
                    var t = Register(hwnd, new IntPtr(s.Hwnd),
                        new Rectangle(c.X - Cast.Stage.X, c.Y - Cast.Stage.Y, c.Width, c.Height),
                        new Rectangle(c.X - s.Rect.X, c.Y - s.Rect.Y, c.Width, c.Height), 255);
                    if (t != IntPtr.Zero) backdrops.Add(t);
                }
                // A backdrop was asked for but none registered, so the stage fails.
                if (backdrops.Count == 0) return false;
            }

            int n = Cast.Members.Count;
            thumbs = new IntPtr[n];
            shadows = new IntPtr[Bodies.Length];
            last = new Rectangle[Bodies.Length];
            lastShade = new byte[Bodies.Length];
            hidden = new bool[Bodies.Length];
            // a advances once per actor in member order, indexing shadows and last.
            int a = 0;
            for (int i = 0; i < n; i++)
            {
                var m = Cast.Members[i];
                IntPtr src = new IntPtr(m.Window.Hwnd);
                if (m.Role == Role.Actor)
                {
                    // The shadow goes in first, so it sits under the actor.
                    if (shadowSource != IntPtr.Zero)
                        shadows[a] = Register(hwnd, shadowSource, ShadowRect(m.Home), null, 0);
                    last[a] = m.Home;
                    a++;
                }
                // A failed registration leaves zero, which MoveTo ignores.
                thumbs[i] = Register(hwnd, src, m.Home, m.Source, 255);
                if (thumbs[i] != IntPtr.Zero) Registered++;
            }
            return true;
        }

        public void Show()
        {
            var r = Cast.Stage;
            Native.SetWindowPos(window.Handle, Native.HWND_TOPMOST, r.X, r.Y, r.Width, r.Height,
                Native.SWP_SHOWWINDOW | Native.SWP_NOACTIVATE);
        }

        // True when nothing has displaced the show: its bounds are still the stage.
        public bool InPlace()
        {
            Native.RECT r;
            return Native.GetWindowRect(window.Handle, out r) && r.ToRectangle() ==
                Cast.Stage;
        }

        // Moves one thumbnail and sets its opacity and visibility.
        static void MoveTo(IntPtr thumb, Rectangle to, byte opacity, bool visible)
        {
            if (thumb == IntPtr.Zero) return;
            var p = new Native.THUMBNAIL();
            p.dwFlags = Native.DWM_TNP_RECTDESTINATION | Native.DWM_TNP_OPACITY | Native.DWM_TNP_VISIBLE;
            p.rcDestination = new Native.RECT(to);
            p.opacity = opacity;
            p.fVisible = visible;
            Native.DwmUpdateThumbnailProperties(thumb, ref p);
        }

        // How far the body has travelled from home, in 60 px units at the
        // stage's scale, plus how far it is scaled, turned into the shadow's
        // opacity.
        byte Shade(int actor, Pose pose)
        {
            var b = Bodies[actor];
            double off = (Math.Abs(pose.X - b.HomeX) + Math.Abs(pose.Y - b.HomeY)) / (60 * Info.Unit)
                + Math.Abs(1 - pose.Sx) * 4;
            // A maximized actor's shadow may fade out completely; every other
            // one keeps at least 0.55.
            bool maxed = Cast.Members[ActorMembers[actor]].Window.Maximized;
            // Moving 30 px at unit 1 gives 0.5, raised to 0.55 (shade 140). Moving 60 px or more
            // gives 255.
            double k = Math.Max(maxed ? 0 : 0.55, Math.Min(1.0, off));
            return (byte)Math.Round(255 * k);
        }

        public void Apply(Pose[] poses)
        {
            for (int i = 0; i < Bodies.Length && i < poses.Length; i++)
            {
                var r = Bodies[i].RectOf(poses[i]);
                byte shade = Shade(i, poses[i]);
                // Nothing is sent to DWM for a body whose rect and shade are both unchanged.
                if (r == last[i] && shade == lastShade[i]) continue;
                if (!hidden[i])
                {
                    // The thumbnail moves only on a new rect; the shadow is sent when either value
                    // changed.
                    if (r != last[i]) MoveTo(thumbs[ActorMembers[i]], r, 255, true);
                    MoveTo(shadows[i], ShadowRect(r), shade, true);
                }
                // Recorded even while hidden, so SetVisible shows the actor where it now is.
                last[i] = r;
                lastShade[i] = shade;
            }
        }

        public Rectangle RectOf(int actor) { return last[actor]; }

        // Hides or shows an actor's thumbnail and shadow; Apply keeps tracking
        // a hidden actor's rectangle without moving it.
        public void SetVisible(int actor, bool visible)
        {
            hidden[actor] = !visible;
            MoveTo(thumbs[ActorMembers[actor]], last[actor], 255, visible);
            MoveTo(shadows[actor], ShadowRect(last[actor]), lastShade[actor], visible);
        }

        public void Dispose()
        {
            // A second call does nothing; the null checks cover a build that stopped early.
            if (window == null) return;
            // Hidden before the thumbnails are unregistered.
            Native.ShowWindow(window.Handle, Native.SW_HIDE);
            if (thumbs != null)
                foreach (var t in thumbs) if (t != IntPtr.Zero) Native.DwmUnregisterThumbnail(t);
            if (shadows != null)
                foreach (var t in shadows) if (t != IntPtr.Zero) Native.DwmUnregisterThumbnail(t);
            foreach (var t in backdrops) Native.DwmUnregisterThumbnail(t);
            backdrops.Clear();
            window.Close();
            window.Dispose();
            window = null;
        }
    }
}
