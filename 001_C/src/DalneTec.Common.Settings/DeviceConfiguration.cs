/*
 * Describes one device, with IP addressing, serial link values, active and disabled regions of
 * interest, frame and ambient alarm bands, and an opaque InternalSettings element, and converts it
 * to and from a Device XML element. The default constructor fills every nested object except
 * RoiGroupSettings. FromXml starts from that default object, so an absent optional section keeps
 * those defaults. A read failure anywhere logs and returns null rather than a partial
 * configuration, so callers must check for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using DalneTec.Common.Enumerations;
using DalneTec.Common.AoiAlarms;
using DalneTec.Common.Roi;

namespace DalneTec.Common.Settings
{
    public class DeviceConfiguration
    {
        public DeviceConfiguration()
        {
            RoiConfiguration = new RoiConfiguration();
            DisabledRoiConfiguration = new RoiConfiguration();
            InternalSettings = new XElement("InternalSettings");
            FrameAlarmConfiguration = new AlarmConfiguration();
            // The ambient band 64/60/0/-14 differs from the frame band, which takes
            // AlarmConfiguration's default of 4000/3999/0/-20.
            AmbientAlarmConfiguration = new AlarmConfiguration(AlarmParameter.Max, 64, 60, 0, -14);
        }

        public DeviceConfiguration(
            string deviceName,
            IPAddress ipAddress,
            int port,
            IPAddress subnetMask,
            IPAddress gateway,
            string deviceType,
            IPMode ipMode,
            Boolean isEnabled)
            : this()
        {
            // Chaining to the default constructor first makes sure the ROI collections, alarm
            // bands and InternalSettings exist before the addressing fields are set.
            DeviceName = deviceName;
            IPAddress = ipAddress;
            Port = port;
            SubnetMask = subnetMask;
            Gateway = gateway;
            DeviceType = deviceType;
            IPMode = ipMode;
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// Not written by AsXml nor read by FromXml, so it does not survive a save and load.
        /// </summary>
        public Boolean IsTransient { get; set; }

        public String DeviceName { get; set; }
        public IPAddress IPAddress { get; set; }
        public int Port { get; set; }
        public IPAddress SubnetMask { get; set; }
        public IPAddress Gateway { get; set; }
        public String DeviceType { get; set; }
        public String DeviceSubType { get; set; }
        public IPMode IPMode { get; set; }
        public int ComChannel { get; set; }
        public int LmgAddress { get; set; }
        public int CardChannel { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public int Parity { get; set; }
        public int StopBits { get; set; }

        public Boolean IsEnabled { get; set; }

        public RoiConfiguration RoiConfiguration { get; private set; }
        public RoiConfiguration DisabledRoiConfiguration { get; private set; }
		public RoiGroupSettings RoiGroupSettings { get; set; }

        public AlarmConfiguration FrameAlarmConfiguration { get; set; }
        public AlarmConfiguration AmbientAlarmConfiguration { get; set; }

        public XElement InternalSettings { get; set; }

        #region Xml Serializers

        public static DeviceConfiguration FromXml(XElement deviceRoot)
        {
            try
            {
                var configuration = new DeviceConfiguration();
                configuration.DeviceName = (string)deviceRoot.Element("Name");
                // Unparseable text falls back to 0.0.0.0. A missing element, however, makes
                // ParseIPAddress dereference null and throw, so the whole read ends in the catch
                // and returns null.
                configuration.IPAddress = deviceRoot.Element("IPAddress").ParseIPAddress() ?? new IPAddress(new byte[4]);
                // A missing Port reads as 0 through the nullable cast, while non-numeric text
                // throws.
                configuration.Port = ((int?)deviceRoot.Element("Port")).GetValueOrDefault();
                configuration.SubnetMask = deviceRoot.Element("SubnetMask").ParseIPAddress() ?? new IPAddress(new byte[4]);
                configuration.Gateway = deviceRoot.Element("Gateway").ParseIPAddress() ?? new IPAddress(new byte[4]);
                configuration.DeviceType = (string)deviceRoot.Element("DeviceType");
                var subtypeElement = deviceRoot.Element("DeviceSubType");
                // When DeviceSubType is absent, the subtype copies DeviceType, so such a Device
                // reads back with both values equal.
                if (subtypeElement != null)
                {
                    configuration.DeviceSubType = (string)subtypeElement;
                }
                else
                {
                    configuration.DeviceSubType = configuration.DeviceType;
                }
                // A missing element, or a name not defined in IPMode, gives default(IPMode)
                // instead of throwing.
                configuration.IPMode = deviceRoot.Element("IPMode").ParseEnumSafe<IPMode>().GetValueOrDefault();
                // A missing IsEnabled reads as false.
                configuration.IsEnabled = ((bool?)deviceRoot.Element("IsEnabled")).GetValueOrDefault();

                var comSettings = deviceRoot.Element("SerialComms");
                // SerialComms is optional, and without it all seven values stay 0. When it is
                // present, every child is required, because a plain int cast of a missing element
                // throws.
                if (comSettings != null)
                {
                    configuration.ComChannel = (int)comSettings.Element("ComChannel");
                    configuration.LmgAddress = (int)comSettings.Element("LmgAddress");
                    configuration.CardChannel = (int)comSettings.Element("CardChannel");
                    configuration.BaudRate = (int)comSettings.Element("BaudRate");
                    configuration.DataBits = (int)comSettings.Element("DataBits");
                    configuration.Parity = (int)comSettings.Element("Parity");
                    configuration.StopBits = (int)comSettings.Element("StopBits");
                }

                var roiRoot = deviceRoot.Element("RoiConfiguration");
                // Prefers RoiConfiguration and falls back to the RoiSettings element name; with
                // neither present, the empty list from the constructor remains.
                if (roiRoot == null)
                {
                    roiRoot = deviceRoot.Element("RoiSettings");
                }
                if (roiRoot != null)
                {
                    configuration.RoiConfiguration = RoiConfiguration.FromXml(roiRoot, configuration.DeviceName);
                }

                var disabledRoiRoot = deviceRoot.Element("DisabledRoiConfiguration");
                if (disabledRoiRoot != null)
                {
                    // The disabled list sits one level deeper, under
                    // DisabledRoiConfiguration/RoiConfiguration, which matches how AsXml wraps it.
                    var roiXml = disabledRoiRoot.Element("RoiConfiguration");
                    if (roiXml != null)
                    {
                        configuration.DisabledRoiConfiguration = RoiConfiguration.FromXml(roiXml, configuration.DeviceName);
                    }
                }

                var frameAlarmRoot = deviceRoot.Element("FrameAlarmSettings");
                if (frameAlarmRoot != null)
                {
                    // A settings wrapper without an Alarm child passes null to
                    // AlarmConfiguration.FromXml, which returns 4000/3999/0/-20. For the ambient
                    // band below, this replaces the constructor's 64/60/0/-14.
                    configuration.FrameAlarmConfiguration = AlarmConfiguration.FromXml(frameAlarmRoot.Element("Alarm"));
                }
                var ambientAlarmRoot = deviceRoot.Element("AmbientAlarmSettings");
                if (ambientAlarmRoot != null)
                {
                    configuration.AmbientAlarmConfiguration = AlarmConfiguration.FromXml(ambientAlarmRoot.Element("Alarm"));
                }

                var internalSettings = deviceRoot.Element("InternalSettings");
                if (internalSettings != null)
                {
                    // Stores the element from the source document itself rather than building a
                    // new one.
                    configuration.InternalSettings = internalSettings;
                }

                var roiGroupSettingsRoot = deviceRoot.Element("RoiGroupSettings");
                if(roiGroupSettingsRoot != null)
                {
                    // RoiGroupSettings stays null when absent, and AsXml then omits it, because
                    // XElement ignores null content.
                    configuration.RoiGroupSettings = RoiGroupSettings.FromXml(roiGroupSettingsRoot);
                }

                return configuration;
            }
            catch (Exception e)
            {
                ErrorLogService.Error(typeof(DeviceConfiguration), "Error in FromXML", e, "FromXml");
                return null;
            }
        }

        public XElement AsXml()
        {
            // Child order does not matter to FromXml, which looks up each element by name.
            // IPAddress values are written through their text form and IPMode by enum name, the
            // forms FromXml parses back.
            return new XElement("Device",
                new XElement("Name", DeviceName),
                new XElement("IPAddress", IPAddress),
                new XElement("Port", Port),
                new XElement("SubnetMask", SubnetMask),
                new XElement("Gateway", Gateway),
                new XElement("DeviceType", DeviceType),
                new XElement("DeviceSubType", DeviceSubType),
                new XElement("IPMode", IPMode),
                new XElement("IsEnabled", IsEnabled),
                new XElement("SerialComms", new XElement("ComChannel", ComChannel),
                                                        new XElement("LmgAddress", LmgAddress),
                                                        new XElement("CardChannel", CardChannel),
                                                        new XElement("BaudRate", BaudRate),
                                                        new XElement("DataBits", DataBits),
                                                        new XElement("Parity", Parity),
                                                        new XElement("StopBits", StopBits)),
                RoiConfiguration?.AsXml(),
                new XElement("DisabledRoiConfiguration", DisabledRoiConfiguration?.AsXml()),
                new XElement("FrameAlarmSettings", FrameAlarmConfiguration?.AsXml()),
                new XElement("AmbientAlarmSettings", AmbientAlarmConfiguration?.AsXml()),
                InternalSettings,
				RoiGroupSettings?.AsXml());
        }

        #endregion
    }
}
