using System.Globalization;

namespace common
{
    /// <summary>
    /// Reads the colours of settings.ini in the #RRGGBB form that Settings.Save writes and the
    /// file's header names. Anything else is not a colour.
    /// </summary>
    static class MetricColors
    {
        public struct Parsed
        {
            public bool Success;
            public int[] Rgb; // red, green, blue: 0-255 each
        }

        public static Parsed TryParse(string text)
        {
            int rgb;
            if (text == null || text.Length != 7 || text[0] != '#' ||
                !int.TryParse(text.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb))
                return new Parsed();
            return new Parsed { Success = true, Rgb = new[] { (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF } };
        }
    }
}
