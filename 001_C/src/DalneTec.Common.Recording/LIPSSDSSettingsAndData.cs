/*
 * Holds slag-detection settings plus a timeline of per-sample results, and turns them into one XML
 * tree named SlagMetaData with a SlagSettings block and a SlagResults element. AsString flattens
 * AsXml into a single unindented string. The results list is packed as the binary form of each
 * element joined end to end, then Base64-encoded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace DalneTec.Common.Recording
{
  public class LIPSSDSSettingsAndData
  {
    /// <summary>
    /// The order of this list sets the order of records in SlagResults; an empty list yields an
    /// empty Base64 string.
    /// </summary>
    public List<SDSTimeGraphElement> SDSTimeGraphElementList = new List<SDSTimeGraphElement>();

    public bool UseTapTemp { get; set; }

    public int TapTemperature { get; set; }

    public int T1 { get; set; }

    public int T2 { get; set; }

    public int T3 { get; set; }

    public bool IsSteelAlarm { get; set; }

    public int AlarmThreshold { get; set; }

    public int AlarmFrameCount { get; set; }

    public Rect DetectionArea { get; set; }

    public bool IsAutoTrack { get; set; }

    public int MinimumStreamWidth { get; set; }

    public int StreamBoundary { get; set; }

    public bool IsAutoTap { get; set; }

    public int AutoTapPixelCount { get; set; }

    public int TriggerFrameCount { get; set; }

    public bool IsAutoEndTap { get; set; }

    public TimeSpan EndTapTime { get; set; }

    public float SteelPercentTotal { get; set; }

    public float SlagPercentTotal { get; set; }

    /// <summary>
    /// String dump of LIPS LMS Slag MetaData
    /// </summary>
    /// <returns></returns>
    public string AsString()
    {
      // DisableFormatting keeps the whole tree on one line with no indentation whitespace.
      return AsXml().ToString(SaveOptions.DisableFormatting);
    }

    public XElement AsXml()
    {
      // DetectionArea is written as Left, Top, Right and Bottom, not as position and size, and
      // EndTapTime is written in XML duration form, so five minutes becomes PT5M. The elements
      // after EndTapTime carry fixed values that no property of this class supplies. Each
      // SlagResults record is the 55-byte output of SDSTimeGraphElement.ToBytes, so two elements
      // give 110 bytes and a 148-character Base64 string.
      return new XElement("SlagMetaData", new XElement("Version", 1.0),
        new XElement("SlagSettings", new XElement("Version", 1.0), new XElement("UseTapTemp", UseTapTemp), new XElement("TapTemperature", TapTemperature), new XElement("T1", T1), new XElement("T2", T2), new XElement("T3", T3), new XElement("IsSteelAlarm", IsSteelAlarm), new XElement("AlarmThreshold", AlarmThreshold), new XElement("WarningThreshold", AlarmThreshold), new XElement("AlarmFrameCount", AlarmFrameCount), new XElement("DetectionArea", new XElement("Left", DetectionArea.Left), new XElement("Top", DetectionArea.Top), new XElement("Right", DetectionArea.Right), new XElement("Bottom", DetectionArea.Bottom)), new XElement("IsAutoTrack", IsAutoTrack), new XElement("MinStreamWidth", MinimumStreamWidth), new XElement("StreamBoundary", StreamBoundary), new XElement("IsAutoTap", IsAutoTap), new XElement("AutoTapPixelCount", AutoTapPixelCount), new XElement("TriggerFrameCount", TriggerFrameCount), new XElement("IsAutoEndTap", IsAutoEndTap), new XElement("EndTapTime", EndTapTime),
        new XElement("EnableAutoTapRecording", true), new XElement("FrameRate", 7.5f), new XElement("RecordingPath", "C:\\Recordings"), new XElement("IsTapNumberFromIO", false), new XElement("UserDataTag1", ""), new XElement("UserDataTag2", ""), new XElement("UserDataTag3", ""), new XElement("UserDataTag4", ""), new XElement("UserDataTag5", "")), new XElement("SlagResults", Convert.ToBase64String(SDSTimeGraphElementList.Select(x => x.ToBytes()).SelectMany(a => a).ToArray())));
    }
  }
}
