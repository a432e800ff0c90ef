/*
 * Checks that device, ROI-group, palette, alarm and metadata settings survive a write to XML and a
 * read back, and that older or partial XML still reads, with missing or unreadable parts replaced
 * by fallbacks. The Roi and Groups helpers build known content, so a value read back can be
 * compared with the value written. Most round trips go through XML text and XElement.Parse, so the
 * reader sees freshly parsed elements rather than the objects that were written. Alarm tests trace
 * values through the threshold levels, and some tests confirm error paths through
 * RecordingTests.LogHasLine.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Windows.Media;
using System.Xml.Linq;
using DalneTec.Common;
using DalneTec.Common.AoiAlarms;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Roi;
using DalneTec.Common.Settings;
using Xunit;

namespace DalneTec.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Builds a ROI that differs from others only by its frame size, so a round trip can tell
        /// the enabled ROI list from the disabled one by width or height.
        /// </summary>
        private static RegionOfInterest Roi(int width, int height)
        {
            var roi = new RegionOfInterest();
            roi.MetaData.FrameWidth = width;
            roi.MetaData.FrameHeight = height;
            return roi;
        }

        /// <summary>
        /// Builds one disabled group named Ladle holding two ROIs, "Spot 1" and "Area 2", under
        /// device "Camera 1"; three tests reuse it as a known starting point.
        /// </summary>
        private static RoiGroupSettings Groups()
        {
            var group = new RoiGroup
            {
                GroupId = "g1",
                Name = "Ladle",
                IsEnabled = false,
                AvailableRoisList = new List<AvailableRois> { new AvailableRois { Name = "Spot 1" }, new AvailableRois { Name = "Area 2" } }
            };
            return new RoiGroupSettings("Camera 1", new ObservableCollection<RoiGroup> { group });
        }

        [Fact]
        public void DeviceConfigurationRoundTripsWithItsRoisAlarmsAndRoiGroups()
        {
            // Sets most device fields to values other than their defaults, so a field dropped on
            // write or read makes its assertion fail.
            var configuration = new DeviceConfiguration("Camera 1", IPAddress.Loopback, 4001, IPAddress.Parse("255.255.255.0"),
                IPAddress.Loopback, "ARC", default(IPMode), true)
            {
                DeviceSubType = "ARC-B",
                BaudRate = 9600,
                StopBits = 2,
                FrameAlarmConfiguration = new AlarmConfiguration(AlarmParameter.Mean, 900, 850, 100, 50),
                RoiGroupSettings = Groups(),
            };
            configuration.RoiConfiguration.Rois.Add(Roi(640, 480));
            configuration.DisabledRoiConfiguration.Rois.Add(Roi(320, 240));
            configuration.InternalSettings.Add(new XElement("Gain", 3));

            // Going through ToString and XElement.Parse means the read works on plain text, not on
            // the elements AsXml produced.
            var read = DeviceConfiguration.FromXml(XElement.Parse(configuration.AsXml().ToString()));

            Assert.Equal("Camera 1", read.DeviceName);
            Assert.Equal(IPAddress.Loopback, read.IPAddress);
            Assert.Equal(4001, read.Port);
            Assert.Equal(IPAddress.Parse("255.255.255.0"), read.SubnetMask);
            Assert.Equal("ARC-B", read.DeviceSubType);
            Assert.True(read.IsEnabled);
            Assert.Equal(9600, read.BaudRate);
            Assert.Equal(2, read.StopBits);
            Assert.Equal(480, read.RoiConfiguration.Rois.Single().MetaData.FrameHeight);
            Assert.Equal(320, read.DisabledRoiConfiguration.Rois.Single().MetaData.FrameWidth);
            // Alarm ToString lists parameter, high alarm, high warning, low warning and low alarm
            // in constructor order, so "Mean,900,850,100,50" means all five came back.
            Assert.Equal("Mean,900,850,100,50", read.FrameAlarmConfiguration.ToString());
            // The ambient alarm was never set, so these values show what a configuration carries
            // when nothing else is given.
            Assert.Equal("Max,64,60,0,-14", read.AmbientAlarmConfiguration.ToString());
            Assert.Equal(3, (int)read.InternalSettings.Element("Gain"));
            Assert.Equal("Ladle", read.RoiGroupSettings.RoiGroupList.Single().Name);
        }

        [Fact]
        public void DeviceConfigurationReadsOldRoiSettingsAndFillsWhatIsMissing()
        {
            // Old-style device XML with an unreadable address, empty mask and gateway, no subtype,
            // no enabled flag, and ROIs under RoiSettings rather than the current element.
            var xml = XElement.Parse(
                "<Device><Name>Old</Name><IPAddress>nonsense</IPAddress><SubnetMask /><Gateway /><DeviceType>NIR</DeviceType><IPMode>Static</IPMode>" +
                "<RoiSettings><Roi><FrameWidth>8</FrameWidth><FrameHeight>6</FrameHeight></Roi></RoiSettings></Device>");

            var read = DeviceConfiguration.FromXml(xml);

            Assert.Equal(new IPAddress(new byte[4]), read.IPAddress);
            // With no subtype element, the subtype is taken from DeviceType.
            Assert.Equal("NIR", read.DeviceSubType);
            Assert.Equal(default(IPMode), read.IPMode);
            Assert.False(read.IsEnabled);
            // The ROI under the old RoiSettings element ends up in RoiConfiguration with its 8x6
            // frame.
            Assert.Equal(8, read.RoiConfiguration.Rois.Single().MetaData.FrameWidth);
            Assert.Null(read.RoiGroupSettings);

            // A null element gives a null device and writes a line the log check below looks for.
            Assert.Null(DeviceConfiguration.FromXml(null));
            Assert.True(RecordingTests.LogHasLine("DeviceConfiguration.FromXml", "Error in FromXML"));
        }

        [Fact]
        public void RoiGroupsRoundTripAndForwardTheirEnabledChanges()
        {
            var settings = RoiGroupSettings.FromXml(XElement.Parse(Groups().AsXml().ToString()));
            var changes = new List<(string, bool)>();
            // Records each (group name, new state) that the settings pass on, so the test can
            // count the forwarded changes.
            settings.RoiGroupEnabledChanged += (group, enabled) => changes.Add((group.Name, enabled));

            var read = settings.RoiGroupList.Single();
            Assert.Equal("Camera 1", settings.DeviceName);
            Assert.Equal("g1", read.GroupId);
            Assert.False(read.IsEnabled);
            Assert.Equal(new[] { "Spot 1", "Area 2" }, read.AvailableRoisList.Select(r => r.DisplayName));

            // A change on a group held in the settings reaches the settings'
            // RoiGroupEnabledChanged, so exactly one entry is recorded.
            read.IsEnabled = true;
            Assert.Equal(new[] { ("Ladle", true) }, changes);
            Assert.Empty(RoiGroupSettings.FromXml(null).RoiGroupList);

            // A new group, and one read without its AvailableRois, have no ROIs yet.
            settings.AddRoiGroup(new RoiGroup { GroupId = "g2", Name = "Empty" });
            // This group is read from XML that has only a GroupId; after the next round trip it
            // still has an empty, non-null ROI list.
            settings.AddRoiGroup(RoiGroup.FromXml(XElement.Parse("<RoiGroup><GroupId>g3</GroupId></RoiGroup>")));
            var again = RoiGroupSettings.FromXml(settings.AsXml());
            Assert.Empty(again.RoiGroupList[1].AvailableRoisList);
            Assert.Empty(again.RoiGroupList[2].AvailableRoisList);

            // A group is removed by its name; deleted groups no longer report to the settings.
            Assert.True(settings.RemoveRoiGroup(new RoiGroup { Name = "Empty" }));
            // Removing by name leaves g1 and g3 in their original order.
            Assert.Equal(new[] { "g1", "g3" }, settings.RoiGroupList.Select(g => g.GroupId));
            settings.DeleteAllRoiGroups();
            Assert.Empty(settings.RoiGroupList);
            read.IsEnabled = false;
            Assert.Single(changes);

            // A group that cannot be read is left out; the others still load.
            var malformed = XElement.Parse(Groups().AsXml().ToString());
            // IsEnabled "maybe" is not a boolean, so only this group g4 fails to read and g1 loads
            // alone.
            malformed.Element("RoiGroups").Add(XElement.Parse("<RoiGroup><GroupId>g4</GroupId><IsEnabled>maybe</IsEnabled></RoiGroup>"));
            Assert.Equal("g1", RoiGroupSettings.FromXml(malformed).RoiGroupList.Single().GroupId);
        }

        [Fact]
        public void PaletteSettingsRoundTripWithIsothermColoursAsWpfWritesThem()
        {
            // Only isotherm 1 gets a non-default colour, 0x80 alpha with RGB 12, 34, 56; the other
            // four keep the default constructor's values.
            var settings = new PaletteSettings(PaletteState.ContinousAuto, 100, 1200, 4, true, 200, 50,
                new IsothermColorSettings(true, Color.FromArgb(0x80, 0x12, 0x34, 0x56), 300, 400),
                new IsothermColorSettings(), new IsothermColorSettings(), new IsothermColorSettings(), new IsothermColorSettings());

            var xml = settings.AsXml();
            var read = PaletteSettings.FromXml(XElement.Parse(xml.ToString()));

            // The colour is written as #AARRGGBB text, the form WPF's Color.ToString produces,
            // with alpha first.
            Assert.Equal("#80123456", (string)xml.Element("IsothermColor1").Element("Color"));
            Assert.Equal(100, read.PaletteRangeMinC);
            Assert.Equal(1200, read.PaletteRangeMaxC);
            Assert.Equal(4, read.SelectedPalette);
            Assert.True(read.IsPaletteInverted);
            Assert.Equal(200, read.SplitTopLevel);
            Assert.Equal(50, read.SplitMidLevel);
            Assert.True(read.IsothermColor1.IsEnabled);
            Assert.Equal(Color.FromArgb(0x80, 0x12, 0x34, 0x56), read.IsothermColor1.Color);
            Assert.Equal(400, read.IsothermColor1.Max);
            // A default IsothermColorSettings is black, while a default PaletteSettings starts its
            // first isotherm red.
            Assert.Equal(Colors.Black, read.IsothermColor2.Color);
            Assert.Equal(Colors.Red, new PaletteSettings().IsothermColor1.Color);
        }

        [Fact]
        public void PaletteSettingsReadTheOldSplitLevelColourNamesAndMissingIsotherms()
        {
            // Old XML with an unknown palette state, a single SplitLevel and only one isotherm,
            // whose colour is given by name.
            var xml = XElement.Parse(
                "<PaletteSettings><PaletteState>Unknown</PaletteState><PaletteRangeMin>0</PaletteRangeMin><PaletteRangeMax>500</PaletteRangeMax>" +
                "<SelectedPalette>2</SelectedPalette><IsPaletteInverted>false</IsPaletteInverted><SplitLevel>77</SplitLevel>" +
                "<IsothermColor1><IsEnabled>true</IsEnabled><Color>Orange</Color><Min>1</Min><Max>2</Max></IsothermColor1></PaletteSettings>");

            var read = PaletteSettings.FromXml(xml);

            // The unknown state "Unknown" reads as ContinousAuto.
            Assert.Equal(PaletteState.ContinousAuto, read.PaletteState);
            // The single old SplitLevel becomes the mid level, and the top level takes 256 because
            // no value is given for it.
            Assert.Equal(77, read.SplitMidLevel);
            Assert.Equal(256, read.SplitTopLevel);
            Assert.Equal(Colors.Orange, read.IsothermColor1.Color);
            // Isotherms missing from the XML, such as number 5, come back black like a default
            // IsothermColorSettings.
            Assert.Equal(Colors.Black, read.IsothermColor5.Color);
            // An element with no children gives null rather than a palette full of defaults.
            Assert.Null(PaletteSettings.FromXml(new XElement("PaletteSettings")));
        }

        [Fact]
        public void XmlHelpersParseAddressesColoursAndEnumsSafely()
        {
            Assert.Equal(IPAddress.Loopback, new XElement("a", "127.0.0.1").ParseIPAddress());
            // Text that is not an address gives null rather than an exception.
            Assert.Null(new XElement("a", "not an address").ParseIPAddress());
            // A colour name such as Purple resolves to its WPF value, opaque 0x800080.
            Assert.Equal(Color.FromArgb(0xFF, 0x80, 0x00, 0x80), new XElement("c", "Purple").ParseColor());
            Assert.Equal(Color.FromArgb(0x7F, 0x01, 0x02, 0x03), new XElement("c", "#7F010203").ParseColor());
            Assert.Equal(BackgroundMode.Comms, new XElement("e", "Comms").ParseEnumSafe<BackgroundMode>());
            // An unknown enum name and a null element both give null.
            Assert.Null(new XElement("e", "Sometimes").ParseEnumSafe<BackgroundMode>());
            Assert.Null(((XElement)null).ParseEnumSafe<BackgroundMode>());
        }

        [Fact]
        public void ApplicationMetaDataKeepsItsContent()
        {
            var content = new XElement("SlagMetaData", new XElement("Version", 1));

            var read = ApplicationMetaData.FromXml(new ApplicationMetaData(content).AsXml());

            Assert.Equal(content.ToString(), read.Content.ToString());
            // Reading null gives an empty content element named MetaData.
            Assert.Equal("MetaData", ApplicationMetaData.FromXml(null).Content.Name.LocalName);
        }

        [Fact]
        public void AlarmConfigurationsRoundTripAndFallBackToTheirDefaults()
        {
            var alarm = new AlarmConfiguration(AlarmParameter.Min, 500, 400, 100, 50);
            Assert.Equal("Min,500,400,100,50", AlarmConfiguration.FromXml(alarm.AsXml()).ToString());
            Assert.Equal("Min,500,400,100,50", AlarmConfiguration.GetAlarmConfigurationFromString(alarm.ToString()).ToString());

            // The XML is complete apart from "Median", which is not an AlarmParameter, so only the
            // parameter falls back, to Max.
            var unknownParameter = XElement.Parse("<Alarm><Parameter>Median</Parameter><HighAlarm>5</HighAlarm><HighWarning>4</HighWarning><LowWarning>2</LowWarning><LowAlarm>1</LowAlarm></Alarm>");
            Assert.Equal(AlarmParameter.Max, AlarmConfiguration.FromXml(unknownParameter).Parameter);
            // An Alarm element with no children falls back to Max,4000,3999,0,-20 and logs the
            // failure.
            Assert.Equal("Max,4000,3999,0,-20", AlarmConfiguration.FromXml(new XElement("Alarm")).ToString());
            Assert.True(RecordingTests.LogHasLine("AlarmConfiguration.FromXml", "Error in FromXML"));
            // A string with two of its five fields gives the same defaults as empty XML.
            Assert.Equal("Max,4000,3999,0,-20", AlarmConfiguration.GetAlarmConfigurationFromString("Max,1").ToString());

            // Thresholds keep their order: a high alarm below the high warning is not taken.
            alarm.HighAlarmThreshold = 300;
            Assert.Equal(500, alarm.HighAlarmThreshold);

            // A rate-of-change alarm holds only a high limit of 15 and a low limit of -5.
            var roc = new RocAlarmConfiguration(15, -5);
            Assert.Equal("15,-5", RocAlarmConfiguration.FromXml(roc.AsXml()).ToString());
            Assert.Equal("15,-5", RocAlarmConfiguration.GetAlarmConfigurationFromString(roc.ToString()).ToString());
            Assert.Equal("2000,-20", RocAlarmConfiguration.FromXml(new XElement("RocAlarm")).ToString());
            // A rate equal to a limit already counts: 15 is a high alarm and -5 a low alarm, while
            // 0 between them is normal.
            Assert.Equal(AlarmStatus.HighAlarm, RocAlarmConfiguration.GetAlarmStatus(15, roc));
            Assert.Equal(AlarmStatus.Normal, RocAlarmConfiguration.GetAlarmStatus(0, roc));
            Assert.Equal(AlarmStatus.LowAlarm, RocAlarmConfiguration.GetAlarmStatus(-5, roc));
        }

        [Theory]
        [InlineData(100, AlarmStatus.HighAlarm)]
        [InlineData(80, AlarmStatus.HighWarning)]
        [InlineData(50, AlarmStatus.Normal)]
        [InlineData(20, AlarmStatus.LowWarning)]
        [InlineData(10, AlarmStatus.LowAlarm)]
        public void AlarmStatusFollowsTheLevels(double value, AlarmStatus expected)
        {
            // With levels 100, 80, 20 and 10, a value equal to a level takes that level's status,
            // so 80 is a warning and 50 is normal.
            Assert.Equal(expected, new Alarm(new AlarmConfiguration(AlarmParameter.Max, 100, 80, 20, 10), value).Status);
        }

        [Fact]
        public void AlarmWatchesTheValueItsParameterNames()
        {
            // The three values are taken as minimum, mean and maximum: Max watches 120 (high
            // alarm), Mean watches 50 (normal) and Min watches 0 (low alarm).
            Assert.Equal(AlarmStatus.HighAlarm, new Alarm(new AlarmConfiguration(AlarmParameter.Max, 100, 80, 20, 10), 0, 50, 120).Status);
            Assert.Equal(AlarmStatus.Normal, new Alarm(new AlarmConfiguration(AlarmParameter.Mean, 100, 80, 20, 10), 0, 50, 120).Status);
            Assert.Equal(AlarmStatus.LowAlarm, new Alarm(new AlarmConfiguration(AlarmParameter.Min, 100, 80, 20, 10), 0, 50, 120).Status);
        }

        [Fact]
        public void ErrorLogAppendsOneLinePerCall()
        {
            ErrorLogService.Warn(typeof(SettingsTests), "a warning worth one line");
            ErrorLogService.Fatal(typeof(SettingsTests), "a fatal error", new System.InvalidOperationException("its reason"));

            // A warning line carries the level, the full name of the calling method and the
            // message.
            Assert.True(RecordingTests.LogHasLine("WARN", "DalneTec.Tests.SettingsTests.ErrorLogAppendsOneLinePerCall", "a warning worth one line"));
            // A fatal line also carries the exception's type and message after the text.
            Assert.True(RecordingTests.LogHasLine("FATAL", "a fatal error", "System.InvalidOperationException: its reason"));
        }
    }
}
