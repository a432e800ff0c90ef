// Stand-in for WPF's System.Windows.Media.ColorConverter (PresentationCore): reads a colour written as
// #AARRGGBB or #RRGGBB, or one of the names in Colors.
using System.Globalization;
using System.Reflection;

namespace System.Windows.Media
{
    public class ColorConverter
    {
        public static object ConvertFromString(string value)
        {
            if (value == null)
            {
                return null;
            }

            var text = value.Trim();
            if (text.StartsWith("#", StringComparison.Ordinal))
            {
                var hex = text.Substring(1);
                // Only six or eight hex digits parse here. WPF also accepts #RGB and #ARGB, which
                // throw FormatException in this stub.
                if ((hex.Length == 8 || hex.Length == 6) &&
                    uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint argb))
                {
                    if (hex.Length == 6)
                    {
                        argb |= 0xFF000000;
                    }
                    return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
                }
            }
            else
            {
                var named = typeof(Colors).GetProperty(text, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                if (named != null)
                {
                    return named.GetValue(null);
                }
            }

            throw new FormatException("Token is not valid.");
        }
    }
}
