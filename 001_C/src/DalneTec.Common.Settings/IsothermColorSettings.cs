/*
 * Holds one isotherm band, made of an on/off flag, a WPF color and an integer Min and Max. It
 * converts to and from XML under a caller-chosen element name, so PaletteSettings can store five
 * bands under distinct names.
 */
using System;
using System.Xml.Linq;
using System.Windows.Media;

namespace DalneTec.Common.Settings
{
    public class IsothermColorSettings
    {
        public IsothermColorSettings() : this(false, Colors.Black, 0, 0)
        {
        }

        public IsothermColorSettings(Boolean isEnabled, Color color, int min, int max)
        {
            IsEnabled = isEnabled;
            Color = color;
            Min = min;
            Max = max;
        }

        public Boolean IsEnabled { get; set; }
        public Color Color { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }

        internal static IsothermColorSettings FromXml(XElement isothermRoot)
        {
            // A null root gives a disabled black band with Min and Max of 0. With a root present,
            // all four children are required: a missing child or an unparseable color throws out
            // of this method, which has no catch.
            if (isothermRoot == null)
            {
                return new IsothermColorSettings();
            }
            return new IsothermColorSettings((Boolean)isothermRoot.Element("IsEnabled"),
                (Color)ColorConverter.ConvertFromString((string)isothermRoot.Element("Color")),
                (int)isothermRoot.Element("Min"),
                (int)isothermRoot.Element("Max"));
        }

        internal XElement AsXml(string rootName)
        {
            return new XElement(rootName,
                new XElement("IsEnabled", IsEnabled),
                new XElement("Color", Color.ToString()),
                new XElement("Min", Min),
                new XElement("Max", Max));
        }
    }
}
