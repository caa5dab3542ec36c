/*
 * Keeps the display preferences for a taskbar resource monitor: CPU, RAM, disk and network
 * toggles, font size, refresh interval, a three-color palette with percent thresholds, and a
 * horizontal offset. Load builds a Settings from the ini file, clamping numbers as it reads them.
 * The caller changes fields, then calls Save to write all of them back. Palette turns the stored
 * hex strings into colors only when it is read. The autostart helpers are static and share no
 * state with the instance fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;

namespace TaskbarObvofen.Legacy {
    // Persisted user preferences in %AppData%\TaskbarObvofen\settings.ini
    // (simple key=value). Autostart is managed separately with the
    // CurrentUser\Software\Microsoft\Windows\CurrentVersion\Run registry key.
    internal sealed class Settings {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunName = "TaskbarObvofen";

        /// <summary>
        /// These flags are written as 1 or 0, and Load treats any value other than "0" as true.
        /// </summary>
        public bool ShowCpu = true;
        public bool ShowRam = true;
        public bool ShowDisk = true;
        public bool ShowNet = true;
        /// <summary>
        /// The ranges for the numeric fields are applied only in Load, so values assigned in code
        /// are saved and used unclamped.
        /// </summary>
        public int FontSize = 9;
        public int IntervalMs = 1000;          // refresh interval
        public string ColorHex = "00E676";      // low-threshold color (green)
        public int WarnPercent = 70;            // % -> amber
        public int CritPercent = 86;            // % -> red
        public string WarnColorHex = "FFC400";  // amber
        public string CritColorHex = "FF3B30";  // red
        public int OffsetX = 0;                 // horizontal shift

        /// <summary>
        /// The path is rebuilt on each access from the current user's roaming application data
        /// folder.
        /// </summary>
        private static string FilePath {
            get {
                string dir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "TaskbarObvofen");
                return Path.Combine(dir, "settings.ini");
            }
        }

        /// <summary>
        /// Returns a new array on every read, in the order low, warn, crit. A color string that
        /// does not parse falls back to the same value as that field's default.
        /// </summary>
        public Color[] Palette {
            get {
                return new Color[] {
                    ParseColor(ColorHex,     Color.FromArgb(255, 0x00, 0xE6, 0x76)),
                    ParseColor(WarnColorHex, Color.FromArgb(255, 0xFF, 0xC4, 0x00)),
                    ParseColor(CritColorHex, Color.FromArgb(255, 0xFF, 0x3B, 0x30))
                };
            }
        }

        /// <summary>
        /// Accepts exactly six hex digits with no '#' and returns them as an opaque color. Null,
        /// other lengths and non-hex text all fall back.
        /// </summary>
        private static Color ParseColor(string hex, Color fallback) {
            int rgb;
            if (hex != null && hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out rgb)) {
                // For example, "FFC400" parses to 0xFFC400, giving red 0xFF, green 0xC4 and blue
                // 0x00.
                return Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF,
                    rgb & 0xFF);
            }
            return fallback;
        }

        /// <summary>
        /// Starts from the defaults and overrides only the keys it finds. Keys are case-sensitive,
        /// unknown keys are ignored, and a later duplicate line wins.
        /// </summary>
        public static Settings Load() {
            Settings s = new Settings();
            try {
                string p = FilePath;
                if (!File.Exists(p)) {
                    return s;
                }
                foreach (string raw in File.ReadAllLines(p)) {
                    int eq = raw.IndexOf('=');
                    // Lines with no '=' or with an empty key are skipped, so blank lines and stray
                    // text do no harm.
                    if (eq <= 0) {
                        continue;
                    }
                    string key = raw.Substring(0, eq).Trim();
                    string val = raw.Substring(eq + 1).Trim();
                    switch (key) {
                        case "ShowCpu": s.ShowCpu = val != "0"; break;
                        case "ShowRam": s.ShowRam = val != "0"; break;
                        case "ShowDisk": s.ShowDisk = val != "0"; break;
                        case "ShowNet": s.ShowNet = val != "0"; break;
                        case "FontSize": {
                            int v;
                            if (int.TryParse(val, out v)) {
                                // Out-of-range numbers are clamped, so a font size of 30 becomes
                                // 20 and 3 becomes 7. Unparseable numbers keep the current value.
                                s.FontSize = Math.Max(7, Math.Min(20, v));
                            }
                            break;
                        }
                        case "IntervalMs": {
                            int v;
                            if (int.TryParse(val, out v)) {
                                s.IntervalMs = Math.Max(500, Math.Min(10000, v));
                            }
                            break;
                        }
                        case "Color":
                            // Only a leading '#' is stripped here. The text is not validated until
                            // Palette parses it.
                            s.ColorHex = val.TrimStart('#');
                            break;
                        case "WarnColor":
                            s.WarnColorHex = val.TrimStart('#');
                            break;
                        case "CritColor":
                            s.CritColorHex = val.TrimStart('#');
                            break;
                        case "WarnPercent": {
                            int v;
                            if (int.TryParse(val, out v)) {
                                // Each threshold is clamped to 1..100 on its own, with no check
                                // between the two values.
                                s.WarnPercent = Math.Max(1, Math.Min(100, v));
                            }
                            break;
                        }
                        case "CritPercent": {
                            int v;
                            if (int.TryParse(val, out v)) {
                                s.CritPercent = Math.Max(1, Math.Min(100, v));
                            }
                            break;
                        }
                        case "OffsetX": {
                            int v;
                            if (int.TryParse(val, out v)) {
                                s.OffsetX = Math.Max(-400, Math.Min(2000, v));
                            }
                            break;
                        }
                    }
                }
            } catch (Exception) {
            }

            // If reading throws, the exception is swallowed and the defaults, plus any keys
            // already applied, are returned.
            return s;
        }

        public void Save() {
            try {
                string p = FilePath;
                // Creates the folder on first save. Any failure in this method is silently
                // ignored.
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                List<string> lines = new List<string>();
                lines.Add("ShowCpu=" + (ShowCpu ? "1" : "0"));
                lines.Add("ShowRam=" + (ShowRam ? "1" : "0"));
                lines.Add("ShowDisk=" + (ShowDisk ? "1" : "0"));
                lines.Add("ShowNet=" + (ShowNet ? "1" : "0"));
                lines.Add("FontSize=" + FontSize.ToString(CultureInfo.InvariantCulture));
                lines.Add("IntervalMs=" + IntervalMs.ToString(CultureInfo.InvariantCulture));
                lines.Add("Color=" + ColorHex);
                lines.Add("WarnColor=" + WarnColorHex);
                lines.Add("CritColor=" + CritColorHex);
                lines.Add("WarnPercent=" + WarnPercent.ToString(CultureInfo.InvariantCulture));
                lines.Add("CritPercent=" + CritPercent.ToString(CultureInfo.InvariantCulture));
                lines.Add("OffsetX=" + OffsetX.ToString(CultureInfo.InvariantCulture));
                // Replaces the whole file, writing every key in a fixed order that Load can read
                // back.
                File.WriteAllLines(p, lines.ToArray());
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Reports only whether the value exists, not which path it holds. Registry errors count as
        /// disabled.
        /// </summary>
        public static bool GetAutoStart() {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, false)) {
                    return k != null && k.GetValue(RunName) != null;
                }
            } catch (Exception) {
                return false;
            }
        }

        public static void SetAutoStart(bool enabled) {
            try {
                // If the Run key is missing, nothing is created and the call does nothing.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true)) {
                    if (k == null) {
                        return;
                    }
                    if (enabled) {
                        // The path is quoted so that an install folder containing spaces still
                        // launches correctly.
                        k.SetValue(RunName, "\"" + Application.ExecutablePath + "\"");
                    } else {
                        // Passing false means that removing a value that is already absent does
                        // not throw.
                        k.DeleteValue(RunName, false);
                    }
                }
            } catch (Exception) {
            }
        }
    }
}
