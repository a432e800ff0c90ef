/*
 * Reads a recorded thermal image file in three parts: a header, fixed-size frames of 16-bit pixel
 * data each followed by per-frame metadata, and an optional XML metadata block. ReadHeader must
 * run first, because it sizes the pixel buffers, builds the temperature correction and, for legacy
 * headers, sets _frameMetaSize. ReadFrame relies on that state to find each frame by index and
 * reuses the same buffers on every call. ReadMetaData needs only the header's MetaDataPos.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Imaging;
using DalneTec.Common.Licensing;
using DalneTec.Common.Settings;
using DalneTec.Common.TemperatureProcessing.TemperatureCorrections;
using FrameDataType = DalneTec.Common.Imaging.FrameDataType;

namespace DalneTec.Common.Recording
{
  public class LandFrameReader
  {
    /// <summary>
    /// Default per-frame metadata size, used when the header comes from ImageFileHeader.FromStream;
    /// LoadLegacyHeader overwrites it. 44 matches ReadFrameMetadata for version 4 and later: ten
    /// 4-byte fields plus an 8-byte emissivity.
    /// </summary>
    private int _frameMetaSize = 44;
    /// <summary>
    /// Pixel count per frame (width times height), set by ReadHeader and used by ReadFrame for both
    /// offsets and copy length.
    /// </summary>
    private int _tempDataSize;
    private ushort[] _frameData;
    private ushort[] _tempDKData;
    /// <summary>
    /// Raw frame bytes at two bytes per pixel, reinterpreted as ushort in ReadFrame.
    /// </summary>
    private byte[] _frameRawData;
    private TemperatureCorrection _correction;

    /// <summary>Serializes the image file header information
    /// from the Land image file to a binary reader.</summary>
    public ImageFileHeader ReadHeader(BinaryReader reader)
    {
      try
      {
        ImageFileHeader header;
        // If the new header format is not recognised, LoadLegacyHeader rereads the file from
        // position 0.
        if (!ImageFileHeader.FromStream(reader.BaseStream, out header))
        {
          // failed to read the new header, we've got an older file
          header = LoadLegacyHeader(reader);
          if (header == null)
            return null;
        }

        // For example, 320x240 gives 76800 pixels, so the raw buffer is 153600 bytes.
        _tempDataSize = header.ImageWidth * header.ImageHeight;
        _frameData = new ushort[_tempDataSize];
        _tempDKData = new ushort[_tempDataSize];
        _frameRawData = new byte[2 * _tempDataSize];
        // The correction is chosen from camera type and calibration labels and supplies the
        // camera's temperature range below.
        _correction = TemperatureCorrectionFactory.GetTemperatureCorrectionInstance(header.CameraType, 
            header.CalLabel1, header.CalLabel2, header.ImageWidth, header.ImageHeight);

        // Older files carry no on-camera settings, so emissivity is forced to 1 and background
        // compensation off.
        if (header.FileVersion < ImageFileHeader.HeaderFileVersion)
        {
          if (header.CameraType == Cameras.ARCBorescope)
          {
            header.OnCameraEmissivity = 1;
            header.OnCameraBgMode = BackgroundMode.Off;
          }
          else
          {
            header.OnCameraEmissivity = 1;
            header.OnCameraBgMode = BackgroundMode.Off;
          }
        }

        // WindowTransmission is stored in thousandths, so 950 becomes 0.95.
        _correction.SetRawInputModifiers(1, header.WindowTransmission / 1000d, false, 0);
        // Casting to short truncates any fractional degrees.
        header.CameraMinTempC = (short)_correction.MinTemperatureC;
        header.CameraMaxTempC = (short)_correction.MaxTemperatureC;
        return header;
      }
      catch (Exception ex)
      {
        ErrorLogService.Error(GetType(), "Exception reading LandRF file header data", ex, "ReadHeader");
        // Logged, then rethrown so the caller still sees the failure.
        throw;
      }
    }

    /// <summary>Serializes the frame data information
    /// from the Land image file to a binary reader.</summary>
    public virtual unsafe ImageFrame ReadFrame(int frameIndex, BinaryReader reader, ImageFileHeader header)
    {
      ImageFrame frame = null;
      try
      {
        // Each frame is pixel data plus metadata: 76800 * 2 + 44 = 153644 bytes, so frame 3 starts
        // at HeaderSize + 460932.
        long sizeWithMeta = _tempDataSize * 2 + _frameMetaSize;
        reader.BaseStream.Position = header.HeaderSize + sizeWithMeta * frameIndex;
        frame = new ImageFrame();
        frame.MetaData.FrameDataType = header.FrameDataType;
        
        // read data first then metadata since we need overall frame metadata (cam width and height
        // on the the data for legacy files for MSX
        reader.BaseStream.Read(_frameRawData, 0, 2 * _tempDataSize);

        // Metadata is read from where the pixel read left the stream, directly after the pixel
        // bytes.
        ReadFrameMetadata(frame, reader, header);
        
        // The byte buffer is viewed as ushort pixels in the platform's byte order.
        fixed (byte* frameRaw = _frameRawData)
        {
          var ptrFrame = (ushort*)frameRaw;
          fixed (ushort* ptrData = _frameData, ptrTemp = _tempDKData)
          {
            // Copies every pixel into _frameData, overwriting the previous frame's values.
            for (int i = 0; i < _tempDataSize; ++i)
            {
              ushort p = ptrFrame[i];
              ptrData[i] = p;
            }
          }
        }

        // For older ARCBorescope files the header takes its emissivity from this frame.
        // ReadFrameMetadata has already copied the header value, so the change reaches later
        // frames only.
        if (header.FileVersion < ImageFileHeader.HeaderFileVersion && header.CameraType == Cameras.ARCBorescope)
        {
          header.OnCameraEmissivity = frame.MetaData.Emissivity;
          header.OnCameraBgMode = BackgroundMode.Off;
        }

        // FrameData is built from the reader's shared buffers, which the next ReadFrame call
        // refills.
        frame.FrameData = new FrameData(_frameData, _tempDKData);
      }
      catch (Exception ex)
      {
        ErrorLogService.Error(GetType(), "Exception reading LandRF file frame data", ex, "ReadFrame");
        throw;
      }
      return frame;
    }

    /// <summary>Reads the ImageFrame's metadata from
    /// a binary reader attached to a LandRF file.</summary>
    protected static void ReadFrameMetadata(ImageFrame frame, BinaryReader reader, ImageFileHeader header)
    {
      // Field order must match the file layout exactly. Before version 4, emissivity is a 4-byte
      // float, making the block 40 bytes instead of 44.
      frame.AmbientC = reader.ReadSingle();
      if (header.FileVersion < 4)
        frame.MetaData.Emissivity = reader.ReadSingle();
      else
        frame.MetaData.Emissivity = reader.ReadDouble();

      // Frame size and camera range come from the header, not from the frame bytes.
      frame.MetaData.FrameWidth = header.ImageWidth;
      frame.MetaData.FrameHeight = header.ImageHeight;
      frame.MetaData.CameraMinTempC = header.CameraMinTempC;
      frame.MetaData.CameraMaxTempC = header.CameraMaxTempC;
      frame.MetaData.BgTempC = reader.ReadSingle();
      frame.ThermocoupleTempC = reader.ReadSingle();
      frame.ThermocoupleStatus = reader.ReadInt32();
      frame.MetaData.MaxTempC = reader.ReadSingle();
      frame.MetaData.MeanTempC = reader.ReadSingle();
      frame.MetaData.MinTempC = reader.ReadSingle();
      frame.MetaData.MaxIndex = reader.ReadInt32();
      frame.MetaData.MinIndex = reader.ReadInt32();

      // On-camera settings come from the header, including any values ReadHeader or ReadFrame
      // adjusted.
      frame.MetaData.OnCameraEmissivity = header.OnCameraEmissivity;
      frame.MetaData.OnCameraBgTemperatureC = header.OnCameraBgTempC;
      frame.MetaData.OnCameraBgMode = header.OnCameraBgMode;
    }

    /// <summary>Reads the ImageFileMetaData from a LandRF file.</summary>
    public ImageFileMetaData ReadMetaData(BinaryReader reader, ImageFileHeader header)
    {
      try
      {
        // Files before version 3, or without a recorded position, get default empty metadata.
        if (header.FileVersion < 3 || header.MetaDataPos == 0)
          return new ImageFileMetaData(new DeviceConfiguration(), new PaletteSettings(), new ApplicationMetaData());

        reader.BaseStream.Position = header.MetaDataPos;
        // The XML is stored as a length-prefixed string in the reader's encoding.
        return ImageFileMetaData.FromXml(XElement.Parse(reader.ReadString()));
      }
      catch (Exception ex)
      {
        // Unlike the header and frame reads, failures here are logged and defaults returned
        // instead of rethrown.
        ErrorLogService.Error(GetType(), "Exception reading LandRF file metadata", ex, "ReadMetaData");
        return new ImageFileMetaData(new DeviceConfiguration(), new PaletteSettings(), new ApplicationMetaData());
      }
    }

    /// <summary>Reads the LandRF file information from a binary reader.</summary>
    /// <remarks>Used to read in legacy LandRF files.</remarks>
    private ImageFileHeader LoadLegacyHeader(BinaryReader reader)
    {
      // Rewinds so parsing starts at the file's beginning whatever the failed new-format attempt
      // consumed.
      reader.BaseStream.Position = 0;
      var header = new ImageFileHeader();
      // All legacy versions share a 12-byte prefix of six 16-bit fields.
      header.FileVersion = reader.ReadUInt16();
      header.ProductCode = (ProductCode)(reader.ReadUInt16());
      header.CameraType = (Cameras)reader.ReadUInt16();
      header.ImageWidth = reader.ReadUInt16();
      header.ImageHeight = reader.ReadUInt16();
      header.WindowTransmission = reader.ReadUInt16();

      // Each version has its own fixed layout, so HeaderSize is a constant per case. Version 0: 12
      // + 2 (frame rate) + 32 + 32 (labels) = 78.
      switch (header.FileVersion)
      {
        case 0:
          // Frame rate is stored in hundredths, so 2500 becomes 25.00.
          header.FrameRate = Math.Round(reader.ReadUInt16() / 100f, 2);
          // Labels are fixed-width ASCII fields; trailing whitespace is trimmed.
          header.CalLabel1 = Encoding.ASCII.GetString(reader.ReadBytes(32)).TrimEnd();
          header.CalLabel2 = Encoding.ASCII.GetString(reader.ReadBytes(32)).TrimEnd();
          header.HeaderSize = 78;
          // Version 0 has no data-type flag or size field, so frames are temperature data with
          // 20-byte metadata.
          header.FrameDataType = FrameDataType.Temperature;
          header.FrameMetaDataSize = 20;
          _frameMetaSize = header.FrameMetaDataSize;
          break;
        case 1:
          header.FrameRate = Math.Round(reader.ReadUInt16() / 100f, 2);
          header.CalLabel1 = Encoding.ASCII.GetString(reader.ReadBytes(32)).TrimEnd();
          header.CalLabel2 = Encoding.ASCII.GetString(reader.ReadBytes(32)).TrimEnd();
          header.HeaderSize = 81;
          // A true flag byte marks raw counts. The two extra fields bring the size to 78 + 1 + 2 =
          // 81.
          header.FrameDataType = reader.ReadBoolean() ? FrameDataType.RawCounts : FrameDataType.Temperature;
          header.FrameMetaDataSize = reader.ReadUInt16();
          _frameMetaSize = header.FrameMetaDataSize;
          break;
        case 2:
          header.FrameRate = Math.Round(reader.ReadUInt16() / 100f, 2);
          // Labels widen to 96 bytes each: 14 + 192 + 3 = 209.
          header.CalLabel1 = Encoding.ASCII.GetString(reader.ReadBytes(96)).TrimEnd();
          header.CalLabel2 = Encoding.ASCII.GetString(reader.ReadBytes(96)).TrimEnd();
          header.HeaderSize = 209;
          header.FrameDataType = reader.ReadBoolean() ? FrameDataType.RawCounts : FrameDataType.Temperature;
          header.FrameMetaDataSize = reader.ReadUInt16();
          _frameMetaSize = header.FrameMetaDataSize;
          break;
        case 3:
        case 4:
          header.FrameRate = Math.Round(reader.ReadUInt16() / 100f, 2);
          header.CalLabel1 = Encoding.ASCII.GetString(reader.ReadBytes(96)).TrimEnd();
          header.CalLabel2 = Encoding.ASCII.GetString(reader.ReadBytes(96)).TrimEnd();
          header.HeaderSize = 217;
          header.FrameDataType = reader.ReadBoolean() ? FrameDataType.RawCounts : FrameDataType.Temperature;
          header.FrameMetaDataSize = reader.ReadUInt16();
          _frameMetaSize = header.FrameMetaDataSize;
          // Versions 3 and 4 add an 8-byte position of the XML metadata block, giving 217.
          header.MetaDataPos = reader.ReadInt64();
          break;
        case 5:
          header.FrameRate = Math.Round(reader.ReadUInt16() / 100f, 2);
          // Labels widen to 120 bytes: 14 + 240 + 3 + 8 = 265.
          header.CalLabel1 = Encoding.ASCII.GetString(reader.ReadBytes(120)).TrimEnd();
          header.CalLabel2 = Encoding.ASCII.GetString(reader.ReadBytes(120)).TrimEnd();
          header.HeaderSize = 265;
          header.FrameDataType = reader.ReadBoolean() ? FrameDataType.RawCounts : FrameDataType.Temperature;
          header.FrameMetaDataSize = reader.ReadUInt16();
          _frameMetaSize = header.FrameMetaDataSize;
          header.MetaDataPos = reader.ReadInt64();
          break;
        case 6:
          header.FrameRate = Math.Round(reader.ReadUInt16() / 100f, 2);
          header.CalLabel1 = Encoding.ASCII.GetString(reader.ReadBytes(120)).TrimEnd();
          header.CalLabel2 = Encoding.ASCII.GetString(reader.ReadBytes(120)).TrimEnd();
          header.HeaderSize = 285;
          header.FrameDataType = reader.ReadBoolean() ? FrameDataType.RawCounts : FrameDataType.Temperature;
          header.FrameMetaDataSize = reader.ReadUInt16();
          _frameMetaSize = header.FrameMetaDataSize;
          // Version 6 adds capture ticks and a 12-byte ASCII time zone field, giving 285.
          header.DateTimeTicks = reader.ReadInt64();
          header.TimeZoneOffSet = Encoding.ASCII.GetString(reader.ReadBytes(12)).TrimEnd();
          header.MetaDataPos = reader.ReadInt64();
          break;
        case 7:
          // Version 7 stores frame rate as an 8-byte double instead of hundredths, giving 291.
          header.FrameRate = reader.ReadDouble();
          header.CalLabel1 = Encoding.ASCII.GetString(reader.ReadBytes(120)).TrimEnd();
          header.CalLabel2 = Encoding.ASCII.GetString(reader.ReadBytes(120)).TrimEnd();
          header.HeaderSize = 291;
          header.FrameDataType = reader.ReadBoolean() ? FrameDataType.RawCounts : FrameDataType.Temperature;
          header.FrameMetaDataSize = reader.ReadUInt16();
          _frameMetaSize = header.FrameMetaDataSize;
          header.DateTimeTicks = reader.ReadInt64();
          header.TimeZoneOffSet = Encoding.ASCII.GetString(reader.ReadBytes(12)).TrimEnd();
          header.MetaDataPos = reader.ReadInt64();
          break;
        default:
          // An unknown version yields null, which ReadHeader passes on as null.
          return null;
      }

      return header;
    }
  }
}
