/*
 * Covers the settings round trip through settings.ini, how Load handles alias keys, clamping and
 * bad values, colour parsing, and the text and levels that Metrics.BuildSegments produces.
 * Parallel test execution is turned off for the whole assembly, because tests share process-wide
 * environment variables, the temporary settings folder and, in AppTests, the live tray and
 * overlay.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaskbarObvofen.Tests
{
    /// <summary>Points ApplicationData at a fresh temporary folder, so no real settings.ini is touched.</summary>
    static class TempHome
    {
        public static string Ini
        {
            get { return Path.Combine(Settings.Dir, "settings.ini"); }
        }

        public static void Reset(string ini = null)
        {
            // The process id keeps separate test runs apart. Reset deletes the whole folder every
            // time, so each test starts with no settings file.
            string home = Path.Combine(Path.GetTempPath(), "obvofen-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
            // On Linux, .NET derives the ApplicationData folder from XDG_CONFIG_HOME, so
            // Settings.Dir follows this variable.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            if (Directory.Exists(home)) Directory.Delete(home, true);
            // With no ini text the folder is left absent, so Load sees no file at all.
            if (ini == null) return;
            Directory.CreateDirectory(Settings.Dir);
            File.WriteAllText(Ini, ini);
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void SaveWritesWhatLoadGivesBack()
        {
            TempHome.Reset();
            // Each value differs from its default, so getting it back proves it was written and
            // read.
            var s = new Settings { ShowDisk = false, FontSize = 12, IntervalMs = 1000, OffsetX = -30, WarnPercent = 50, CritPercent = 90 };
            s.Palette[(int)common.Level.Warn] = Color.FromArgb(0x12, 0x34, 0x56);
            s.Save();

            Assert.Contains("WarnColor      = #123456", File.ReadAllText(TempHome.Ini));
            var l = Settings.Load();
            Assert.Equal(new[] { true, true, false, true }, new[] { l.ShowCpu, l.ShowRam, l.ShowDisk, l.ShowNet });
            Assert.Equal(new[] { 12, 1000, -30, 50, 90 }, new[] { l.FontSize, l.IntervalMs, l.OffsetX, l.WarnPercent, l.CritPercent });
            Assert.Equal(Color.FromArgb(0x12, 0x34, 0x56).ToArgb(), l.Palette[1].ToArgb());
        }

        [Fact]
        public void LoadTakesAliasesClampsAndKeepsDefaultsForBadValues()
        {
            // Lines starting with ';' and lines with an empty key are ignored. "0" is not read as
            // false, but "FALSE" is. FontSizePx 100 becomes 48, IntervalMs 100 becomes 500,
            // OffsetX 5000 becomes 2000 and CritPercent 200 becomes 100. ColorYellow sets the Warn
            // colour. "orange", "112233" and "x" are rejected, so their defaults stay.
            TempHome.Reset("; comment = ignored\n= no key\nShowCpu = 0\nShowRam = FALSE\nFontSizePx = 100\n" +
                           "IntervalMs = 100\nOffsetX = 5000\nColorYellow = #0000ff\nCriticalColor = orange\n" +
                           "NormalColor = 112233\nCritPercent = 200\nWarnPercent = x\n");
            var s = Settings.Load();
            Assert.True(s.ShowCpu);
            Assert.False(s.ShowRam);
            Assert.Equal(new[] { 48, 500, 2000, 60, 100 }, new[] { s.FontSize, s.IntervalMs, s.OffsetX, s.WarnPercent, s.CritPercent });
            Assert.Equal(Color.FromArgb(0x00, 0xE6, 0x76).ToArgb(), s.Palette[0].ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), s.Palette[1].ToArgb());
            Assert.Equal(Color.FromArgb(0xFF, 0x91, 0x00).ToArgb(), s.Palette[2].ToArgb());

            // UpdateEverySeconds 3 gives 3000 ms and FontSize 2 is raised to 6. The pair Warn 90 /
            // CriticalPercent 50 ends as 60 and 85.
            TempHome.Reset("UpdateEverySeconds = 3\nFontSize = 2\nWarnPercent = 90\nCriticalPercent = 50\n");
            s = Settings.Load();
            Assert.Equal(new[] { 3000, 6, 60, 85 }, new[] { s.IntervalMs, s.FontSize, s.WarnPercent, s.CritPercent });
        }

        [Fact]
        public void MetricColorsReadsOnlyHashRrggbb()
        {
            var c = common.MetricColors.TryParse("#FF9100");
            Assert.True(c.Success);
            Assert.Equal(new[] { 0xFF, 0x91, 0x00 }, c.Rgb);
            // "# FF910" has the right length, but hex parsing does not allow the space, so it
            // fails as well.
            foreach (string bad in new[] { null, "", "FF9100", "#FF910", "#FF91000", "#GG9100", "# FF910", "orange" })
                Assert.False(common.MetricColors.TryParse(bad).Success, bad);
        }
    }

    public class SegmentTests
    {
        static string Text(Metrics m, Settings s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (Metrics.Segment seg in m.BuildSegments(s)) sb.Append(seg.Text);
            return sb.ToString();
        }

        [Fact]
        public void LevelsFollowThresholdsWithHysteresisGoingDown()
        {
            var s = new Settings { ShowRam = false, ShowDisk = false, ShowNet = false };
            var m = new Metrics();
            // Going up, a value switches level at 60 and at 85. Going down, 82 stays Critical and
            // 81 drops to Warn; 57 stays Warn and 56 drops to Normal. A jump from 56 to 90 goes
            // straight to Critical, and from 90 to 10 straight to Normal.
            int[] cpu = { 59, 60, 85, 82, 81, 57, 56, 90, 10 };
            int[] want = { 0, 1, 2, 2, 1, 1, 0, 2, 0 };
            for (int i = 0; i < cpu.Length; i++)
            {
                m.Cpu = cpu[i];
                var segs = m.BuildSegments(s);
                // With only CPU shown, the first segment is the label at level 0 and the second is
                // the value at its computed level.
                Assert.Equal(2, segs.Count);
                Assert.Equal(0, segs[0].Level);
                Assert.True(want[i] == segs[1].Level, "cpu " + cpu[i]);
            }
        }

        [Fact]
        public void TextPadsPercentsShowsUnknownDiskAndByteRates()
        {
            var s = new Settings();
            var m = new Metrics { Cpu = 7, Ram = 100, RxBps = 1536, TxBps = 20 * 1024 * 1024 };
            // Percents are padded to three characters, and the disk shows "--" because it was
            // never set. Rates are right-aligned to five characters: 1536 B/s is " 1.5K" and 20
            // MiB/s is "  20M".
            Assert.Equal("CPU   7%  RAM 100%  DSK  --%  ↓ 1.5K ↑  20M", Text(m, s));
            m.RxBps = 1023; m.TxBps = 3.5 * 1024 * 1024 * 1024;
            s.ShowCpu = s.ShowRam = s.ShowDisk = false;
            // "1023B" and " 3.5G" fill all five characters, so no space is left after the arrows.
            Assert.Equal("↓1023B ↑ 3.5G", Text(m, s));
            s.ShowNet = false;
            Assert.Empty(m.BuildSegments(s));
        }
    }
}
