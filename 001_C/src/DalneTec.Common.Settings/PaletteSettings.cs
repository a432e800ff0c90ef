/*
 * Holds the palette setup: state, min/max range, selected palette index, inversion, two split
 * levels and five isotherm bands, and converts it to and from a PaletteSettings XML element.
 * FromXml starts from the default object, so optional elements keep their defaults, and it hands
 * each isotherm band to IsothermColorSettings. It returns null after logging if a required element
 * is missing or malformed.
 */
using System;
using System.Xml.Linq;
using DalneTec.Common.Enumerations;
using System.Windows.Media;

namespace DalneTec.Common.Settings
{
    public class PaletteSettings
    {
        public PaletteSettings()
            : this(
                PaletteState.ContinousAuto,
                0,
                3000,
                2,
                false,
                256,
                64,
                new IsothermColorSettings(),
                new IsothermColorSettings(),
                new IsothermColorSettings(),
                new IsothermColorSettings(),
                new IsothermColorSettings())
        {
            // Each of the five bands is its own instance from the chained constructor, so these
            // colors stay distinct. The chained call runs first, so these colors override the
            // black that IsothermColorSettings defaults to.
            IsothermColor1.Color = Colors.Red;
            IsothermColor2.Color = Colors.Blue;
            IsothermColor3.Color = Colors.Green;
            IsothermColor4.Color = Colors.Orange;
            IsothermColor5.Color = Colors.Purple;
        }

        public PaletteSettings(
            PaletteState paletteState,
            int paletteRangeMin,
            int paletteRangeMax,
            int selectedPalette,
            Boolean isPaletteInverted,
            int splitTopLevel,
            int splitMidLevel,
            IsothermColorSettings isothermColor1,
            IsothermColorSettings isothermColor2,
            IsothermColorSettings isothermColor3,
            IsothermColorSettings isothermColor4,
            IsothermColorSettings isothermColor5)
        {
            PaletteState = paletteState;
            PaletteRangeMinC = paletteRangeMin;
            PaletteRangeMaxC = paletteRangeMax;
            SelectedPalette = selectedPalette;
            IsPaletteInverted = isPaletteInverted;
            SplitTopLevel = splitTopLevel;
            SplitMidLevel = splitMidLevel;
            IsothermColor1 = isothermColor1;
            IsothermColor2 = isothermColor2;
            IsothermColor3 = isothermColor3;
            IsothermColor4 = isothermColor4;
            IsothermColor5 = isothermColor5;
        }

        public PaletteState PaletteState { get; set; }
        public int PaletteRangeMinC { get; set; }
        public int PaletteRangeMaxC { get; set; }
        public int SelectedPalette { get; set; }
        public Boolean IsPaletteInverted { get; set; }
        public int SplitTopLevel { get; set; }
        public int SplitMidLevel { get; set; }
        /// <summary>
        /// Neither RangeOffsetdK nor RangeRelativeValues is taken by a constructor or written or
        /// read by the XML methods, so they start at 0 and false and do not persist.
        /// </summary>
        public ushort RangeOffsetdK { get; set; }
        public Boolean RangeRelativeValues { get; set; }

        public IsothermColorSettings IsothermColor1 { get; set; }
        public IsothermColorSettings IsothermColor2 { get; set; }
        public IsothermColorSettings IsothermColor3 { get; set; }
        public IsothermColorSettings IsothermColor4 { get; set; }
        public IsothermColorSettings IsothermColor5 { get; set; }

        #region Xml Serializers

        public static PaletteSettings FromXml(XElement settingsRoot)
        {
            try
            {
                var settings = new PaletteSettings();

                PaletteState paletteState;
                // A missing or unknown PaletteState name keeps ContinousAuto from the defaults.
                if (Enum.TryParse((string)settingsRoot.Element("PaletteState"), out paletteState))
                {
                    settings.PaletteState = paletteState;
                }
                // These four elements are required: a missing one or non-numeric text throws, and
                // the method logs and returns null. A null settingsRoot ends the same way.
                settings.PaletteRangeMinC = (int)settingsRoot.Element("PaletteRangeMin");
                settings.PaletteRangeMaxC = (int)settingsRoot.Element("PaletteRangeMax");
                settings.SelectedPalette = (int)settingsRoot.Element("SelectedPalette");
                settings.IsPaletteInverted = (Boolean)settingsRoot.Element("IsPaletteInverted");

                XElement midXElement = settingsRoot.Element("SplitLevel");
                // The SplitLevel element is read in preference to SplitMidLevel, so when both
                // exist SplitLevel wins, and AsXml only writes SplitMidLevel. With neither present
                // the default 64 stays, and a missing SplitTopLevel keeps 256.
                if (midXElement != null)
                {
                    settings.SplitMidLevel = (int)midXElement;
                }
                else
                {
                    XElement midLevel = settingsRoot.Element("SplitMidLevel");
                    if (midLevel != null)
                    {
                        settings.SplitMidLevel = (int)midLevel;
                    }
                }
                XElement topLevel = settingsRoot.Element("SplitTopLevel");
                if (topLevel != null)
                {
                    settings.SplitTopLevel = (int)topLevel;
                }

                // A missing IsothermColorN element yields IsothermColorSettings' disabled black
                // default, not the red, blue, green, orange or purple set by the default
                // constructor. For example, a file lacking IsothermColor3 reads back with a black
                // third band. An isotherm element that is missing a child throws and makes the
                // whole result null.
                settings.IsothermColor1 = IsothermColorSettings.FromXml(settingsRoot.Element("IsothermColor1"));
                settings.IsothermColor2 = IsothermColorSettings.FromXml(settingsRoot.Element("IsothermColor2"));
                settings.IsothermColor3 = IsothermColorSettings.FromXml(settingsRoot.Element("IsothermColor3"));
                settings.IsothermColor4 = IsothermColorSettings.FromXml(settingsRoot.Element("IsothermColor4"));
                settings.IsothermColor5 = IsothermColorSettings.FromXml(settingsRoot.Element("IsothermColor5"));

                return settings;
            }
            catch (Exception e)
            {
                ErrorLogService.Error(typeof(PaletteSettings), "Error in FromXML", e, "FromXml");
                return null;
            }
        }

        public XElement AsXml()
        {
            // The five isotherm properties must be non-null here, because each one is called
            // directly. Element names match those that FromXml reads, with PaletteRangeMin and
            // PaletteRangeMax holding PaletteRangeMinC and PaletteRangeMaxC.
            return new XElement("PaletteSettings",
                new XElement("PaletteState", PaletteState.ToString()),
                new XElement("PaletteRangeMin", PaletteRangeMinC),
                new XElement("PaletteRangeMax", PaletteRangeMaxC),
                new XElement("SelectedPalette", SelectedPalette),
                new XElement("IsPaletteInverted", IsPaletteInverted),
                new XElement("SplitTopLevel", SplitTopLevel),
                new XElement("SplitMidLevel", SplitMidLevel),
                IsothermColor1.AsXml("IsothermColor1"),
                IsothermColor2.AsXml("IsothermColor2"),
                IsothermColor3.AsXml("IsothermColor3"),
                IsothermColor4.AsXml("IsothermColor4"),
                IsothermColor5.AsXml("IsothermColor5"));
        }

        #endregion
    }
}
