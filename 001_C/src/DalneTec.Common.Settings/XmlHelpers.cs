/*
 * Extension methods that read IP addresses, WPF colors and enum names out of XElement text.
 */
using System;
using System.Xml.Linq;
using System.Net;
using System.Windows.Media;

namespace DalneTec.Common.Settings
{
    public static class XmlHelpers
    {
        internal static IPAddress ParseIPAddress(this XElement element)
        {
            IPAddress address;
            // Reads element.Value directly, so a null element throws; only unparseable text
            // returns null.
            if (IPAddress.TryParse(element.Value, out address))
            {
                return address;
            }
            return null;
        }

        internal static Color ParseColor(this XElement element)
        {
            return (Color)ColorConverter.ConvertFromString((string)element);
        }

        public static T? ParseEnumSafe<T>(this XElement element) where T : struct
        {
            // Enum.IsDefined with a string matches member names only and is case-sensitive, so
            // numeric text such as "1" also returns null.
            if (element == null || (!IsEnum<T>(element.Value)))
            {
                return null;
            }
            return (T)Enum.Parse(typeof(T), element.Value);
        }

        private static bool IsEnum<T>(string s)
        {
            return Enum.IsDefined(typeof(T), s);
        }
    }
}
