/*
 * Drives a live MonitorApp end to end through reflection: it reads private fields of the app and
 * its overlay, invokes the private OnTick handler, and clicks tray menu items found by their text.
 * Each test calls Start, which ends any earlier app, resets the settings folder with optional ini
 * text and constructs a new MonitorApp, whose constructor already draws the first frame. The
 * variables TASKBAR_RECT, NOTIFY_RECT, QUNS_FILE and FRAME_PNG start cleared, and individual tests
 * set them to feed in taskbar and notification rectangles, a notification state, and a file that
 * receives the drawn frame.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TaskbarObvofen.Tests
{
    /// <summary>
    /// The running program as Program joins it: MonitorApp with its overlay, metrics and tray
    /// menu, under Xvfb, with Windows' calls going to the stand-in in stubs/.
    /// </summary>
    public class AppTests : IDisposable
    {
        MonitorApp _app;

        public AppTests()
        {
            // xUnit creates a new instance for every test, so clearing the variables here stops a
            // value set by one test from reaching the next.
            foreach (string v in new[] { "TASKBAR_RECT", "NOTIFY_RECT", "QUNS_FILE", "FRAME_PNG" })
                Environment.SetEnvironmentVariable(v, null);
        }

        public void Dispose()
        {
            // ExitThread ends the app's context, so one test's tray icon and overlay do not linger
            // into the next test.
            if (_app != null) _app.ExitThread();
        }

        void Start(string ini = null)
        {
            // A test may call Start twice, so any app that is still running is ended first.
            Dispose();
            TempHome.Reset(ini);
            _app = new MonitorApp();
        }

        /// <summary>
        /// Looks up a private instance field by name. If the field is renamed, GetField returns
        /// null and the call throws a NullReferenceException.
        /// </summary>
        static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        OverlayForm Overlay { get { return Get<OverlayForm>(_app, "_overlay"); } }
        string Frame { get { return Get<string>(Overlay, "_lastText"); } }
        Point Pos { get { return Get<Point>(Overlay, "_lastPos"); } }
        Size FrameSize { get { return Get<Size>(Overlay, "_lastSize"); } }
        bool Shown { get { return Get<bool>(Overlay, "_shown"); } }

        /// <summary>
        /// Calling the handler directly, with a null sender, advances exactly one update without
        /// waiting for the timer.
        /// </summary>
        void Tick()
        {
            _app.GetType().GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(_app, new object[] { null, EventArgs.Empty });
        }

        /// <summary>
        /// Searches the top-level items and their direct submenus only, matching Text exactly;
        /// separators and other non-menu items fall out at the 'as' check. Unknown text throws an
        /// ArgumentException that carries the text.
        /// </summary>
        ToolStripMenuItem Item(string text)
        {
            foreach (ToolStripItem top in Get<NotifyIcon>(_app, "_tray").ContextMenuStrip.Items)
            {
                var mi = top as ToolStripMenuItem;
                if (mi == null) continue;
                if (mi.Text == text) return mi;
                foreach (ToolStripItem sub in mi.DropDownItems)
                    if (sub.Text == text) return (ToolStripMenuItem)sub;
            }
            throw new ArgumentException(text);
        }

        static string Saved { get { return File.ReadAllText(TempHome.Ini); } }

        [Fact]
        public void StartLoadsSettingsPutsTrayUpAndDrawsFirstFrameAtOnce()
        {
            // Settings are given as newline-separated key = value lines; UpdateEverySeconds 1 must
            // turn into an Interval of 1000 ms.
            Start("FontSize = 12\nUpdateEverySeconds = 1\nShowRam = false\n");
            Assert.True(Get<NotifyIcon>(_app, "_tray").Visible);
            var timer = Get<System.Windows.Forms.Timer>(_app, "_timer");
            Assert.True(timer.Enabled);
            Assert.Equal(1000, timer.Interval);
            Assert.True(Item("12 pt").Checked);
            Assert.False(Item("RAM").Checked);
            Assert.StartsWith("CPU ", Frame);
            Assert.DoesNotContain("RAM", Frame);
        }

        [Fact]
        public void SecondCopyExitsWhileTheFirstHoldsTheMutex()
        {
            // Holding the named mutex on this thread makes Main find a running instance. Main runs
            // on a background thread so that a copy that never returns cannot keep the process
            // alive, and Join gives up after 5000 ms.
            using (new Mutex(true, @"Local\TaskbarObvofen_SingleInstance"))
            {
                var main = new Thread(() => typeof(MonitorApp).Assembly.GetType("TaskbarObvofen.Program")
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null)) { IsBackground = true };
                main.Start();
                Assert.True(main.Join(5000), "a second copy kept running");
            }
        }

        [Fact]
        public void TickDrawsTheFiguresIntoTheFrame()
        {
            string png = Path.Combine(Path.GetTempPath(), "obvofen-frame-" + Guid.NewGuid() + ".png");
            Environment.SetEnvironmentVariable("FRAME_PNG", png);
            Start();
            try
            {
                // Percents are right-padded, the disk figure may be "--", and rates carry a unit
                // B, K, M or G with at most one decimal. After '|' the frame text holds one level
                // digit (0 to 2) per segment.
                Assert.Matches(@"^CPU +\d+%  RAM +\d+%  DSK +(\d+|--)%  ↓ *\d+(\.\d)?[BKMG] ↑ *\d+(\.\d)?[BKMG]\|0000(0|1|2){4}00", Frame);
                using (var bmp = new Bitmap(png))
                {
                    Assert.Equal(FrameSize, bmp.Size);
                    bool green = false;
                    // The scan stops at the first pixel exactly equal to #00E676, the Normal
                    // colour that Settings keeps by default.
                    for (int x = 0; x < bmp.Width && !green; x++)
                        for (int y = 0; y < bmp.Height && !green; y++)
                            green = bmp.GetPixel(x, y).ToArgb() == Color.FromArgb(0x00, 0xE6, 0x76).ToArgb();
                    Assert.True(green, "no text in the normal colour");
                }
            }
            finally { File.Delete(png); }
        }

        [Fact]
        public void PlacementFollowsTheTaskbarAndOffset()
        {
            Start("OffsetX = 20\n");
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            // With no taskbar rectangle, the frame is anchored to the screen's bottom-right
            // corner, 200 + OffsetX in from the right and 8 up from the bottom. For example, a
            // 1280x1024 screen and a 100x20 frame give x = 1280-100-200-20 = 960 and y = 1024-20-8
            // = 996.
            Assert.Equal(new Point(screen.Right - FrameSize.Width - 200 - 20, screen.Bottom - FrameSize.Height - 8), Pos);

            // A 40 px taskbar along the bottom: the frame sits OffsetX + 4 left of the
            // notification area and is centred vertically. With a 20 px frame, y = 984 + (40-20)/2
            // = 994.
            Environment.SetEnvironmentVariable("TASKBAR_RECT", "0,984,1280,1024");
            Environment.SetEnvironmentVariable("NOTIFY_RECT", "1100,984,1280,1024");
            Tick();
            Assert.Equal(new Point(1100 - FrameSize.Width - 20 - 4, 984 + (40 - FrameSize.Height) / 2), Pos);

            // A taskbar on the right edge: x is the taskbar's left edge, and the frame sits
            // OffsetX + 4 above the notification area.
            Environment.SetEnvironmentVariable("TASKBAR_RECT", "1200,0,1280,1024");
            Environment.SetEnvironmentVariable("NOTIFY_RECT", "1200,900,1280,1024");
            Tick();
            Assert.Equal(new Point(1200, 900 - FrameSize.Height - 20 - 4), Pos);
        }

        [Fact]
        public void HidesInPresentationModeAndComesBack()
        {
            string quns = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("QUNS_FILE", quns);
            try
            {
                Start();
                // 4 is QUNS_PRESENTATION_MODE, so the next tick hides the overlay. 5 is none of
                // the named states, and the tick after it shows the overlay and draws again.
                File.WriteAllText(quns, "4");
                Tick();
                Assert.False(Shown);
                File.WriteAllText(quns, "5");
                Tick();
                Assert.True(Shown);
                Assert.NotNull(Frame);
            }
            finally { File.Delete(quns); }
        }

        [Fact]
        public void TogglesShowAtOnceAreSavedAndAllOffHides()
        {
            Start();
            // A toggle redraws and saves at once, with no tick needed. The saved keys are padded
            // so that the '=' signs line up.
            Item("CPU").PerformClick();
            Assert.False(Item("CPU").Checked);
            Assert.StartsWith("RAM ", Frame);
            Assert.Contains("ShowCpu  = false", Saved);

            Item("RAM").PerformClick();
            Item("Disk").PerformClick();
            Item("Network").PerformClick();
            // With every figure turned off there is nothing to draw, so the overlay is hidden
            // rather than shown empty.
            Assert.False(Shown);
            Assert.Contains("ShowNet  = false", Saved);

            Item("RAM").PerformClick();
            Assert.True(Shown);
            Assert.StartsWith("RAM ", Frame);
        }

        [Fact]
        public void FontSizeRedrawsMovesTheCheckAndIsSaved()
        {
            Start();
            int height = FrameSize.Height;
            Item("14 pt").PerformClick();
            Assert.True(FrameSize.Height > height);
            Assert.True(Item("14 pt").Checked);
            Assert.False(Item("10 pt").Checked);
            Assert.Contains("FontSize       = 14", Saved);
        }

        [Fact]
        public void IntervalChangesTheTimerAndIsSaved()
        {
            Start();
            Item("1 second").PerformClick();
            Assert.Equal(1000, Get<System.Windows.Forms.Timer>(_app, "_timer").Interval);
            Assert.True(Item("1 second").Checked);
            Assert.False(Item("2 seconds").Checked);
            Assert.Contains("UpdateEverySeconds = 1", Saved);
        }

        /// <summary>
        /// OffsetX is clamped to the range -400 to 2000, and each move changes it by 10. Moving
        /// left from 1995 gives 2005, clamped to 2000, so x moves only 5 px; a second click leaves
        /// x unchanged. Moving right twice from -395 gives -405, clamped to -400.
        /// </summary>
        [Fact]
        public void MoveShiftsTenPixelsClampedAndIsSaved()
        {
            Start("OffsetX = 1995\n");
            int x = Pos.X;
            Item("Move left").PerformClick();
            Assert.Equal(x - 5, Pos.X);
            Assert.Contains("OffsetX        = 2000", Saved);
            Item("Move left").PerformClick();
            Assert.Equal(x - 5, Pos.X);

            Start("OffsetX = -395\n");
            Item("Move right").PerformClick();
            Item("Move right").PerformClick();
            Assert.Contains("OffsetX        = -400", Saved);
        }

        [Fact]
        public void StartWithWindowsWritesAndRemovesTheRunValue()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // OpenSubKey below returns null if the key is missing, and the assertion would then
            // throw instead of failing cleanly.
            Registry.CurrentUser.CreateSubKey(run).Dispose(); // Windows always has it
            Start();
            var item = Item("Start with Windows");
            bool before = item.Checked;
            // The first click flips the check and the second restores it, so the registry ends as
            // it was found. After each click, the presence of the Run value must match the check
            // mark.
            for (int i = 0; i < 2; i++)
            {
                item.PerformClick();
                Assert.Equal(i == 0 ? !before : before, item.Checked);
                using (var k = Registry.CurrentUser.OpenSubKey(run))
                    Assert.Equal(item.Checked, k.GetValue("TaskbarObvofen_Jane_Roe") != null);
            }
        }

        [Fact]
        public void ExitEndsTheProgram()
        {
            Start();
            var tray = Get<NotifyIcon>(_app, "_tray");
            var overlay = Overlay;
            // Application.Run blocks this thread, so Exit is clicked from a timer inside the
            // message loop. The timer stops itself on its first tick so that it clicks only once.
            var click = new System.Windows.Forms.Timer { Interval = 50 };
            click.Tick += delegate { click.Stop(); Item("Exit").PerformClick(); };
            click.Start();
            Application.Run(_app); // returns once Exit has ended the program
            // Setting the field to null stops Dispose from calling ExitThread on an app that has
            // already ended.
            _app = null;
            Assert.False(tray.Visible);
            Assert.True(overlay.IsDisposed);
        }
    }
}
