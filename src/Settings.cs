/*
 * Holds the display preferences in memory and reads and writes them as a key = value text file in
 * a folder under the roaming application-data directory. Load starts from the field defaults,
 * applies each recognised key from the file with clamping, and resets the thresholds to defaults
 * when they conflict; Save rewrites the whole file with one fixed set of key names. Separate
 * static methods add, remove or check a per-user Run registry value that launches the executable
 * at logon.
 */
using System;
using System.Globalization;
using System.Drawing;
using System.IO;
using Microsoft.Win32;

namespace TaskbarObvofen {
    /// <summary>
    /// Persisted preferences, stored in %APPDATA%\TaskbarObvofen\settings.ini.
    /// </summary>
    sealed class Settings
    {
        /// <summary>
        /// These field values are what a missing file or a missing key yields.
        /// </summary>
        public bool ShowCpu  = true;
        public bool ShowRam  = true;
        public bool ShowDisk = true;
        public bool ShowNet  = true;

        public int FontSize   = 10;   // points; key FontSizePx kept for compatibility
        public int IntervalMs = 2000; // sampling + redraw interval
        public int OffsetX    = 0;    // + moves the overlay left, - moves it right

        public int WarnPercent = 60;  // CPU/RAM/Disk -> yellow above this
        public int CritPercent = 85;  // CPU/RAM/Disk -> orange above this

        /// <summary>
        /// Render indexes this array by segment level 0, 1 and 2; Load and Save reach the entries
        /// through common.Level.
        /// </summary>
        public Color[] Palette =
        {
            Color.FromArgb(0x00, 0xE6, 0x76), // Green  (normal)
            Color.FromArgb(0xFF, 0xD6, 0x00), // Yellow (warning)
            Color.FromArgb(0xFF, 0x91, 0x00), // Orange (critical)
        };

        /// <summary>
        /// Recomputed on each access; Save creates the directory if it is absent.
        /// </summary>
        public static string Dir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TaskbarObvofen");
            }
        }

        static string FilePath
        {
            get { return Path.Combine(Dir, "settings.ini"); }
        }

        /// <summary>
        /// Line rules: surrounding whitespace is trimmed, lines starting with ';' or with no key
        /// before '=' are skipped, unknown keys are ignored, and a key repeated later overrides the
        /// earlier value.
        /// </summary>
        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (eq <= 0 || line.StartsWith(";")) continue;
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    int n;
                    Color c;
                    switch (key)
                    {
                        case "ShowCpu":    s.ShowCpu  = Bool(val, s.ShowCpu);  break;
                        case "ShowRam":    s.ShowRam  = Bool(val, s.ShowRam);  break;
                        case "ShowDisk":   s.ShowDisk = Bool(val, s.ShowDisk); break;
                        case "ShowNet":    s.ShowNet  = Bool(val, s.ShowNet);  break;

                        // Three key names set the same point size, clamped to 6-48, so 72 becomes
                        // 48.
                        case "FontSize":
                        case "FontSizePt":
                        case "FontSizePx":
                            if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                                s.FontSize = Clamp(n, 6, 48);
                            break;

                        case "IntervalMs":
                        case "UpdateEverySeconds":
                            // UpdateEverySeconds is multiplied by 1000 before clamping to
                            // 500-60000 ms, so 2 becomes 2000, 0 becomes 500 and 120 becomes
                            // 60000; IntervalMs is taken as milliseconds directly.
                            if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                                s.IntervalMs = key == "UpdateEverySeconds"
                                    ? Clamp(n * 1000, 500, 60000)
                                    : Clamp(n, 500, 60000);
                            break;

                        case "OffsetX":
                            if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                                s.OffsetX = Clamp(n, -2000, 2000);
                            break;

                        // A colour that does not parse leaves the current palette entry in place.
                        case "ColorGreen":
                        case "NormalColor":
                            if (TryColor(val, out c)) s.Palette[(int)common.Level.Normal] = c;
                            break;
                        case "ColorYellow":
                        case "WarnColor":
                            if (TryColor(val, out c)) s.Palette[(int)common.Level.Warn] = c;
                            break;
                        case "ColorOrange":
                        case "CriticalColor":
                            if (TryColor(val, out c)) s.Palette[(int)common.Level.Critical] = c;
                            break;

                        case "WarnPercent":
                            if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                                s.WarnPercent = Clamp(n, 1, 99);
                            break;
                        case "CriticalPercent":
                        case "CritPercent":
                            if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                                s.CritPercent = Clamp(n, 2, 100);
                            break;
                    }
                }
                // Conflicting thresholds, such as WarnPercent 90 with CritPercent 80, reset both
                // to the defaults so the three colour bands stay in order.
                if (s.WarnPercent >= s.CritPercent)
                {
                    s.WarnPercent = 60;
                    s.CritPercent = 85;
                }
            }
            catch (Exception) { /* keep defaults on any read problem */ }
            // An exception ends parsing early, and fields set before it keep the values read from
            // the file.
            return s;
        }

        /// <summary>
        /// Always writes the newer key names, so aliases such as FontSizePx or IntervalMs are
        /// replaced on the next save; the file is overwritten in full, including any hand-added
        /// comments.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("; TaskbarObvofen preferences");
                sb.AppendLine("; Edit this file and restart TaskbarObvofen to apply.");
                sb.AppendLine("; Colors are #RRGGBB. Themes can be added (one section each) if");
                sb.AppendLine(";   Program.cs is ever extended to read more than one.");
                sb.AppendLine();
                sb.AppendLine("ShowCpu  = " + (ShowCpu  ? "true" : "false"));
                sb.AppendLine("ShowRam  = " + (ShowRam  ? "true" : "false"));
                sb.AppendLine("ShowDisk = " + (ShowDisk ? "true" : "false"));
                sb.AppendLine("ShowNet  = " + (ShowNet  ? "true" : "false"));
                sb.AppendLine();
                sb.AppendLine("FontSize       = " + FontSize);
                // Stored in whole seconds by integer division with a minimum of 1: 2000 ms writes
                // 2, while 500 ms and 1500 ms both write 1.
                sb.AppendLine("UpdateEverySeconds = " + Math.Max(1, IntervalMs / 1000));
                sb.AppendLine("OffsetX        = " + OffsetX);
                sb.AppendLine();
                sb.AppendLine("NormalColor    = " + Hex(Palette[(int)common.Level.Normal]));
                sb.AppendLine("WarnColor      = " + Hex(Palette[(int)common.Level.Warn]));
                sb.AppendLine("CriticalColor  = " + Hex(Palette[(int)common.Level.Critical]));
                sb.AppendLine();
                sb.AppendLine("WarnPercent        = " + WarnPercent);
                sb.AppendLine("CriticalPercent    = " + CritPercent);
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch (Exception) { /* saving is best-effort; never crash the app */ }
        }

        /// <summary>
        /// Case-insensitive; anything other than true or false keeps the current value.
        /// </summary>
        static bool Bool(string v, bool fallback)
        {
            if (string.Equals(v, "true",  StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(v, "false", StringComparison.OrdinalIgnoreCase)) return false;
            return fallback;
        }

        /// <summary>
        /// Uses the parser's Success flag and its first three Rgb entries as red, green and blue;
        /// the resulting colour is always opaque.
        /// </summary>
        static bool TryColor(string v, out Color c)
        {
            var parsed = common.MetricColors.TryParse(v);
            if (!parsed.Success) { c = Color.Empty; return false; }
            c = Color.FromArgb(parsed.Rgb[0], parsed.Rgb[1], parsed.Rgb[2]);
            return true;
        }

        /// <summary>
        /// Alpha is not written, matching TryColor, which always produces opaque colours.
        /// </summary>
        static string Hex(Color c)
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }

        static int Clamp(int v, int lo, int hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }

        // --- Auto-start with Windows (HKCU\...\Run, no admin required) ----------

        const string RunKey  = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Name of the value under the Run key; GetAutoStart checks only that it exists, not which
        /// path it holds.
        /// </summary>
        const string ValueId = "TaskbarObvofen_Jane_Roe";

        public static bool GetAutoStart()
        {
            try
            {
                // Opened read-only; a missing key or any registry error reads as off.
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey, false))
                    return k != null && k.GetValue(ValueId) != null;
            }
            catch (Exception) { return false; }
        }

        public static void SetAutoStart(bool on)
        {
            try
            {
                // If the Run key cannot be opened for writing nothing changes, and the menu's
                // re-read then shows the real state.
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    if (k == null) return;
                    // Enabling overwrites any earlier value with the current executable's path;
                    // disabling deletes it without throwing when it is already gone.
                    if (on)
                    {
                        // Quoted path so spaces in the install folder survive.
                        string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                        k.SetValue(ValueId, "\"" + exe + "\"");
                    }
                    else k.DeleteValue(ValueId, false);
                }
            }
            catch (Exception) { }
        }
    }
}
