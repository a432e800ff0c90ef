using System;
using System.Xml.Linq;
using DalneTec.Common.Settings;

namespace DalneTec.Common.Recording
{
    /// <summary>
    /// Holds application metadata saved to file
    /// </summary>
    public class ImageFileMetaData
    {
        /// <summary>
        /// FromXml only accepts an exact match of this string, so changing it makes earlier files
        /// unreadable.
        /// </summary>
        private const string MetaDataVersion = "1.0";

        public ImageFileMetaData(DeviceConfiguration deviceConfiguration,
            PaletteSettings paletteSettings,
            ApplicationMetaData applicationMetaData)
        {
            DeviceConfiguration = deviceConfiguration;
            PaletteSettings = paletteSettings;
            ApplicationMetaData = applicationMetaData;
        }

        /// <summary>
        /// Gets or sets the device configuration.
        /// </summary>
        /// <value>
        /// The device configuration.
        /// </value>
        public DeviceConfiguration DeviceConfiguration { get; set; }
        /// <summary>
        /// Gets or sets the palette settings.
        /// </summary>
        /// <value>
        /// The palette settings.
        /// </value>
        public PaletteSettings PaletteSettings { get; set; }
        /// <summary>
        /// Gets or sets the application meta data.
        /// </summary>
        /// <value>
        /// The application meta data.
        /// </value>
        public ApplicationMetaData ApplicationMetaData { get; set; }

        /// <summary>
        /// Returns the Metadata in XML format
        /// </summary>
        /// <returns>The metadata as an XML element</returns>
        public XElement AsXml()
        {
            // Each part is called directly, so a null part throws here.
            return new XElement("MetaDataSettings",
                new XElement("Version", MetaDataVersion),
                DeviceConfiguration.AsXml(),
                PaletteSettings.AsXml(),
                ApplicationMetaData.AsXml());
        }

        public static ImageFileMetaData FromXml(XElement xSettings)
        {
            try
            {
                // Casting a missing element to string gives null, so a header without Version is
                // reported as unsupported instead of throwing.
                if ((string)xSettings.Element("Version") != MetaDataVersion)
                {
                    ErrorLogService.Warn(typeof(ImageFileMetaData), "Unsupported or unrecognised file settings version", nameof(FromXml));
                    return null;
                }

                // Missing child elements are passed on as null, and each part's FromXml decides
                // what that means.
                var deviceConfiguration = DeviceConfiguration.FromXml(xSettings.Element("Device"));
                var paletteSettings = PaletteSettings.FromXml(xSettings.Element("PaletteSettings"));
                var applicationMetaData = ApplicationMetaData.FromXml(xSettings.Element("ApplicationMetaData"));
                return new ImageFileMetaData(deviceConfiguration, paletteSettings, applicationMetaData);
            }
            catch (Exception exception)
            {
                // Version mismatches and parse failures both end in null. Callers cannot tell them
                // apart from the return value.
                ErrorLogService.Error(typeof(ImageFileMetaData), "Error in FromXML", exception, nameof(FromXml));
                return null;
            }
        }
    }
}
