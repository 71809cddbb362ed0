using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;

namespace WindowRecess
{
    // One visible top-level window, captured once per tick.
    // Pure data: no validity checks against a live window here.
    public sealed class WinShot
    {
        public long Hwnd;
        public Rectangle Rect;   // window rect, screen coords
        public Rectangle Frame;  // extended frame bounds, screen coords
        public string Class = "";
        public int Style;
        public int ExStyle;
        public bool Owned;
        public bool Cloaked;
        public bool Minimized;
        public bool Own;         // belongs to our process: never an actor
        public uint Pid;

        public bool Topmost { get { return (ExStyle & Native.WS_EX_TOPMOST) != 0; } }
        public bool Layered { get { return (ExStyle & Native.WS_EX_LAYERED) != 0; } }
        public bool ClickThrough { get { return Layered && (ExStyle & Native.WS_EX_TRANSPARENT) != 0; } }
        // An opaque window: not layered, not redirection-free and not part
        // of the shell.
        public bool Solid { get { return !Layered && (ExStyle & Native.WS_EX_NOREDIRECTIONBITMAP) == 0 && !AltTabRule.IsShell(Class); } }
        public bool Maximized { get { return (Style & Native.WS_MAXIMIZE) != 0; } }
    }

    // One window of a cast, with where it rests inside its stage.
    public sealed class Member
    {
        public WinShot Window;
        public Role Role;
        public Rectangle Home;    // current rect relative to the stage
        public Rectangle Source;  // frame offset relative to the window rect
    }

    // The frozen record of one run on one stage.
    public sealed class Cast
    {
        public Rectangle Stage; // absolute screen coords this cast was assigned against
        public List<Member> Members = new List<Member>();

        // Indices of the actors, in member order.
        public List<int> Actors()
        {
            var r = new List<int>();
            for (int i = 0; i < Members.Count; i++) if (Members[i].Role == Role.Actor) r.Add(i);
            return r;
        }
    }

    // The platform's own notion of "worth switching to". Casting and the real
    // window cycle have to agree on this.
    public static class AltTabRule
    {
        static readonly string[] ShellClasses = new[]
        {
            "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
            "Windows.UI.Core.CoreWindow", "XamlExplorerHostIslandWindow",
            "MultitaskingViewFrame", "TopLevelWindowForOverflowXamlIsland", "NotifyIconOverflowWindow",
            "EdgeUiInputTopWndClass", "ApplicationManager_ImmersiveShellWindow",
            "Xaml_WindowedPopupClass", "TaskListThumbnailWnd", "ForegroundStaging",
            "Shell_InputSwitchTopLevelWindow", "LockScreenControllerProxyWindow",
            "Dwm", "IME", "MSCTFIME UI", "tooltips_class32",
            "#32768" // menus
        };

        const int ToolWindow = Native.WS_EX_TOOLWINDOW;
        const int AppWindow = 0x00040000;
        const int NoActivate = Native.WS_EX_NOACTIVATE;

        public static bool IsShell(string cls) { return Array.IndexOf(ShellClasses, cls ?? "") >= 0; }

        public static bool Shows(bool visible, int exStyle, bool owned, string cls, bool cloaked)
        {
            if (!visible) return false;
            // A tool window never shows, even when it also has the app-window bit.
            if ((exStyle & ToolWindow) != 0) return false;               // palettes, overlays
            // The app-window bit overrides both the owned and the no-activate exclusions below.
            if ((exStyle & AppWindow) == 0)
            {
                if (owned) return false;                        // dialogs, flyouts
                if ((exStyle & NoActivate) != 0) return false;  // no-activate windows, not switchable
            }
            if (IsShell(cls)) return false;                     // desktop, tray
            // A cloaked Store app frame is not showing an app.
            if (cloaked && cls == StoreFrame) return false;
            return true;
        }

        public const string StoreFrame = "ApplicationFrameWindow";
    }

    // Turns a census snapshot into a stage cast. Pure: rects and
    // value-type decisions in; Cast out. Input is in stacking order
    // (index 0 = foremost).
    public static class Casting
    {
        public const int MaxActors = 16;

        // Below this an actor is a palette or a control.
        public const int MinWidth = 160, MinHeight = 100;
        const int Caption = Native.WS_CAPTION;
        const int ToolWindow = Native.WS_EX_TOOLWINDOW;
        const int NoActivate = Native.WS_EX_NOACTIVATE;

        // What she is, by the same rule the platform uses to build ALT+TAB
        // (AltTabRule.Shows), plus owned captioned windows that are neither
        // tool nor no-activate windows.
        public static bool Plays(WinShot w)
        {
            // Visibility is passed as true because Take already dropped invisible windows.
            if (AltTabRule.Shows(true, w.ExStyle, w.Owned, w.Class, w.Cloaked)) return true;
            if (AltTabRule.IsShell(w.Class)) return false;
            // All bits of the caption constant must be set; a single one is not enough.
            return w.Owned && ((w.Style & Caption) == Caption) && (w.ExStyle & (NoActivate | ToolWindow)) == 0;
        }

        static bool OnStage(WinShot w, Rectangle stage)
        {
            // Our own windows never take part, not even as props.
            if (w.Own || w.Cloaked || w.Minimized) return false;
            if (w.Class == "Progman" || w.Class == "WorkerW") return false;
            var on = Rectangle.Intersect(w.Frame, stage);
            return on.Width > 0 && on.Height > 0;
        }

        /// <summary>
        /// Computed in long: 50000 x 50000 overflows int. An empty intersection counts as 0.
        /// </summary>
        static long Area(Rectangle r) { return r.Width > 0 && r.Height > 0 ? (long)r.Width * r.Height : 0; }

        // The whole role decision: Skip when not on the stage, Prop for
        // non-playing, click-through, small, mostly off-stage or other-stage
        // overlapping windows, Actor otherwise.
        public static Role RoleOf(WinShot w, Rectangle stage, IList<Rectangle> others, float scale)
        {
            if (!OnStage(w, stage)) return Role.Skip;
            if (!Plays(w) || w.ClickThrough) return Role.Prop;
            // The minimum scales with the stage. At 1.5 it is 240 x 150.
            if (w.Frame.Width < MinWidth * scale || w.Frame.Height < MinHeight * scale) return Role.Prop;
            long area = Area(w.Frame);
            // A window less than half on this stage is a prop. For example, a 1000 x 800 frame
            // with 300000 px on the stage: 600000 < 800000.
            if (Area(Rectangle.Intersect(w.Frame, stage)) * 2 < area) return Role.Prop;
            // More than 2% of her area on another stage makes her a prop. For 1000 x 800 that is
            // over 16000 px.
            if (others != null) foreach (var r in others) if (Area(Rectangle.Intersect(w.Frame, r)) * 50 > area) return Role.Prop;
            return Role.Actor;
        }

        public static Cast Assign(IList<WinShot> topToBottom, Rectangle stage, IList<Rectangle> others, float scale)
        {
            return Assign(topToBottom, stage, others, scale, false);
        }

        // onlySeen additionally drops members already fully hidden at the
        // moment of casting.
        public static Cast Assign(IList<WinShot> topToBottom, Rectangle stage, IList<Rectangle> others, float scale, bool onlySeen)
        {
            var cast = new Cast { Stage = stage };
            // Home is relative to the stage. Source is where the frame sits inside the window
            // rect.
            foreach (var w in topToBottom) { var role = RoleOf(w, stage, others, scale); if (role != Role.Skip)
                    cast.Members.Add(new Member { Window = w, Role = role, Home = new Rectangle(w.Frame.X - stage.X, w.Frame.Y - stage.Y, w.Frame.Width, w.Frame.Height), Source = new Rectangle(w.Frame.X - w.Rect.X, w.Frame.Y - w.Rect.Y, w.Frame.Width, w.Frame.Height) }); }
            // After this, index 0 is the backmost. Uncovered, Hidden and VisibleShare treat higher
            // indices as above.
            cast.Members.Reverse();  // back to front
            // This must run after the reversal, because Hidden looks at later indices. Every test
            // runs against the unfiltered list, since the list is replaced only at the end.
            if (onlySeen) { var vis = new List<Member>(); for (int i = 0; i < cast.Members.Count; i++) if (!Hidden(cast, i)) vis.Add(cast.Members[i]); cast.Members = vis; }
            // The last MaxActors actors are the foremost. Extra actors become props.
            int kept = 0;
            // Walks front to back so the foremost MaxActors actors keep their role. Fully hidden
            // members removed above never take a slot.
            for (int i = cast.Members.Count - 1; i >= 0; i--)
                if (cast.Members[i].Role == Role.Actor && ++kept > MaxActors) cast.Members[i].Role = Role.Prop;
            return cast;
        }

        // The desktop windows (Progman, WorkerW) that cover the whole stage,
        // back to front.
        public static List<WinShot> Backdrop(IList<WinShot> topToBottom, Rectangle stage)
        {
            var back = new List<WinShot>();
            foreach (var w in topToBottom)
                if (!w.Own && !w.Cloaked && !w.Minimized
                    && (w.Class == "Progman" || w.Class == "WorkerW")
                    && w.Rect.Contains(stage)) back.Add(w);
            back.Reverse();
            return back;
        }

        public static string Signature(IList<WinShot> topToBottom, IList<Rectangle> stages)
        {
            return Signature(topToBottom, stages, null);
        }

        // Anything that would change either the cast or the picture: an
        // identity, not a measurement. Frames are what otherwise-identical
        // windows differ by.
        public static string Signature(IList<WinShot> topToBottom, IList<Rectangle> stages, IList<float> scales)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var w in topToBottom)
            {
                // Click-through windows are skipped entirely, so changes to them never alter the
                // signature.
                if (w.ClickThrough) continue;
                bool onAny = false, drawn = false;
                for (int i = 0; i < stages.Count; i++)
                {
                    if (!OnStage(w, stages[i])) continue;
                    onAny = true;
                    // A stage without a matching scale uses 1.
                    float s = scales != null && i < scales.Count ? scales[i] : 1f;
                    if (Plays(w) && w.Frame.Width >= MinWidth * s && w.Frame.Height >= MinHeight * s)
                        drawn = true;
                }
                if (!onAny) continue;
                // a topmost window counts only when it plays at full size
                if (w.Topmost && !drawn) continue;
                // Each window adds an entry like "1234:10,20,800,600;". Order follows stacking
                // order, so restacking changes the signature too.
                sb.Append(w.Hwnd).Append(':').Append(w.Frame.X).Append(',').Append(w.Frame.Y).Append(',').Append(w.Frame.Width).Append(',').Append(w.Frame.Height).Append(';');
            }
            return sb.ToString();
        }

        // A member is uncovered when no non-click-through member ABOVE her
        // overlaps her home.
        public static bool Uncovered(Cast cast, int index)
        {
            var m = cast.Members[index];
            for (int i = index + 1; i < cast.Members.Count; i++)
            {
                // Unlike Hidden, any non-click-through member counts as cover here, layered ones
                // included.
                if (cast.Members[i].Window.ClickThrough) continue;  // never opaque
                if (cast.Members[i].Home.IntersectsWith(m.Home)) return false;
            }
            return true;
        }

        // Fully covered by solid members ABOVE her, by exact rectangle
        // subtraction, not by sampling.
        public static bool Hidden(Cast cast, int index)
        {
            // Clip to the stage first: an off-stage member is not shown.
            var shown = new List<Rectangle>();
            // Home is stage-relative, so the stage is tested at the origin.
            var clipped = Rectangle.Intersect(cast.Members[index].Home, new Rectangle(0, 0, cast.Stage.Width, cast.Stage.Height));
            if (clipped.Width <= 0 || clipped.Height <= 0) return true;
            shown.Add(clipped);
            // Stops early once nothing remains.
            for (int i = index + 1; i < cast.Members.Count && shown.Count > 0; i++)
            {
                // Only Solid members cover. A layered window above leaves her visible.
                if (!cast.Members[i].Window.Solid) continue;  // layered or shell windows do not cover
                var c = cast.Members[i].Home;
                var next = new List<Rectangle>();
                foreach (var r in shown)
                {
                    var o = Rectangle.Intersect(r, c);
                    if (o.Width <= 0 || o.Height <= 0) { next.Add(r); continue; }
                    // r minus o, exactly, as four (non-overlapping) slabs
                    if (o.Top > r.Top) next.Add(new Rectangle(r.Left, r.Top, r.Width, o.Top - r.Top));
                    if (o.Bottom < r.Bottom) next.Add(new Rectangle(r.Left, o.Bottom, r.Width, r.Bottom - o.Bottom));
                    if (o.Left > r.Left) next.Add(new Rectangle(r.Left, o.Top, o.Left - r.Left, o.Height));
                    if (o.Right < r.Right) next.Add(new Rectangle(o.Right, o.Top, r.Right - o.Right, o.Height));
                }
                shown = next;
            }
            return shown.Count == 0;
        }

        // Share of her home that is on the stage and not covered by members
        // above her, sampled on a 6x6 grid.
        public static double VisibleShare(Cast cast, int index)
        {
            const int n = 6;
            var m = cast.Members[index];
            var stage = new Rectangle(0, 0, cast.Stage.Width, cast.Stage.Height);
            int open = 0;   // grid points on the stage and uncovered
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    // Samples cell centres. For a width of 600 the X offsets are 50, 150, and so
                    // on up to 550.
                    var p = new Point(
                        m.Home.X + (int)(m.Home.Width * (i + 0.5) / n),
                        m.Home.Y + (int)(m.Home.Height * (j + 0.5) / n));
                    if (!stage.Contains(p)) continue;
                    bool covered = false;
                    for (int k = index + 1; k < cast.Members.Count; k++)
                        if (!cast.Members[k].Window.ClickThrough && cast.Members[k].Home.Contains(p)) { covered = true; break; }
                    if (!covered) open++;
                }
            // Points off the stage also count as not visible. The result is a multiple of 1/36
            // from 0 to 1.
            return 1.0 * open / (n * n);
        }

    }

    // Reads the live top-level windows into WinShots.
    internal static class Census
    {
        const int GWL_STYLE = -16;
        const int GWL_EXSTYLE = -20;
        const uint GW_OWNER = 4;

        /// <summary>
        /// Read once per process; used to flag our own windows.
        /// </summary>
        static readonly uint OwnPid = (uint)Process.GetCurrentProcess().Id;

        // The desktop window alone.
        public static List<WinShot> Desktop()
        {
            var list = new List<WinShot>();
            IntPtr progman = Native.FindWindow("Progman", null);
            Native.RECT r;
            if (progman == IntPtr.Zero || !Native.GetWindowRect(progman, out r)) return list;
            var w = new WinShot { Hwnd = progman.ToInt64(), Rect = r.ToRectangle(), Class = "Progman" };
            w.Frame = w.Rect;
            list.Add(w);
            return list;
        }

        // Visible top-level windows in stacking order; onlyPid = 0 takes
        // every process.
        public static List<WinShot> Take(uint onlyPid)
        {
            var found = new List<IntPtr>();
            // The lambda collects handles only; all queries run after enumeration ends.
            Native.EnumWindowsProc proc = (h, l) => { found.Add(h); return true; };
            Native.EnumWindows(proc, IntPtr.Zero);
            // Keeps the delegate reachable until EnumWindows has returned, so it is not collected
            // while native code still calls it.
            GC.KeepAlive(proc);
            var shots = new List<WinShot>();
            foreach (var h in found)
            {
                Native.RECT r;
                if (!Native.IsWindowVisible(h) || !Native.GetWindowRect(h, out r)) continue;
                var rect = r.ToRectangle();
                // Windows smaller than 2 px in either direction are dropped before any further
                // query.
                if (rect.Width < 2 || rect.Height < 2) continue;
                uint pid;
                Native.GetWindowThreadProcessId(h, out pid);
                if (onlyPid != 0 && pid != onlyPid) continue;
                var w = new WinShot();
                w.Hwnd = h.ToInt64();
                w.Rect = rect;
                w.Class = Native.ClassOf(h);
                w.Style = Native.GetWindowLong(h, GWL_STYLE);
                w.ExStyle = Native.GetWindowLong(h, GWL_EXSTYLE);
                w.Owned = Native.GetWindow(h, GW_OWNER) != IntPtr.Zero;
                w.Minimized = Native.IsIconic(h);
                w.Cloaked = Native.IsCloaked(h);
                w.Pid = pid;
                w.Own = pid == OwnPid;
                // A minimized or cloaked window uses its window rect as its frame; FrameOf is not
                // called for it.
                w.Frame = w.Minimized || w.Cloaked ? rect : Native.FrameOf(h, rect);
                shots.Add(w);
            }
            return shots;
        }
    }

    public sealed class StageInfo { public double W, H, Unit = 1; }
    public sealed class Body
    {
        public double W, H, HomeX, HomeY;
        /// <summary>
        /// Dividing by 2.0 keeps the centre exact for odd sizes: a width of 801 at X 0 gives 400.5.
        /// </summary>
        public static Body From(Rectangle home) { return new Body { W = home.Width, H = home.Height, HomeX = home.X + home.Width / 2.0, HomeY = home.Y + home.Height / 2.0 }; }
        // Home pose: centred at HomeX/HomeY at scale 1. RectOf scales W/H per
        // axis and centres the rect on the pose.
        public Pose Home { get { return new Pose(HomeX, HomeY, 1, 1); } }
        public Rectangle RectOf(Pose p)
        {
            // Never below 1 px. For W 800, H 600 and a scale of 0.5 the result is 400 x 300.
            int w = Math.Max(1, (int)Math.Round(W * p.Sx)), h = Math.Max(1, (int)Math.Round(H * p.Sy));
            // Centred on the pose. For X 500, Y 400 and a 400 x 300 size the rect starts at 300,
            // 250.
            return new Rectangle((int)Math.Round(p.X - w / 2.0), (int)Math.Round(p.Y - h / 2.0), w, h);
        }
    }
    // One body's centre and per-axis scale this instant.
    public struct Pose
    {
        public double X, Y, Sx, Sy;
        public Pose(double x, double y, double sx, double sy) { X = x; Y = y; Sx = sx; Sy = sy; }
        /// <summary>
        /// k is not clamped. A k of 0 gives a, 1 gives b, and values outside that range
        /// extrapolate.
        /// </summary>
        public static Pose Lerp(Pose a, Pose b, double k) { return new Pose(a.X + (b.X - a.X) * k, a.Y + (b.Y - a.Y) * k, a.Sx + (b.Sx - a.Sx) * k, a.Sy + (b.Sy - a.Sy) * k); }
    }
}
