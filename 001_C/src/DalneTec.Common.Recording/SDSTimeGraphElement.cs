/*
 * Represents one sample of the slag-detection timeline and gives it two encodings. ToBytes
 * produces a fixed-size little-endian binary record, which the settings XML uses, and ToString
 * produces a comma-separated text line.
 */
using System;
using System.IO;

namespace DalneTec.Common.Recording
{
  public class SDSTimeGraphElement
  {
    public DateTime TimeStamp { get; set; }

    public float SteelPercent { get; set; }

    public float SlagPercent { get; set; }

    public bool AlarmStatus { get; set; }

    public float TotalSteelPercent { get; set; }

    public float TotalSlagPercent { get; set; }

    public bool WarningStatus { get; set; }

    public bool IsTapInProgress { get; set; }

    public double DetectionAreaX { get; set; }

    public double DetectionAreaY { get; set; }

    public int DetectionAreaWidth { get; set; }

    public int TapRunTime { get; set; }

    public int TapRemainingTime { get; set; }

    public string[] UserValueArr { get; set; }

    public ulong TimeSpanTicks { get; set; }

    /// <summary>
    /// Each call creates a new MemoryStream and BinaryWriter, stores them in the fields and writes
    /// the current property values. Floats and ints take 4 bytes each, bools 1, and doubles and the
    /// ulong 8 each, giving 55 bytes in this fixed order. TimeStamp and UserValueArr are not part
    /// of the record.
    /// </summary>
    public byte[] ToBytes()
    {
      _stream = new MemoryStream();
      _binaryWriter = new BinaryWriter(_stream);
      _binaryWriter.Write(SteelPercent);
      _binaryWriter.Write(SlagPercent);
      _binaryWriter.Write(TotalSteelPercent);
      _binaryWriter.Write(TotalSlagPercent);
      _binaryWriter.Write(AlarmStatus);
      _binaryWriter.Write(WarningStatus);
      _binaryWriter.Write(TapRunTime);
      _binaryWriter.Write(TapRemainingTime);
      _binaryWriter.Write(IsTapInProgress);
      _binaryWriter.Write(DetectionAreaX);
      _binaryWriter.Write(DetectionAreaY);
      _binaryWriter.Write(DetectionAreaWidth);
      _binaryWriter.Write(TimeSpanTicks);
      return _stream.ToArray();
    }

    public override string ToString()
    {
      return string.Format("{0},{1},{2},{3},{4},", TimeStamp, SteelPercent, SlagPercent, AlarmStatus, TotalSteelPercent) + string.Format("{0},{1},{2},{3},", TotalSlagPercent, WarningStatus, IsTapInProgress, DetectionAreaX) + string.Format("{0},{1},{2},{3},{4}:", DetectionAreaY, DetectionAreaWidth, TapRunTime, TapRemainingTime, UserValueArr);
    }

    private MemoryStream _stream;

    private BinaryWriter _binaryWriter;
  }
}
