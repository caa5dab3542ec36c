/*
 * Runs a single-instance tray application that samples CPU, memory, disk and network usage on a
 * timer and paints the figures as coloured text in a click-through window sitting on the taskbar.
 * MonitorApp owns the timer, the tray menu and the shared Settings object. Each tick it asks
 * Metrics to sample, turns the samples into coloured segments, and hands them to OverlayForm to
 * measure, place and draw. Metrics keeps previous counter readings between ticks, so CPU load and
 * network rates come from differences of consecutive samples. Most menu actions change Settings,
 * save it and run a tick at once, so the overlay shows the change without waiting for the timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TaskbarObvofen
{
    /// <summary>
    /// Entry point; runs the message loop on an STA thread, which Windows Forms expects.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Single-instance guard: a second copy just exits silently.
            bool created;
            // The Local\ prefix scopes the mutex to the current logon session, so each signed-in
            // user can run one copy; the using block keeps it owned until Application.Run returns.
            using (var mutex = new Mutex(true, @"Local\TaskbarObvofen_SingleInstance", out created))
            {
                if (!created) return;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Blocks until ExitThread is called from the Exit menu item, which runs the
                // cleanup in ExitThreadCore.
                Application.Run(new MonitorApp());
            }
        }
    }

    /// <summary>
    /// Tray icon + right-click menu + the 1-2 second update timer.
    /// One overlay window, one timer. Nothing else runs.
    /// </summary>
    sealed class MonitorApp : ApplicationContext
    {
        readonly Metrics _metrics = new Metrics();
        readonly OverlayForm _overlay = new OverlayForm();
        readonly NotifyIcon _tray = new NotifyIcon();
        readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Loaded once in the constructor and shared by reference: menu handlers change it, and
        /// ticks read it through Metrics and OverlayForm.
        /// </summary>
        readonly Settings _settings;

        /// <summary>
        /// Order matters: the font must exist before the first Present measures text, and the
        /// manual OnTick at the end paints the overlay at once instead of leaving it blank for a
        /// full interval.
        /// </summary>
        public MonitorApp()
        {
            _settings = Settings.Load();
            _overlay.SetFontSize(_settings.FontSize);
            _overlay.Show();

            _tray.Icon = MakeIcon();
            _tray.Text = "TaskbarObvofen - Jane Roe / PelvoVel";
            _tray.ContextMenuStrip = BuildMenu();
            _tray.Visible = true;

            _timer.Interval = _settings.IntervalMs;
            _timer.Tick += OnTick;
            _timer.Start();

            OnTick(null, EventArgs.Empty);
        }

        /// <summary>
        /// Called by the timer and directly by the constructor and SaveAndRefresh; sender and e are
        /// not used, so passing null works.
        /// </summary>
        void OnTick(object sender, EventArgs e)
        {
            // Hide while the user is busy, running a full-screen Direct3D app or
            // presenting, so the overlay doesn't cover a slide or a full-screen
            // video even though the taskbar stays visible.
            int qstate;
            // If the query fails the overlay keeps updating; only a successful answer in one of
            // the three listed states hides it, and a later tick in a normal state shows it again
            // through Present.
            if (Native.SHQueryUserNotificationState(out qstate) == Native.S_OK)
            {
                if (qstate == (int)Native.QUERY_USER_NOTIFICATION_STATE.QUNS_BUSY ||
                    qstate == (int)Native.QUERY_USER_NOTIFICATION_STATE.QUNS_RUNNING_D3D_FULL_SCREEN ||
                    qstate == (int)Native.QUERY_USER_NOTIFICATION_STATE.QUNS_PRESENTATION_MODE)
                {
                    _overlay.HideOverlay();
                    return;
                }
            }

            // Sampling must come before BuildSegments, which reads the fields Sample just updated.
            _metrics.Sample(_settings);
            _overlay.Present(_metrics.BuildSegments(_settings), _settings.Palette, _settings.OffsetX);
        }

        // --- Menu -------------------------------------------------------------

        ToolStripMenuItem _miCpu, _miRam, _miDisk, _miNet, _miAutoStart;
        /// <summary>
        /// Kept so RefreshChecks can move the check mark when a font size or interval is picked.
        /// </summary>
        ToolStripMenuItem[] _fontItems;
        ToolStripMenuItem[] _intervalItems;
        /// <summary>
        /// Menu choices; a value loaded from the file that is not in these lists, such as a 13 pt
        /// font, leaves every item in its submenu unchecked.
        /// </summary>
        static readonly int[] FontSizes = { 8, 9, 10, 11, 12, 14 };
        static readonly int[] Intervals = { 1000, 2000 };

        /// <summary>
        /// Builds the tray menu once; the toggles and submenu items capture the settings they
        /// change in closures and write back through Settings before saving.
        /// </summary>
        ContextMenuStrip BuildMenu()
        {
            var menu = new ContextMenuStrip();

            var header = new ToolStripMenuItem("TaskbarObvofen  •  Free by Jane Roe / PelvoVel");
            header.Enabled = false;
            menu.Items.Add(header);
            menu.Items.Add(new ToolStripSeparator());

            _miCpu  = AddToggle(menu, "CPU",     _settings.ShowCpu,  delegate (bool v) { _settings.ShowCpu  = v; });
            _miRam  = AddToggle(menu, "RAM",     _settings.ShowRam,  delegate (bool v) { _settings.ShowRam  = v; });
            _miDisk = AddToggle(menu, "Disk",    _settings.ShowDisk, delegate (bool v) { _settings.ShowDisk = v; });
            _miNet  = AddToggle(menu, "Network", _settings.ShowNet,  delegate (bool v) { _settings.ShowNet  = v; });

            menu.Items.Add(new ToolStripSeparator());

            var sizeMenu = new ToolStripMenuItem("Font size");
            _fontItems = new ToolStripMenuItem[FontSizes.Length];
            for (int i = 0; i < FontSizes.Length; i++)
            {
                // Copying the loop value into a fresh local gives each click handler its own size;
                // capturing i would make every handler read the value i holds after the loop ends.
                int size = FontSizes[i];
                var it = new ToolStripMenuItem(size + " pt");
                it.Checked = (size == _settings.FontSize);
                // The font goes to the overlay right away; SetFontSize clears the cached signature
                // so the following tick redraws even if the text is unchanged.
                it.Click += delegate {
                    _settings.FontSize = size;
                    _overlay.SetFontSize(size);
                    RefreshChecks();
                    SaveAndRefresh();
                };
                _fontItems[i] = it;
                sizeMenu.DropDownItems.Add(it);
            }
            menu.Items.Add(sizeMenu);

            var speedMenu = new ToolStripMenuItem("Update every");
            _intervalItems = new ToolStripMenuItem[Intervals.Length];
            for (int i = 0; i < Intervals.Length; i++)
            {
                int ms = Intervals[i];
                // Labels come out as "1 second" and "2 seconds".
                var it = new ToolStripMenuItem((ms / 1000) + (ms == 1000 ? " second" : " seconds"));
                it.Checked = (ms == _settings.IntervalMs);
                it.Click += delegate {
                    _settings.IntervalMs = ms;
                    _timer.Interval = ms;
                    RefreshChecks();
                    SaveAndRefresh();
                };
                _intervalItems[i] = it;
                speedMenu.DropDownItems.Add(it);
            }
            menu.Items.Add(speedMenu);

            var mvLeft = new ToolStripMenuItem("Move left");
            // A larger OffsetX moves the overlay further from the notification area, left on a
            // horizontal taskbar and up on a vertical one, in 10 px steps capped at 2000; Move
            // right lowers it to no less than -400.
            mvLeft.Click += delegate { _settings.OffsetX = Math.Min(2000, _settings.OffsetX + 10); SaveAndRefresh(); };
            menu.Items.Add(mvLeft);
            var mvRight = new ToolStripMenuItem("Move right");
            mvRight.Click += delegate { _settings.OffsetX = Math.Max(-400, _settings.OffsetX - 10); SaveAndRefresh(); };
            menu.Items.Add(mvRight);

            menu.Items.Add(new ToolStripSeparator());

            _miAutoStart = new ToolStripMenuItem("Start with Windows");
            _miAutoStart.Checked = Settings.GetAutoStart();
            // The new state is the opposite of the current check; reading the registry back
            // afterwards makes the check show what was actually stored, since SetAutoStart
            // swallows its own errors.
            _miAutoStart.Click += delegate {
                Settings.SetAutoStart(!_miAutoStart.Checked);
                _miAutoStart.Checked = Settings.GetAutoStart(); // re-read to confirm
            };
            menu.Items.Add(_miAutoStart);

            var exit = new ToolStripMenuItem("Exit");
            exit.Click += delegate { ExitThread(); };
            menu.Items.Add(exit);

            return menu;
        }

        /// <summary>
        /// The check is flipped by hand before the setter runs, so the setter always receives the
        /// new state before the settings are saved and redrawn.
        /// </summary>
        ToolStripMenuItem AddToggle(ContextMenuStrip menu, string text, bool initial, BoolSetter set)
        {
            var item = new ToolStripMenuItem(text);
            item.Checked = initial;
            item.Click += delegate {
                item.Checked = !item.Checked;
                set(item.Checked);
                SaveAndRefresh();
            };
            menu.Items.Add(item);
            return item;
        }

        delegate void BoolSetter(bool value);

        /// <summary>
        /// Makes the font and interval submenus behave like radio groups by checking only the item
        /// that matches the current setting.
        /// </summary>
        void RefreshChecks()
        {
            for (int i = 0; i < FontSizes.Length; i++)
                _fontItems[i].Checked = (FontSizes[i] == _settings.FontSize);
            for (int i = 0; i < Intervals.Length; i++)
                _intervalItems[i].Checked = (Intervals[i] == _settings.IntervalMs);
        }

        /// <summary>
        /// Menu changes go through here: persist first, then tick at once so the overlay reflects
        /// the change. The extra tick also samples early, shortening the span the next CPU and
        /// network deltas cover.
        /// </summary>
        void SaveAndRefresh()
        {
            _settings.Save();
            OnTick(null, EventArgs.Empty); // apply the change immediately
        }

        /// <summary>Tiny tray icon: dark square with three green bars.</summary>
        static Icon MakeIcon()
        {
            using (var bmp = new Bitmap(16, 16, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                using (Brush bg = new SolidBrush(Color.FromArgb(0x1E,0x1E,0x1E)))
                using (Brush ok = new SolidBrush(Color.FromArgb(0x00,0xE6,0x76)))
                {
                    g.SmoothingMode = SmoothingMode.None;
                    g.FillRectangle(bg, 0, 0, 16, 16);
                    g.FillRectangle(ok, 2, 8, 3, 6);
                    g.FillRectangle(ok, 6, 3, 3, 11);
                    g.FillRectangle(ok, 10, 6, 3, 8);
                }
                // GetHicon creates a native icon handle that must be freed with DestroyIcon, and
                // an Icon from FromHandle does not own it, so a clone is returned and the handle
                // destroyed in finally to avoid leaking one handle per call.
                IntPtr h = bmp.GetHicon();
                try { return (Icon)Icon.FromHandle(h).Clone(); }
                finally { Native.DestroyIcon(h); }
            }
        }

        /// <summary>
        /// Teardown order: stop the timer first so no tick touches disposed objects, hide the tray
        /// icon before disposing it so it leaves the notification area at once, then release the
        /// overlay and the disk counter.
        /// </summary>
        protected override void ExitThreadCore()
        {
            _timer.Stop();
            _timer.Dispose();
            _tray.Visible = false;
            _tray.Dispose();
            _overlay.Close();
            _overlay.Dispose();
            _metrics.Dispose();
            base.ExitThreadCore();
        }
    }

    /// <summary>
    /// The always-present taskbar text. Separate segments per metric so the
    /// numbers can light up green/yellow/orange independently.
    /// </summary>
    sealed class OverlayForm : Form
    {
        const int WS_EX_TOPMOST = 0x00000008;
        const int WS_EX_TRANSPARENT = 0x00000020;
        const int WS_EX_TOOLWINDOW = 0x00000080;
        const int WS_EX_LAYERED = 0x00080000;
        const int WS_EX_NOACTIVATE = 0x08000000;

        const int PadX = 4; // text inset inside the bitmap
        const int PadY = 1;

        Font _font;
        readonly Graphics _probe;
        /// <summary>
        /// A 1x1 bitmap backs a reusable Graphics used only for measuring text, so Present does not
        /// create a Graphics each tick.
        /// </summary>
        readonly Bitmap _probeBitmap = new Bitmap(1, 1);
        readonly StringFormat _format;

        /// <summary>
        /// Last drawn text-and-level signature, position and size; Present redraws only when one
        /// differs, and setting _lastText to null forces a redraw.
        /// </summary>
        string _lastText;
        Point _lastPos;
        Size _lastSize;
        /// <summary>
        /// Starts true because the form is shown at startup; HideOverlay and Present use it to
        /// avoid repeated ShowWindow calls.
        /// </summary>
        bool _shown = true;

        public OverlayForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Parks the window off-screen until the first Render positions it through
            // UpdateLayeredWindow.
            Location = new Point(-32000, -32000);
            Size = new Size(1, 1);

            _probe = Graphics.FromImage(_probeBitmap);
            _probe.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            _format = new StringFormat(StringFormat.GenericTypographic);
            // Keep trailing spaces: they are the gaps between segments, and
            // dropping them shifts every segment after a colour change.
            _format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // TRANSPARENT together with LAYERED lets mouse clicks fall through to the taskbar,
                // NOACTIVATE keeps focus where it is, and TOOLWINDOW keeps the window out of
                // Alt+Tab.
                p.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT |
                             WS_EX_TOPMOST   | WS_EX_LAYERED;
                return p;
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        public void SetFontSize(int points)
        {
            // Convert points to pixels at the screen DPI.
            float dpi;
            // The DPI is read from a screen Graphics on each call, so a size picked after a DPI
            // change uses the new value.
            using (Graphics probe = Graphics.FromHwnd(IntPtr.Zero))
                dpi = probe.DpiX;
            var old = _font;
            // Consolas is monospaced, which Render relies on when it spaces segments by a fixed
            // character width. Example: 10 pt at 96 DPI gives 10 * 96 / 72 ≈ 13.33 px.
            _font = new Font("Consolas", points * dpi / 72f, FontStyle.Bold, GraphicsUnit.Pixel);
            // The old font is disposed only after the new one is assigned, so _font never refers
            // to a disposed object.
            if (old != null) old.Dispose();
            _lastText = null; // force repaint with the new font
        }

        public void HideOverlay()
        {
            // The early return stops repeated hidden ticks from calling ShowWindow each time.
            if (!_shown) return;
            Native.ShowWindow(Handle, Native.SW_HIDE);
            _shown = false;
        }

        /// <summary>
        /// Push a frame. Skips GDI work entirely when nothing changed, so a
        /// 1-2 second timer is almost free.
        /// </summary>
        public void Present(List<Metrics.Segment> segments, Color[] palette, int offsetX)
        {
            // Builds the full string plus a parallel string holding one digit per character for
            // that character's colour level; "CPU " followed by " 84%" at level 2 gives the level
            // string "00002222".
            var sb = new StringBuilder(64);
            var lv = new StringBuilder(64);
            for (int i = 0; i < segments.Count; i++)
            {
                sb.Append(segments[i].Text);
                lv.Append((char)('0' + segments[i].Level), segments[i].Text.Length);
            }

            string full = sb.ToString();
            // Empty text, with every metric switched off, hides the window instead of drawing a
            // zero-width bitmap.
            if (full.Length == 0) { HideOverlay(); return; }

            // Level signature makes colour-only changes repaint even when the
            // digits (and therefore the text) are unchanged.
            string sig = full + "|" + lv.ToString();
            // Measured with the typographic format and a 4096 px layout width, so trailing spaces
            // count and nothing wraps; the bitmap adds PadX on both sides and 2 px of height.
            SizeF measured = _probe.MeasureString(full, _font, 4096, _format);
            int w = (int)Math.Ceiling(measured.Width) + 2 * PadX;
            int h = (int)Math.Ceiling(measured.Height) + 2;
            var size = new Size(w, h);
            // Position is recomputed every frame, so a taskbar that moves or resizes is followed
            // within one tick.
            var pos = Place(size, offsetX);

            // Coming back from hidden clears the cache so the frame is redrawn, since the content
            // may have changed while hidden.
            if (!_shown)
            {
                Native.ShowWindow(Handle, Native.SW_SHOWNOACTIVATE);
                _shown = true;
                _lastText = null;
            }

            // Any change in text, colour level, position or size triggers a full redraw; otherwise
            // only the z-order call below runs.
            if (sig != _lastText || pos != _lastPos || size != _lastSize)
            {
                // Average cell width is the measured width divided by the character count, which
                // holds because the font is monospaced. Example: 18 characters measuring 144 px
                // give 8 px per cell.
                Render(segments, palette, measured.Width / full.Length, pos, size);
                _lastText = sig;
                _lastPos = pos;
                _lastSize = size;
            }

            // Re-assert topmost without activating. Cheap: z-order only.
            Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        }

        /// <summary>
        /// Draws every segment into a 32-bit ARGB bitmap and pushes it to the layered window in one
        /// UpdateLayeredWindow call, which also sets the window's position and size.
        /// </summary>
        void Render(List<Metrics.Segment> segments, Color[] palette, float charWidth, Point pos, Size size)
        {
            using (var bmp = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // Starts fully transparent so only the glyphs and their shadow carry alpha and
                    // the taskbar shows through everywhere else.
                    g.Clear(Color.Transparent);
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                    // Cell-based X positions: each segment starts at exactly
                    // charWidth times the number of characters before it, so
                    // the colour boundaries line up with the measured text.
                    // A 1 px shadow toward the bottom-right keeps the light
                    // text readable over bright wallpapers.
                    using (Brush shade = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
                    {
                        float x = PadX;
                        foreach (Metrics.Segment seg in segments)
                        {
                            // Segment.Level indexes the palette directly; NextLevel only produces
                            // 0 to 2, matching the three palette entries.
                            using (Brush b = new SolidBrush(palette[seg.Level]))
                            {
                                g.DrawString(seg.Text, _font, shade, x + 1f, PadY + 1f, _format);
                                g.DrawString(seg.Text, _font, b, x, PadY, _format);
                            }
                            // Advances by whole cells instead of measuring each segment: with 8 px
                            // cells, a segment after "CPU  42%  " (10 characters) starts at PadX +
                            // 80.
                            x += charWidth * seg.Text.Length;
                        }
                    }
                }

                // The screen DC, memory DC and HBITMAP are native GDI objects and are released in
                // the finally block.
                IntPtr screen = Native.GetDC(IntPtr.Zero);
                IntPtr mem = Native.CreateCompatibleDC(screen);
                IntPtr hBitmap = bmp.GetHbitmap(Color.FromArgb(0));
                IntPtr old = Native.SelectObject(mem, hBitmap);
                try
                {
                    var pt = new Native.POINT { X = pos.X, Y = pos.Y };
                    var sz = new Native.SIZE { CX = size.Width, CY = size.Height };
                    var src = new Native.POINT { X = 0, Y = 0 };
                    var blend = new Native.BLENDFUNCTION {
                        BlendOp = Native.AC_SRC_OVER,
                        BlendFlags = 0,
                        SourceConstantAlpha = 255,
                        AlphaFormat = Native.AC_SRC_ALPHA   // per-pixel alpha
                    };
                    Native.UpdateLayeredWindow(Handle, screen, ref pt, ref sz, mem,
                                               ref src, 0, ref blend, Native.ULW_ALPHA);
                }
                finally
                {
                    // The previous bitmap is selected back into the memory DC before hBitmap is
                    // deleted, since a GDI object should not be deleted while selected into a DC;
                    // the DCs are released last.
                    Native.SelectObject(mem, old);
                    Native.DeleteObject(hBitmap);
                    Native.DeleteDC(mem);
                    Native.ReleaseDC(IntPtr.Zero, screen);
                }
            }
        }

        /// <summary>
        /// Sit on the taskbar itself, immediately left of the notification
        /// area. If the taskbar window cannot be found we fall back to the
        /// bottom-right corner of the primary screen.
        /// </summary>
        static Point Place(Size size, int offsetX)
        {
            Native.RECT bar;
            // Shell_TrayWnd is the taskbar window class, and TrayNotifyWnd is its
            // notification-area child.
            IntPtr shellTray = Native.FindWindow("Shell_TrayWnd", null);
            if (shellTray == IntPtr.Zero || !Native.GetWindowRect(shellTray, out bar))
            {
                // Not explorer.exe's shell. Bottom-right of the primary screen
                // is a safe, always-visible home.
                Rectangle bounds = Screen.PrimaryScreen.Bounds;
                // Example: on a 1920x1080 screen with 150x20 text and offsetX 0, the overlay lands
                // at (1920 - 150 - 200, 1080 - 20 - 8) = (1570, 1052).
                return new Point(bounds.Right - size.Width - 200 - offsetX,
                                 bounds.Bottom - size.Height - 8);
            }

            Native.RECT notify = new Native.RECT();
            IntPtr trayNotify = Native.FindWindowEx(shellTray, IntPtr.Zero, "TrayNotifyWnd", null);
            bool haveNotify = (trayNotify != IntPtr.Zero &&
                               Native.GetWindowRect(trayNotify, out notify));

            // Without a notification-area rectangle, the anchor is taken 150 px in from the bar's
            // right and bottom edges.
            if (!haveNotify)
                notify = new Native.RECT { Left = bar.Right - 150, Top = bar.Bottom - 150 };

            int barW = bar.Right - bar.Left;
            int barH = bar.Bottom - bar.Top;

            // A bar at least as wide as it is tall is treated as horizontal.
            if (barW >= barH)
            {
                // Horizontal bar. Slot the text in immediately to the left
                // of the notification area.
                int x = notify.Left - size.Width - offsetX - 4;
                int y = bar.Top + (barH - size.Height) / 2;
                // Example: notification area Left 1700, text width 150, offsetX 0 gives x = 1700 -
                // 150 - 0 - 4 = 1546; Math.Max keeps a large offset from pushing the text past the
                // bar's left edge, and y centres it in the bar height.
                return new Point(Math.Max(bar.Left, x), y);
            }
            else
            {
                // Vertical bar on the left or right edge. Centre the text
                // horizontally and place it above the notification area.
                int x = Math.Max(bar.Left, bar.Left + (barW - size.Width) / 2);
                // On a vertical bar OffsetX moves the text upward as it grows, and Math.Max stops
                // it at the bar's top.
                int y = notify.Top - size.Height - offsetX - 4;
                return new Point(x, Math.Max(bar.Top, y));
            }
        }

        /// <summary>
        /// Releases the measuring objects and the current font before the base Form disposes the
        /// window.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_font != null) _font.Dispose();
                _probe.Dispose();
                _probeBitmap.Dispose();
                _format.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Cheap, flicker-free sampling. No timers of their own - the app ticks
    /// this once per update interval and nothing else runs between ticks.
    /// </summary>
    sealed class Metrics : IDisposable
    {
        /// <summary>
        /// Only Disk starts at -1; Cpu and Ram start at 0, and each keeps its last value when a
        /// native call fails.
        /// </summary>
        public int Cpu, Ram, Disk = -1;   // percent 0-100; Disk unknown = -1
        public double RxBps, TxBps;       // network bytes per second

        /// <summary>
        /// Cumulative GetSystemTimes values from the previous sample; CPU load comes from their
        /// differences.
        /// </summary>
        long _prevIdle, _prevKernel, _prevUser;
        bool _hasCpuBaseline;

        PerformanceCounter _diskCounter;
        /// <summary>
        /// Once set, disk sampling stops for the life of the process and Disk stays at -1.
        /// </summary>
        bool _diskFailed;

        /// <summary>
        /// Watched interfaces and their last byte counters, index-aligned with each other.
        /// </summary>
        NetworkInterface[] _nics = new NetworkInterface[0];
        long[] _prevRx = new long[0], _prevTx = new long[0];
        bool   _hasNetBaseline;
        const int NicRefreshTicks = 30;
        const long Wrap32 = 1L << 32; // IPv4 interface stat counters are 32-bit
        const int Hysteresis = 3;
        /// <summary>
        /// Starts at int.MaxValue so the first SampleNet builds the interface list; afterwards it
        /// is rebuilt every NicRefreshTicks network samples, about once a minute at a 2 s interval.
        /// </summary>
        int _nicAge = int.MaxValue;

        /// <summary>
        /// Measures real time between network samples, so rates stay right when extra ticks from
        /// menu actions shorten the gap.
        /// </summary>
        readonly Stopwatch _netClock = new Stopwatch();
        readonly Native.MEMORYSTATUSEX _mem = new Native.MEMORYSTATUSEX();

        public void Sample(Settings s)
        {
            if (s.ShowCpu)  SampleCpu();
            if (s.ShowRam)  SampleRam();
            if (s.ShowDisk) SampleDisk();
            // Turning network off drops the baseline, so after it is turned back on the first
            // sample only records counters instead of averaging bytes over the whole hidden
            // period.
            if (s.ShowNet)  SampleNet();
            else _hasNetBaseline = false;
        }

        void SampleCpu()
        {
            long idle, kernel, user;
            // On failure both Cpu and the baseline stay as they were.
            if (!Native.GetSystemTimes(out idle, out kernel, out user)) return;

            if (_hasCpuBaseline)
            {
                long dIdle = idle - _prevIdle;
                // Kernel time from GetSystemTimes includes idle time, so busy time is the total
                // minus idle; a zero or negative total leaves Cpu unchanged.
                long dTotal = (kernel - _prevKernel) + (user - _prevUser);
                if (dTotal > 0)
                {
                    // Example: deltas idle 300, kernel 500, user 200 give a total of 700 and (700
                    // - 300) * 100 / 700 ≈ 57%.
                    int pct = (int)Math.Round((dTotal - dIdle) * 100.0 / dTotal);
                    Cpu = Math.Max(0, Math.Min(100, pct));
                }
            }
            _prevIdle = idle; _prevKernel = kernel; _prevUser = user;
            _hasCpuBaseline = true;
        }

        void SampleRam()
        {
            // dwMemoryLoad is the 0-100 percentage of physical memory in use; on failure Ram keeps
            // its last value.
            if (Native.GlobalMemoryStatusEx(_mem))
                Ram = (int)_mem.dwMemoryLoad;
        }

        void SampleDisk()
        {
            if (_diskFailed) { Disk = -1; return; }
            try
            {
                // The counter is created on the first shown disk sample, and that sample reports
                // 0.
                if (_diskCounter == null)
                {
                    _diskCounter = new PerformanceCounter("PhysicalDisk", "% Idle Time", "_Total", true);
                    _diskCounter.NextValue(); // discard the always-zero first sample
                    Disk = 0;
                    return;
                }
                // Busy percentage is 100 minus idle, rounded and clamped to 0-100; idle 37.6 gives
                // 62.
                int pct = (int)Math.Round(100.0 - _diskCounter.NextValue());
                Disk = Math.Max(0, Math.Min(100, pct));
            }
            catch (Exception)
            {
                // Counter not available. Show a placeholder and stop
                // retrying - never crash the app over one missing counter.
                _diskFailed = true;
                Disk = -1;
                if (_diskCounter != null) { _diskCounter.Dispose(); _diskCounter = null; }
            }
        }

        /// <summary>
        /// Replaces the interface list only when the set of qualifying adapters changed, so rate
        /// baselines survive the periodic refresh.
        /// </summary>
        void RefreshNics()
        {
            NetworkInterface[] all;
            // If enumeration throws, the old list is kept and the age reset, so the next attempt
            // waits another NicRefreshTicks samples.
            try { all = NetworkInterface.GetAllNetworkInterfaces(); }
            catch (Exception) { _nicAge = 0; return; }

            var list = new List<NetworkInterface>();
            foreach (NetworkInterface n in all)
            {
                // Only adapters that are up, not loopback or tunnel, and support IPv4 are kept,
                // since rates come from their IPv4 statistics.
                if (n.OperationalStatus != OperationalStatus.Up) continue;
                if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                if (!n.Supports(NetworkInterfaceComponent.IPv4)) continue;
                list.Add(n);
            }

            _nicAge = 0;
            // Comparison is by Id in enumeration order, so the same adapters listed in a different
            // order also count as a change.
            bool same = (list.Count == _nics.Length);
            for (int i = 0; same && i < list.Count; i++)
                same = (list[i].Id == _nics[i].Id);
            if (same) return;

            _nics = list.ToArray();
            _prevRx = new long[_nics.Length];
            _prevTx = new long[_nics.Length];
            // New arrays and a cleared baseline make the rest of this sample record counters and
            // report zero rates instead of subtracting counters of different adapters.
            _hasNetBaseline = false;
        }

        void SampleNet()
        {
            if (_nicAge >= NicRefreshTicks) RefreshNics();
            _nicAge++;

            // Elapsed is read before the counter loop; on the very first call the stopwatch has
            // never run and reads 0.
            double elapsed = _netClock.Elapsed.TotalSeconds;
            long dRx = 0, dTx = 0;

            for (int i = 0; i < _nics.Length; i++)
            {
                IPv4InterfaceStatistics st;
                long rx, tx;
                // An adapter that fails to report is skipped for this sample; its previous
                // counters stay, so its next delta spans two intervals.
                try
                {
                    st = _nics[i].GetIPv4Statistics();
                    rx = st.BytesReceived;
                    tx = st.BytesSent;
                }
                catch (Exception) { continue; }

                if (_hasNetBaseline)
                {
                    long d;
                    // A negative difference is taken as a counter wrap. Example: previous
                    // 4294967000 and current 200 give 200 - 4294967000 + 4294967296 = 496 bytes.
                    d = rx - _prevRx[i]; if (d < 0) d += Wrap32; dRx += d;
                    d = tx - _prevTx[i]; if (d < 0) d += Wrap32; dTx += d;
                }
                _prevRx[i] = rx; _prevTx[i] = tx;
            }

            // Rates need a baseline and more than 50 ms elapsed, otherwise both read 0. Example:
            // 2,000,000 bytes over 2.0 s gives 1,000,000 B/s.
            if (_hasNetBaseline && elapsed > 0.05)
            {
                RxBps = dRx / elapsed;
                TxBps = dTx / elapsed;
            }
            else { RxBps = 0; TxBps = 0; }

            // Restarting the stopwatch here makes the next elapsed value cover exactly the time
            // until the next sample.
            _hasNetBaseline = true;
            _netClock.Reset();
            _netClock.Start();
        }

        /// <summary>
        /// One coloured run of the overlay text.
        /// </summary>
        public struct Segment { public string Text; public int Level; }

        /// <summary>
        /// Per-metric colour levels carried between ticks for hysteresis; a hidden metric's level
        /// is not updated while it is hidden.
        /// </summary>
        int _cpuLevel, _ramLevel, _diskLevel;

        /// <summary>
        /// Builds label and value pairs joined by two-space gaps, for example "CPU  42%  RAM  63%
        /// DSK   5%  ↓ 1.5K ↑ 320B"; only the percentage parts get non-zero levels.
        /// </summary>
        public List<Segment> BuildSegments(Settings s)
        {
            var list = new List<Segment>(12);
            if (s.ShowCpu) { _cpuLevel  = NextLevel(_cpuLevel,  Cpu,  s); AddUsage(list, "CPU ", Pct(Cpu),  _cpuLevel); }
            if (s.ShowRam) { _ramLevel  = NextLevel(_ramLevel,  Ram,  s); AddUsage(list, "RAM ", Pct(Ram),  _ramLevel); }
            if (s.ShowDisk){ _diskLevel = NextLevel(_diskLevel, Disk, s); AddUsage(list, "DSK ", Pct(Disk), _diskLevel); }
            // The network text is always level 0 and needs its own separator call, since AddUsage
            // adds one only for usage pairs.
            if (s.ShowNet) AddSeparator(list);
            if (s.ShowNet) list.Add(new Segment { Text = "↓" + Speed(RxBps) + " ↑" + Speed(TxBps), Level = 0 });
            return list;
        }

        static void AddSeparator(List<Segment> list)
        {
            // No separator before the first segment, so the text never starts with a gap.
            if (list.Count > 0) list.Add(new Segment { Text = "  ", Level = 0 });
        }

        static void AddUsage(List<Segment> list, string label, string pct, int level)
        {
            AddSeparator(list);
            list.Add(new Segment { Text = label, Level = 0 });         // "CPU "
            list.Add(new Segment { Text = pct,       Level = level }); // "84%" - coloured
        }

        /// <summary>
        /// Levels rise as soon as a threshold is reached but fall only once the value drops more
        /// than Hysteresis points below it. With Warn 60 and Crit 85 at level 2, a reading of 83
        /// stays orange (83 &gt;= 82), 81 drops to yellow, and 55 falls straight to green.
        /// </summary>
        static int NextLevel(int current, int value, Settings s)
        {
            if (value < 0) return 0; // unknown always reads green
            int raw = value >= s.CritPercent ? 2 : (value >= s.WarnPercent ? 1 : 0);
            if (raw >= current) return raw;           // going up: react immediately
            int back = value >= s.CritPercent - Hysteresis ? 2 : (value >= s.WarnPercent - Hysteresis ? 1 : 0);
            return Math.Min(current, back);           // going down: 3% hysteresis
        }

        static string Pct(int v)
        {
            // A fixed four-character width keeps later segments from shifting: 7 gives "  7%", 100
            // gives "100%", and unknown gives " --%".
            return v < 0 ? " --%" : v.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(3) + "%";
        }

        /// <summary>
        /// Formats bytes per second in 1024-based units, one decimal below 10 and whole numbers
        /// from 10 up, padded to five characters. Examples: 320 gives " 320B", 1536 gives " 1.5K",
        /// 1,000,000 gives " 976K".
        /// </summary>
        static string Speed(double bps)
        {
            string text;
            if (bps < 1024)
            {
                text = ((int)bps).ToString(System.Globalization.CultureInfo.InvariantCulture) + "B";
            }
            else
            {
                double v = bps / 1024.0;
                string unit = "K";
                if (v >= 1024) { v /= 1024; unit = "M"; }
                if (v >= 1024) { v /= 1024; unit = "G"; }
                text = (v < 10 ? v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                              : ((int)v).ToString(System.Globalization.CultureInfo.InvariantCulture)) + unit;
            }
            return text.PadLeft(5);
        }

        public void Dispose()
        {
            // The field is cleared after disposing, so a second call does nothing.
            if (_diskCounter != null) { _diskCounter.Dispose(); _diskCounter = null; }
        }
    }
}
