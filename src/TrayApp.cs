/*
 * Runs a tray-icon application that polls how long the user has been idle. Once the wait has
 * passed and the gates allow it, it runs a play session on its own STA thread. TiltSprite captures
 * one window's image and draws it, optionally rotated, into a layered topmost window. TrayApp's
 * timer feeds idle samples to an IdleRule, and a non-null playThread blocks further ticks until
 * PlayEnded, posted back through the hidden Hub form, clears it. Power and session events mark the
 * user's return via rule.Arrived. TiltSprite's guard lock keeps capture, repaint and disposal from
 * overlapping.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WindowRecess
{
	/// <summary>
	/// Call order is construct, then Prepare, then Draw and Present as needed, then Dispose. Ready
	/// and Failed report the outcome of Prepare without taking the lock.
	/// </summary>
	internal sealed class TiltSprite : IDisposable
	{
		private readonly Rectangle frame;

		/// <summary>
		/// Screen area the sprite may paint into. It is the frame plus a margin, clipped to the
		/// stage, so a rotated frame's corners have room.
		/// </summary>
		private readonly Rectangle area;

		private readonly IntPtr source;

		private readonly Rectangle sourceRect;

		/// <summary>
		/// The frame's offset inside the captured window rectangle, used as the source rectangle in
		/// the captured bitmap.
		/// </summary>
		private readonly Rectangle sourceFrame;

		private readonly QuietForm window = new QuietForm(true);

		private readonly LayeredSurface surface = new LayeredSurface();

		/// <summary>
		/// Guards shot, disposed and the shared surface, so a capture, a repaint and Dispose never
		/// run at the same time.
		/// </summary>
		private readonly object guard = new object();

		private Bitmap shot;

		private bool disposed;

		private volatile bool ready;

		private volatile bool failed;

		public bool Ready
		{
			get
			{
				return ready;
			}
		}

		public bool Failed
		{
			get
			{
				return failed;
			}
		}

		public TiltSprite(WinShot w, Rectangle stageOnScreen)
		{
			source = new IntPtr(w.Hwnd);
			sourceRect = w.Rect;
			// Example: Rect (100,100,800,600) and Frame (108,100,784,592) give sourceFrame
			// (8,0,784,592).
			sourceFrame = new Rectangle(w.Frame.X - w.Rect.X, w.Frame.Y - w.Rect.Y, w.Frame.Width, w.Frame.Height);
			frame = w.Frame;
			// The horizontal margin comes from the height and the vertical margin from the width.
			// For an 800x600 frame, that is (int)27+4=31 px on each side horizontally and
			// (int)36+4=40 px vertically, before clipping to the stage.
			area = Rectangle.Intersect(Rectangle.Inflate(frame, (int)(frame.Height * 0.045) + 4, (int)(frame.Width * 0.045) + 4), stageOnScreen);
			window.Bounds = area;
			// Reading Handle creates the native window now, before any Present call needs it.
			GC.KeepAlive(window.Handle);

			surface.Ensure(area.Size);
		}

		/// <summary>
		/// Captures the whole window once with PrintWindow. A failed print, a uniform frame or any
		/// exception sets failed instead of ready. ready is set only after the first Draw, so Ready
		/// means the surface already holds a painted image.
		/// </summary>
		public void Prepare(double angle)
		{
			try
			{
				Bitmap bitmap = new Bitmap(sourceRect.Width, sourceRect.Height, PixelFormat.Format32bppRgb);
				bool printed;
				using (Graphics graphics = Graphics.FromImage(bitmap))
				{
					IntPtr hdc = graphics.GetHdc();
					try
					{
						printed = Native.PrintWindow(source, hdc, 2u);
					}
					finally
					{
						graphics.ReleaseHdc(hdc);
					}
				}
				// A print that reports success but yields a single flat colour is treated like a
				// failed capture.
				if (!printed || Blank(bitmap, sourceFrame))
				{
					bitmap.Dispose();
					failed = true;
					return;
				}
				// Dispose may have run while capturing, so the bitmap is dropped rather than
				// stored after disposal.
				lock (guard)
				{
					if (disposed)
					{
						bitmap.Dispose();
						failed = true;
						return;
					}
					shot = bitmap;
					Draw(angle);
					ready = true;
				}
			}
			catch (Exception)
			{
				failed = true;
			}
		}

		/// <summary>
		/// Samples a 9x9 grid at cell centres and compares RGB, ignoring alpha. It returns true
		/// only if all 81 samples match the first. Example: for part.X=0 and Width=90, column 0
		/// samples x=5 and column 8 samples x=85. Coordinates are clamped to the bitmap's last
		/// pixel.
		/// </summary>
		private static bool Blank(Bitmap b, Rectangle part)
		{
			int first = 0;
			for (int i = 0; i < 81; i++)
			{
				int x = part.X + (int)(part.Width * (i % 9 + 0.5) / 9.0);
				int y = part.Y + (int)(part.Height * (i / 9 + 0.5) / 9.0);
				int color = b.GetPixel(Math.Min(b.Width - 1, x), Math.Min(b.Height - 1, y)).ToArgb() & 0xFFFFFF;
				if (i == 0)
				{
					first = color;
				}
				else if (color != first)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Does nothing before a capture is stored or after disposal.
		/// </summary>
		public void Draw(double angle)
		{
			lock (guard)
			{
				if (!disposed && shot != null)
				{
					Paint(angle);
				}
			}
		}

		private void Paint(double angle)
		{
			Graphics graphics = surface.Graphics;
			graphics.ResetTransform();
			// SourceCopy makes Clear replace every pixel with transparent instead of blending onto
			// the previous frame.
			graphics.CompositingMode = CompositingMode.SourceCopy;
			graphics.Clear(Color.Transparent);
			// Centre of the frame in surface coordinates. Example: frame X 108, area X 77 and
			// width 784 give 108-77+392=423.
			float centerX = frame.X - area.X + frame.Width / 2f;
			float centerY = frame.Y - area.Y + frame.Height / 2f;
			// Angles under 0.01 degrees are drawn as a straight, unfiltered pixel copy.
			if (Math.Abs(angle) < 0.01)
			{
				graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
				graphics.DrawImage(shot, new Rectangle(frame.X - area.X, frame.Y - area.Y, frame.Width, frame.Height), sourceFrame, GraphicsUnit.Pixel);
				return;
			}
			graphics.CompositingMode = CompositingMode.SourceOver;
			// The long cast keeps the pixel count from overflowing. For example,
			// 1920x1080=2,073,600 is still drawn bilinear, while 2560x1440=3,686,400 switches to
			// nearest neighbour.
			bool large = (long)frame.Width * frame.Height > 2500000;
			graphics.InterpolationMode = (large ? InterpolationMode.NearestNeighbor : InterpolationMode.Bilinear);
			graphics.PixelOffsetMode = PixelOffsetMode.Half;
			graphics.TranslateTransform(centerX, centerY);
			graphics.RotateTransform((float)angle);
			// The destination is centred on the origin, so the rotation set above turns the image
			// about the frame's centre.
			graphics.DrawImage(shot, new RectangleF(-frame.Width / 2f, -frame.Height / 2f, frame.Width, frame.Height), sourceFrame, GraphicsUnit.Pixel);
			graphics.ResetTransform();
		}

		/// <summary>
		/// Always pushes the current surface at full opacity. When show is true, it also moves the
		/// window to the topmost band.
		/// </summary>
		public void Present(bool show)
		{
			surface.Present(window.Handle, area.Location, byte.MaxValue);
			if (show)
			{
				Native.SetWindowPos(window.Handle, Native.HWND_TOPMOST, 0, 0, 0, 0, 83u);
			}
		}

		public void Hide()
		{
			Native.ShowWindow(window.Handle, Native.SW_HIDE);
		}

		public void Dispose()
		{
			// Hiding happens on every call until the window is gone; the disposed flag only keeps
			// the surface and bitmap from being freed twice.
			if (!window.IsDisposed)
			{
				Hide();
			}
			lock (guard)
			{
				if (disposed)
				{
					return;
				}
				// Clearing ready stops callers from presenting a sprite whose surface is about to
				// be freed.
				disposed = true;
				ready = false;
				surface.Dispose();
				if (shot != null)
				{
					shot.Dispose();
					shot = null;
				}
			}
			// Closing happens outside the lock. Only the first call reaches it, because later
			// calls return inside the lock.
			window.Close();
			window.Dispose();
		}
	}
	internal sealed class TrayApp : ApplicationContext
	{
		/// <summary>
		/// Hidden form that gives the app a window handle. It receives power notifications and is
		/// the target for BeginInvoke from other threads.
		/// </summary>
		private sealed class Hub : Form
		{
			public Action<bool> DisplayOn;

			public Action Woke;

			protected override void WndProc(ref Message m)
			{
				// One message number is handled. A setting-change event with a non-null lParam is
				// unmarshalled into a power setting. Two other event codes call Woke. base.WndProc
				// always runs afterwards.
				if (m.Msg == 536)
				{
					long powerEvent = m.WParam.ToInt64();
					if (powerEvent == 0x8013 && m.LParam != IntPtr.Zero)
					{
						Native.POWERBROADCAST_SETTING setting = (Native.POWERBROADCAST_SETTING)Marshal.PtrToStructure(m.LParam, typeof(Native.POWERBROADCAST_SETTING));
						if (setting.PowerSetting == Native.ConsoleDisplayState && DisplayOn != null)
						{
							DisplayOn(setting.Data != 0);
						}
					}
					else if ((powerEvent == 18 || powerEvent == 7) && Woke != null)
					{
						Woke();
					}
				}
				base.WndProc(ref m);
			}
		}

		private const string Name = "주인 없을 때 노는 창들";

		/// <summary>
		/// Monotonic seconds since start. Every time passed to rule uses this clock.
		/// </summary>
		private double Now
		{
			get
			{
				return watch.Elapsed.TotalSeconds;
			}
		}

		private readonly Settings settings;

		private readonly Options options;

		private readonly IdleRule rule = new IdleRule();

		private readonly IInputClock clock;

		private readonly NotifyIcon tray = new NotifyIcon();

		private readonly ContextMenuStrip menu = new ContextMenuStrip();

		private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

		private readonly Stopwatch watch = Stopwatch.StartNew();

		private readonly Hub hub = new Hub();

		private readonly string exe = Application.ExecutablePath;

		private readonly object logLock = new object();

		private IntPtr iconHandle;

		private IntPtr powerHandle;

		private Thread playThread;

		private PlaySession session;

		/// <summary>
		/// Written by the power and session-switch handlers and read by ReadGate, which the play
		/// session's gate callback also calls.
		/// </summary>
		private volatile bool displayOff;

		private volatile bool sessionLocked;

		/// <summary>
		/// Date of the last tooltip refresh. Tick refreshes the tooltip when the day changes.
		/// </summary>
		private DateTime tipDay;

		private ToolStripMenuItem statusItem;

		private ToolStripMenuItem todayItem;

		private ToolStripMenuItem restItem;

		private ToolStripMenuItem batteryItem;

		private ToolStripMenuItem hiddenItem;

		private ToolStripMenuItem autostartItem;

		private readonly ToolStripMenuItem[] waitItems = new ToolStripMenuItem[Settings.WaitChoices.Length];

		public TrayApp(Settings settings, Options options)
		{
			this.settings = settings;
			this.options = options;
			clock = (options.InputFile == null) ? (IInputClock)new SystemInput() : new FileInput(options.InputFile);
			// Forces Hub's handle to exist before it is registered for power notifications and
			// used for BeginInvoke.
			GC.KeepAlive(hub.Handle);
			// Only an off-to-on transition of the display counts as the user arriving.
			hub.DisplayOn = delegate(bool on)
			{
				if (on && displayOff)
				{
					rule.Arrived(Now);
				}
				displayOff = !on;
			};
			hub.Woke = delegate
			{
				rule.Arrived(Now);
			};
			// When the registration entry point is missing, powerHandle stays zero, and
			// ExitThreadCore then skips unregistering.
			try
			{
				Guid consoleDisplayState = Native.ConsoleDisplayState;
				powerHandle = Native.RegisterPowerSettingNotification(hub.Handle, ref consoleDisplayState, 0);
			}
			catch (EntryPointNotFoundException)
			{
			}
			Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
			BuildMenu();
			// The HICON from GetHicon is kept in iconHandle and destroyed in Dispose, since
			// Icon.FromHandle does not take ownership of it.
			using (Bitmap bitmap = Glyphs.RenderIcon(Math.Max(16, SystemInformation.SmallIconSize.Width)))
			{
				iconHandle = bitmap.GetHicon();
			}
			tray.Icon = Icon.FromHandle(iconHandle);
			tray.ContextMenuStrip = menu;
			tray.MouseClick += delegate(object sender, MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
				{
					PlayNow();
				}
			};
			RefreshTip();
			tray.Visible = true;
			// The welcome balloon is shown once and only in Plain mode. The flag is saved before
			// the balloon is shown.
			if (!settings.Welcomed && options.Plain)
			{
				settings.Welcomed = true;
				settings.Save();
				tray.ShowBalloonTip(8000, Name, settings.WaitMinutes + "분 동안 자리를 비우면 창들이 놀기 시작해요. 돌아오면 시치미를 뗍니다.", ToolTipIcon.None);
			}
			Write("start input=" + ((options.InputFile != null) ? "file" : "system"));
			// File-driven input is polled every 100 ms; system input is polled every second.
			timer.Interval = ((options.InputFile != null) ? 100 : 1000);
			timer.Tick += delegate
			{
				Tick();
			};
			timer.Start();
		}

		/// <summary>
		/// A lock sets sessionLocked and an unlock clears it. Unlock, console or remote connect and
		/// logon count as arrivals, and the rule update is posted to Hub's thread. Posting failures
		/// are ignored.
		/// </summary>
		private void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
		{
			if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock)
			{
				sessionLocked = true;
			}
			else
			{
				if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock)
				{
					sessionLocked = false;
				}
				if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock || e.Reason == Microsoft.Win32.SessionSwitchReason.ConsoleConnect || e.Reason == Microsoft.Win32.SessionSwitchReason.RemoteConnect || e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLogon)
				{
					try
					{
						hub.BeginInvoke((MethodInvoker)delegate
						{
							rule.Arrived(Now);
						});
					}
					catch (Exception)
					{
					}
				}
			}
		}

		/// <summary>
		/// An existing gate file forces Busy before anything else is checked. When asked is true,
		/// the Enabled and battery settings are treated as satisfied and the result is passed
		/// through Gates.Lenient.
		/// </summary>
		private Gate ReadGate(bool asked)
		{
			if (options.GateFile != null && File.Exists(options.GateFile))
			{
				return Gate.Busy;
			}
			Gate gate = Gates.Read(settings.Enabled || asked, settings.PlayOnBattery || asked, displayOff, sessionLocked);
			if (!asked)
			{
				return gate;
			}
			return Gates.Lenient(gate);
		}

		/// <summary>
		/// The exit checks run first, so they still work while a play is running. Every later step
		/// is skipped until PlayEnded clears playThread.
		/// </summary>
		private void Tick()
		{
			double now = Now;
			if (options.ExitAfter > 0.0 && now >= options.ExitAfter)
			{
				ExitThread();
				return;
			}
			if (options.ExitFile != null && File.Exists(options.ExitFile))
			{
				ExitThread();
				return;
			}
			if (playThread != null)
			{
				return;
			}
			if (DateTime.Today != tipDay)
			{
				RefreshTip();
			}
			// Wait is in seconds. For example, WaitMinutes 5 gives 300, unless the IdleSeconds
			// option overrides it.
			rule.Wait = (options.IdleSeconds > 0.0) ? options.IdleSeconds : settings.WaitMinutes * 60.0;
			// Stamp is read before the idle time and handed to the session along with it.
			long stamp = clock.Stamp;
			double idle = clock.IdleSeconds;
			if (idle < rule.WaitNow(now))
			{
				// While the user is active, the sample still reaches the rule, but with Gate.Open
				// so no gates are read. The result is ignored.
				rule.ShouldStart(now, idle, Gate.Open);
				return;
			}
			bool watched = rule.Previewing(now);
			// A preview or the Brave option makes this an asked start, which relaxes the gates.
			bool asked = watched || options.Brave;
			if (rule.ShouldStart(now, idle, ReadGate(asked)))
			{
				StartPlay(now, asked, watched, stamp);
			}
		}

		private void StartPlay(double now, bool asked, bool watched, long stamp)
		{
			rule.Started(now);
			// The gate callback re-reads gates with the same asked value for as long as the
			// session runs. Logging is wired in only when a log file is set.
			PlaySession session = new PlaySession(options, clock, () => ReadGate(asked), (options.LogFile != null) ? new Action<string>(Write) : null, stamp, watched, watched || settings.PlayHidden);
			Thread thread = new Thread((ThreadStart)delegate
			{
				EndReason reason;
				try
				{
					reason = session.Run();
				}
				catch (Exception e)
				{
					// An exception from Run ends the play as Error instead of killing the process.
					Program.Log(e);
					reason = EndReason.Error;
				}
				try
				{
					// This ends the play thread's own message loop, not the tray's. The
					// bookkeeping is then marshalled back to the UI thread. Away from Windows,
					// Mono posts the quit of a thread without a loop to the tray's loop instead.
					if (Environment.OSVersion.Platform == PlatformID.Win32NT)
					{
						Application.ExitThread();
					}
				}
				catch (Exception e)
				{
					Program.Log(e);
				}
				try
				{
					// PlayEnded must run on Hub's thread. If posting fails, the exception is
					// dropped.
					hub.BeginInvoke((MethodInvoker)delegate
					{
						PlayEnded(reason);
					});
				}
				catch (Exception)
				{
				}
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Name = "play";
			// Both fields are set before Start, so the next Tick already sees a play in progress.
			// If Start throws, PlayEnded clears them right away.
			this.session = session;
			playThread = thread;
			try
			{
				thread.Start();
			}
			catch (Exception e)
			{
				Program.Log(e);
				PlayEnded(EndReason.Error);
			}
		}

		/// <summary>
		/// Runs on the UI thread. Only Input and Tired endings are counted and saved; the second
		/// argument to Count is true for Input.
		/// </summary>
		private void PlayEnded(EndReason reason)
		{
			playThread = null;
			session = null;
			if (options.Tidy)
			{
				GC.Collect();
				GC.WaitForPendingFinalizers();
				GC.Collect();
			}
			rule.Ended(Now, reason);
			if (reason == EndReason.Input || reason == EndReason.Tired)
			{
				settings.Count(DateTime.Today, reason == EndReason.Input);
				settings.Save();
				RefreshTip();
			}
		}

		/// <summary>
		/// Ignored while a play runs. Otherwise it starts a preview, and Tick then treats the next
		/// start as asked and watched.
		/// </summary>
		private void PlayNow()
		{
			if (playThread == null)
			{
				rule.Preview(Now);
				tray.ShowBalloonTip(4000, Name, "손을 떼고 3초만 기다려 보세요.", ToolTipIcon.None);
			}
		}

		/// <summary>
		/// Called from both the UI thread and the play thread, hence the lock. Each entry is one
		/// line, prefixed with milliseconds since start. I/O and access errors are dropped.
		/// </summary>
		private void Write(string line)
		{
			if (options.LogFile == null)
			{
				return;
			}
			lock (logLock)
			{
				try
				{
					File.AppendAllText(options.LogFile, watch.ElapsedMilliseconds + " " + line.Replace("\r", " ").Replace("\n", " ") + "\r\n", new UTF8Encoding(false));
				}
				catch (IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
		}

		private void RefreshTip()
		{
			tipDay = DateTime.Today;
			string text = "노는 창들 — " + settings.Today(tipDay);
			// Truncated to at most 63 characters before being assigned to the tray text.
			tray.Text = ((text.Length > 63) ? text.Substring(0, 63) : text);
		}

		private ToolStripMenuItem Item(ToolStripItemCollection into, string text, EventHandler click)
		{
			ToolStripMenuItem item = new ToolStripMenuItem(text);
			if (click != null)
			{
				item.Click += click;
			}
			into.Add(item);
			return item;
		}

		private void BuildMenu()
		{
			Item(menu.Items, Name, null).Enabled = false;
			statusItem = Item(menu.Items, "", null);
			statusItem.Enabled = false;
			todayItem = Item(menu.Items, "", null);
			todayItem.Enabled = false;
			menu.Items.Add(new ToolStripSeparator());
			ToolStripMenuItem playItem = Item(menu.Items, "지금 놀게 하기 (손 떼고 3초)", delegate
			{
				PlayNow();
			});
			playItem.Font = new Font(playItem.Font, FontStyle.Bold);
			ToolStripMenuItem waitMenu = Item(menu.Items, "자리를 비운 지 얼마 뒤에 놀까요", null);
			for (int i = 0; i < waitItems.Length; i++)
			{
				// Copied into a loop-local variable so each click handler keeps its own choice.
				int minutes = Settings.WaitChoices[i];
				waitItems[i] = Item(waitMenu.DropDownItems, minutes + "분", delegate
				{
					settings.WaitMinutes = minutes;
					settings.Save();
				});
			}
			hiddenItem = Item(menu.Items, "다른 창 뒤에 가려 둔 창도 놀기", delegate
			{
				settings.PlayHidden = !settings.PlayHidden;
				settings.Save();
			});
			batteryItem = Item(menu.Items, "배터리로 쓸 때도 놀기", delegate
			{
				settings.PlayOnBattery = !settings.PlayOnBattery;
				settings.Save();
			});
			restItem = Item(menu.Items, "쉬는 날 (놀지 않기)", delegate
			{
				settings.Enabled = !settings.Enabled;
				settings.Save();
			});
			menu.Items.Add(new ToolStripSeparator());
			// Toggles by reading the current autostart state rather than a stored flag.
			autostartItem = Item(menu.Items, "Windows 시작할 때 켜기", delegate
			{
				Autostart.Set(exe, !Autostart.IsEnabled(exe));
				AutostartDefault.Settle(settings);
			});
			menu.Items.Add(new ToolStripSeparator());
			Item(menu.Items, "끝내기", delegate
			{
				ExitThread();
			});
			// Check marks and status text are recomputed each time the menu opens, so the toggles
			// themselves only save.
			menu.Opening += delegate
			{
				RefreshMenu();
			};
			RefreshMenu();
		}

		private void RefreshMenu()
		{
			double idle = (options.IdleSeconds > 0.0) ? options.IdleSeconds : settings.WaitMinutes * 60.0;
			// Status priority is: playing, then previewing, then the gate text. ReadGate(false)
			// shows the plain settings without the preview's relaxations.
			statusItem.Text = ((playThread != null) ? "방금까지 놀고 있었어요" : (rule.Previewing(Now) ? "손을 떼면 3초 뒤에 놀아요" : Gates.Say(ReadGate(false), idle)));
			todayItem.Text = settings.Today(DateTime.Today);
			for (int i = 0; i < waitItems.Length; i++)
			{
				waitItems[i].Checked = settings.WaitMinutes == Settings.WaitChoices[i];
			}
			batteryItem.Checked = settings.PlayOnBattery;
			hiddenItem.Checked = settings.PlayHidden;
			restItem.Checked = !settings.Enabled;
			autostartItem.Checked = Autostart.IsEnabled(exe);
		}

		/// <summary>
		/// The timer stops first so no new play starts. The session is asked to stop, and the play
		/// thread gets up to 4 s to finish before the power notification and tray icon are
		/// released.
		/// </summary>
		protected override void ExitThreadCore()
		{
			timer.Stop();
			Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
			PlaySession playSession = session;
			Thread thread = playThread;
			if (playSession != null)
			{
				playSession.StopNow = true;
			}
			if (thread != null && thread.IsAlive)
			{
				thread.Join(4000);
			}
			if (powerHandle != IntPtr.Zero)
			{
				Native.UnregisterPowerSettingNotification(powerHandle);
				powerHandle = IntPtr.Zero;
			}
			tray.Visible = false;
			base.ExitThreadCore();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				timer.Dispose();
				tray.Dispose();
				menu.Dispose();
				hub.Dispose();
				if (iconHandle != IntPtr.Zero)
				{
					Native.DestroyIcon(iconHandle);
					iconHandle = IntPtr.Zero;
				}
			}
			base.Dispose(disposing);
		}
	}
}
namespace WindowRecess {
    public enum Role
    {
        Skip,
        Prop,
        Actor
    }

    public enum Scene
    {
        Meeting,
        LineDance,
        Train,
        Ring
    }

    /// <summary>
    /// ReadGate returns Busy when the gate file exists. Tick passes Open while the user is active.
    /// </summary>
    public enum Gate
    {
        Open,
        Disabled,
        Locked,
        Busy,
        Watching,
        Battery,
        DisplayOff
    }

    /// <summary>
    /// Error marks a session that threw or a thread that failed to start. Only Input and Tired are
    /// counted in settings.
    /// </summary>
    public enum EndReason
    {
        Input,
        Tired,
        Changed,
        Gate,
        Nothing,
        Stopped,
        Early,
        Error
    }

    public enum EvidenceKind
    {
        Tilt,
        Offside,
        Late,
        Twitch
    }

    /// <summary>
    /// Chosen in TrayApp's constructor: file-based when an input file is given, system input
    /// otherwise. Stamp is read before IdleSeconds, and IdleSeconds is compared with the rule's
    /// wait in seconds.
    /// </summary>
    public interface IInputClock
    {
        long Stamp { get; }

        double IdleSeconds { get; }
    }
}
