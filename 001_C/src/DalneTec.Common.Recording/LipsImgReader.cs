/*
 * Loads a single-image thermal file into memory and parses its variable-layout header to recover
 * image size, palette, calibration labels, emissivity, ambient and thermocouple values, then
 * serves the one stored image as a frame with temperature statistics. The constructor opens the
 * file and calls ReadHeader at once. ReadHeader copies out the pixel bytes and picks a
 * temperature-correction object for the detected camera type. ReadFrame copies those pixels,
 * builds or reuses a raw-to-deciKelvin lookup table through that correction object, and fills the
 * frame's data and its min, max and mean values.
 */
using System;
using System.IO;
using System.Text;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Imaging;
using DalneTec.Common.Settings;
using DalneTec.Common.TemperatureProcessing;
using DalneTec.Common.TemperatureProcessing.TemperatureCorrections;

namespace DalneTec.Common.Recording
{
  internal class LipsImgReader : IImageFileReader, IDisposable
  {
    /// <summary>
    /// The header is parsed here, so a malformed file makes construction throw, and ReadHeader
    /// disposes the stream before rethrowing.
    /// </summary>
    public LipsImgReader(string path)
    {
      _filePath = path;
      _fileStream = new FileStream(_filePath, FileMode.Open, FileAccess.Read);
      _metaData = new ImageFileMetaData(new DeviceConfiguration(), new PaletteSettings(), new ApplicationMetaData());
      _header = ReadHeader();
    }

    public ImageFileMetaData MetaData
    {
      get
      {
        return _metaData;
      }
    }

    public ImageFileHeader Header
    {
      get
      {
        return _header;
      }
    }

    /// <summary>
    /// The format holds one image, so every ReadFrame call returns that same image whatever index
    /// is passed.
    /// </summary>
    public int FrameCount
    {
      get
      {
        return 1;
      }
    }

    public int ImageWidth
    {
      get
      {
        return _imageWidth;
      }
    }

    public int ImageHeight
    {
      get
      {
        return _imageHeight;
      }
    }

    /// <summary>
    /// Set from the NIR calibration block in ReadHeader; for other camera types it stays 0 unless a
    /// caller sets it, and ReadHeader copies it into CameraMinTempC.
    /// </summary>
    public int TRangeMin
    {
      get { return _tRangeMin; }
      set { _tRangeMin = value; }
    }

    public int TRangeMax
    {
      get { return _tRangeMax; }
      set { _tRangeMax = value; }
    }

    /// <summary>
    /// Walks the buffer with a running offset, pos, and skips fields this reader does not use.
    /// Every skip must match the file's layout exactly, because each later read depends on the
    /// offset reached so far. Version bytes in the file decide which optional fields are present.
    /// </summary>
    public ImageFileHeader ReadHeader()
    {
      ImageFileHeader imageFileHeader;
      try
      {
        imageFileHeader = new ImageFileHeader();
        // The whole file is read into memory at once, and all later parsing reads from this buffer
        // rather than from the stream.
        int fileLength = (int)_fileStream.Length;
        _imgFileBuffer = new byte[fileLength];
        _fileStream.Read(_imgFileBuffer, 0, fileLength);
        // Bytes 0 to 3 hold a four-character signature that later selects the camera type, and
        // byte 4 is the file version.
        _headerASCII = Encoding.UTF8.GetString(_imgFileBuffer, 0, 4);
        int fileVersion = _imgFileBuffer[4];
        int pos = 5;
        string ignored;
        pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out ignored);
        pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out ignored);
        ++pos;
        // Width and height each sit in a four-byte slot of which only the first two bytes are
        // read, so pos moves by 4 after each one.
        ushort width = BitConverter.ToUInt16(_imgFileBuffer, pos);
        imageFileHeader.ImageWidth = width;
        _imageWidth = width;
        pos += 4;
        ushort height = BitConverter.ToUInt16(_imgFileBuffer, pos);
        imageFileHeader.ImageHeight = height;
        _imageHeight = height;
        pos += 4;
        if (fileVersion >= 128)
          pos += 4;
        byte layoutVersion = _imgFileBuffer[pos++];
        // Unless the layout version is above 1, the table is taken to be 4 columns by 2 rows.
        int tableColumns = 4;
        int tableRows = 2;
        if (layoutVersion > 1)
        {
          pos += 4;
          tableColumns = _imgFileBuffer[pos++];
          tableRows = _imgFileBuffer[pos++];
        }
        // Skips one byte per column plus four bytes per cell; with the default 4 by 2 table that
        // is 4 + 2 * 4 * 4 = 36 bytes.
        pos += tableColumns + tableRows * tableColumns * 4;
        pos += 61;
        if (layoutVersion > 2)
          pos += 8;
        if (layoutVersion > 3)
          pos += 12;
        if (layoutVersion > 4)
          pos += 8;
        // A block of blockWidth * blockHeight bytes follows and is skipped; negative sizes are
        // rejected before they could move pos backwards.
        short blockWidth = BitConverter.ToInt16(_imgFileBuffer, pos);
        pos += 2;
        short blockHeight = BitConverter.ToInt16(_imgFileBuffer, pos);
        pos += 2;
        if (blockWidth < 0 || blockHeight < 0)
          throw new InvalidDataException("Invalid block dimensions in image file header");
        pos += blockHeight * blockWidth;
        // Computed as a long so that a large width * height cannot overflow before the bounds
        // check; a 320 by 240 image needs 153,600 bytes of two-byte pixels.
        long imageBytesLong = (long)width * height * 2;
        if (pos < 0 || pos > _imgFileBuffer.Length || imageBytesLong > _imgFileBuffer.Length - pos)
          throw new InvalidDataException("Image data exceeds file length");
        int imageBytes = (int)imageBytesLong;
        _image = new byte[imageBytes];
        Buffer.BlockCopy(_imgFileBuffer, pos, _image, 0, imageBytes);
        pos += imageBytes;
        // Sized in ushorts so that the width * height * 2 bytes ReadFrame copies into it fill it
        // exactly.
        _convertedImage = new ushort[width * height];
        byte palette = _imgFileBuffer[pos++];
        _metaData.PaletteSettings.SelectedPalette = palette;
        pos += 2;
        byte userDataFlag = _imgFileBuffer[pos++];
        // When the flag is 1, five user entries follow, each made of a four-byte value and two
        // length-prefixed strings.
        if (userDataFlag == 1)
        {
          for (int index = 0; index < 5; ++index)
          {
            pos += 4;
            pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out ignored);
            pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out ignored);
          }
        }
        byte paletteVersion = _imgFileBuffer[pos++];
        // Palette version 5 and above carries the palette range, written maximum first, followed
        // by the calibration labels.
        if (paletteVersion >= 5)
        {
          pos += 16;
          float rangeMax = BitConverter.ToSingle(_imgFileBuffer, pos);
          pos += 4;
          float rangeMin = BitConverter.ToSingle(_imgFileBuffer, pos);
          pos += 4;
          // Convert.ToInt32 rounds to the nearest integer with ties to even, so 1200.5 becomes
          // 1200 and 1201.5 becomes 1202.
          _metaData.PaletteSettings.PaletteRangeMinC = Convert.ToInt32(rangeMin);
          _metaData.PaletteSettings.PaletteRangeMaxC = Convert.ToInt32(rangeMax);
          pos += 8;
          string calLabel1;
          pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out calLabel1);
          imageFileHeader.CalLabel1 = calLabel1;
          string calLabel2;
          pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out calLabel2);
          imageFileHeader.CalLabel2 = calLabel2;
          // For the FTID signature, the first two characters of the second label choose between
          // the two camera types; a label shorter than two characters makes Substring throw, and
          // the catch below logs the exception and rethrows it.
          if (_headerASCII == "FTID")
          {
            if (calLabel2.Substring(0, 2) == "81")
              _cameraType = Cameras.ARC;
            else
              _cameraType = Cameras.FTIEA;
          }
          pos += 24;
          pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out ignored);
          pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out ignored);
          pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out ignored);
          pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out ignored);
          pos += 8;
          if (paletteVersion > 5)
            pos += 4;
          if (paletteVersion > 6)
            pos += 4;
        }
        pos += 5;
        pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out ignored);
        pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out ignored);
        pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out ignored);
        pos += 24;
        pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out ignored);
        pos += 8;
        // NARC and NIRD override any camera type chosen above, and NARC files hold temperatures
        // rather than raw brightness; other signatures keep the earlier value.
        switch (_headerASCII)
        {
          case "NARC":
            _cameraType = Cameras.ARCBorescope;
            imageFileHeader.FrameDataType = FrameDataType.Temperature;
            break;
          case "NIRD":
            _cameraType = Cameras.NIR;
            break;
        }
        // Non-NIR files place the thermocouple values, emissivity and ambient at different offsets
        // depending on the file version.
        if (_cameraType != Cameras.NIR)
        {
          // At exactly version 129 only the thermocouple values are read, so emissivity and
          // ambient keep their defaults of 1 and 25.
          if (fileVersion >= 129)
          {
            int thermocoupleTemp = BitConverter.ToInt32(_imgFileBuffer, pos);
            pos += 4;
            int thermocoupleStatus = BitConverter.ToInt32(_imgFileBuffer, pos);
            pos += 4;
            _imgThermocoupleTemp = thermocoupleTemp;
            _imgThermocoupleStatus = thermocoupleStatus;
            if (fileVersion >= 130)
            {
              if (fileVersion >= 131)
                pos += 4;
              byte extraBlockFlag = _imgFileBuffer[pos++];
              // The extra block is 8 bytes followed by four 77-byte entries, 316 bytes in all.
              if (extraBlockFlag == 1)
              {
                pos += 8;
                for (int index = 0; index < 4; ++index)
                  pos += 1 + 76;
              }
              byte emissivityVersion = _imgFileBuffer[pos++];
              // Emissivity version 23 and above adds four bytes before the emissivity value.
              if (emissivityVersion >= 23)
                pos += 4;
              _imgEmissivity = BitConverter.ToSingle(_imgFileBuffer, pos);
              pos += 4;
              pos += 12;
              _imgAmbient = BitConverter.ToSingle(_imgFileBuffer, pos);
              pos += 4;
            }
          }
          else
          {
            byte emissivityVersion = _imgFileBuffer[pos++];
            if (emissivityVersion >= 23)
              pos += 4;
            _imgEmissivity = BitConverter.ToSingle(_imgFileBuffer, pos);
            pos += 4;
            pos += 12;
            _imgAmbient = BitConverter.ToSingle(_imgFileBuffer, pos);
            pos += 4;
          }
        }
        else
        {
          // NIR files carry a size-prefixed calibration block that supplies the temperature range
          // and the label fields. When its size is 0 or less none of it is read, and TRangeMin and
          // TRangeMax keep their current values.
          int calibrationBlockSize = BitConverter.ToInt32(_imgFileBuffer, pos);
          pos += 4;
          if (calibrationBlockSize > 0)
          {
            byte calibrationVersion = _imgFileBuffer[pos++];
            pos += 16;
            _imgAmbient = BitConverter.ToSingle(_imgFileBuffer, pos);
            pos += 4;
            byte labelType = _imgFileBuffer[pos++];
            pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out ignored);
            string calLabel;
            pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out calLabel);
            TRangeMin = BitConverter.ToInt32(_imgFileBuffer, pos);
            pos += 4;
            TRangeMax = BitConverter.ToInt32(_imgFileBuffer, pos);
            pos += 4;
            int analog1OutPolarity = BitConverter.ToInt32(_imgFileBuffer, pos);
            pos += 4;
            int analog2OutPolarity = BitConverter.ToInt32(_imgFileBuffer, pos);
            pos += 4;
            int lensId = BitConverter.ToInt32(_imgFileBuffer, pos);
            pos += 4;
            float distCalSlope = BitConverter.ToSingle(_imgFileBuffer, pos);
            pos += 4;
            int fiSlope = BitConverter.ToInt32(_imgFileBuffer, pos);
            pos += 4;
            pos += 4;
            int distCalIntercept = BitConverter.ToInt32(_imgFileBuffer, pos);
            pos += 4;
            float cameraSwCalTemp = BitConverter.ToSingle(_imgFileBuffer, pos);
            pos += 4;
            var ftie1000CalibrationLabelParser = new Ftie1000CalibrationLabelParser();
            // For NIR files the second calibration label is rebuilt from the numeric calibration
            // fields rather than read as a string.
            string calLabel2 = ftie1000CalibrationLabelParser.CreateCalibrationLabel(labelType, calLabel, fiSlope, analog1OutPolarity, TRangeMin, TRangeMax, cameraSwCalTemp, analog2OutPolarity, lensId, distCalIntercept, distCalSlope);
            imageFileHeader.CalLabel2 = calLabel2;
            pos += 4;
            if (calibrationVersion > 1)
              pos = DeserialiseCStringValueFromArray(_imgFileBuffer, pos, out ignored);
          }
          if (fileVersion >= 129)
          {
            int thermocoupleTemp = BitConverter.ToInt32(_imgFileBuffer, pos);
            pos += 4;
            int thermocoupleStatus = BitConverter.ToInt32(_imgFileBuffer, pos);
            pos += 4;
            _imgThermocoupleTemp = thermocoupleTemp;
            _imgThermocoupleStatus = thermocoupleStatus;
          }
          byte emissivityVersion = _imgFileBuffer[pos++];
          if (emissivityVersion >= 23)
            pos += 4;
          _imgEmissivity = BitConverter.ToSingle(_imgFileBuffer, pos);
          pos += 4;
          pos += 12;
          _imgAmbient = BitConverter.ToSingle(_imgFileBuffer, pos);
          pos += 4;
        }
        imageFileHeader.CameraType = _cameraType;
        // WindowTransmission is in thousandths, so 1000 reaches the correction as 1000 / 1000.0 =
        // 1.0. Frame rate and background mode are fixed. On-camera emissivity stays 1.0 except for
        // ARCBorescope files, which use the emissivity read from the file.
        imageFileHeader.WindowTransmission = 1000;
        imageFileHeader.FrameRate = 10.0;
        imageFileHeader.OnCameraEmissivity = 1.0;
        imageFileHeader.OnCameraBgMode = BackgroundMode.Off;
        if (_cameraType == Cameras.ARCBorescope)
          imageFileHeader.OnCameraEmissivity = _imgEmissivity;
        // The correction object chosen here from camera type, labels and image size is the one
        // ReadFrame later uses to build its lookup table.
        _correction = TemperatureCorrectionFactory.GetTemperatureCorrectionInstance(_cameraType, imageFileHeader.CalLabel1, imageFileHeader.CalLabel2, width, height);
        _correction.SetRawInputModifiers(imageFileHeader.OnCameraEmissivity, imageFileHeader.WindowTransmission / 1000.0, false, 0.0);
        imageFileHeader.CameraMinTempC = (short)TRangeMin;
        imageFileHeader.CameraMaxTempC = (short)TRangeMax;
      }
      catch (Exception ex)
      {
        // A parse failure is logged, the stream is closed and the exception is rethrown, so the
        // constructor fails instead of leaving a half-read header behind.
        ErrorLogService.Error(GetType(), "Exception reading LIPS IMG header data", ex, "ReadHeader");
        _fileStream.Dispose();
        throw;
      }
      return imageFileHeader;
    }

    public ImageFrame ReadNextFrame()
    {
      ImageFrame frame = null;
      ReadFrame(1, ref frame);
      return frame;
    }

    /// <summary>
    /// indx is not used, and the frame's metadata, pixels and statistics always come from the one
    /// image read by ReadHeader. A null frame is replaced with a new one; otherwise the caller's
    /// frame is refilled in place.
    /// </summary>
    public void ReadFrame(int indx, ref ImageFrame frame)
    {
      if (frame == null)
        frame = new ImageFrame();
      frame.MetaData.FrameDataType = _header.FrameDataType;
      frame.MetaData.FrameWidth = _header.ImageWidth;
      frame.MetaData.FrameHeight = _header.ImageHeight;
      frame.MetaData.CameraMinTempC = _header.CameraMinTempC;
      frame.MetaData.CameraMaxTempC = _header.CameraMaxTempC;
      frame.MetaData.OnCameraEmissivity = _header.OnCameraEmissivity;
      frame.MetaData.OnCameraBgMode = _header.OnCameraBgMode;
      frame.MetaData.OnCameraBgTemperatureC = _header.OnCameraBgTempC;
      if (_image == null)
        throw new ArgumentNullException("_image");
      if (_convertedImage == null)
        throw new ArgumentNullException("_convertedImage");
      if (_correction == null)
        throw new ArgumentNullException("_correction");
      // Reinterprets the raw pixel bytes as ushort values; _image.Length is width * height * 2
      // bytes, which exactly fills _convertedImage.
      Buffer.BlockCopy(_image, 0, _convertedImage, 0, _image.Length);
      frame.MetaData.Emissivity = _imgEmissivity;
      frame.AmbientC = _imgAmbient;
      frame.ThermocoupleTempC = _imgThermocoupleTemp;
      frame.ThermocoupleStatus = _imgThermocoupleStatus;
      if (_cameraType == Cameras.NIR)
      {
        // The lookup table is cached between calls. For NIR it is rebuilt when emissivity or
        // ambient has changed, and for other cameras only when emissivity has changed. Both values
        // come from fields set only in ReadHeader, so the table is built on the first call and
        // reused after that.
        if (_b2tLUT == null || _lutEm != frame.MetaData.Emissivity || _lutTemp != frame.AmbientC)
        {
          _correction.PopulateLookupTableRawToTemperaturedK(ref _b2tLUT, frame.MetaData.Emissivity, frame.AmbientC, 0.0, BackgroundMode.Off);
          _lutEm = frame.MetaData.Emissivity;
          _lutTemp = frame.AmbientC;
        }
      }
      else if (_b2tLUT == null || _lutEm != frame.MetaData.Emissivity)
      {
        _correction.PopulateLookupTableRawToTemperaturedK(ref _b2tLUT, frame.MetaData.Emissivity, frame.AmbientC, 0.0, BackgroundMode.Off);
        _lutEm = frame.MetaData.Emissivity;
        _lutTemp = frame.AmbientC;
      }
      if (_b2tLUT == null)
        throw new ArgumentNullException("_b2tLUT");
      int length = _imageWidth * _imageHeight;
      var image = new ushort[length];
      var tempImage = new ushort[length];
      // These start values let the first pixel replace both min and max unless it is 65535 or 0.
      // If every pixel is 0, MaxIndex stays int.MinValue; if every pixel is 65535, MinIndex stays
      // 0.
      ushort imgMinRaw = ushort.MaxValue;
      ushort imgMaxRaw = 0;
      float imgMax = float.MinValue;
      int imgMaxIndex = int.MinValue;
      float imgMin = float.MaxValue;
      int imgMinIndex = 0;
      float imgMean = 0.0f;
      long tempSum = 0;
      // Brightness pixels are raw counts mapped through the table to deciKelvin. Min and max
      // temperatures come from the table entries for the lowest and highest raw counts. The mean
      // is the integer average of the deciKelvin values, converted to Celsius.
      if (frame.MetaData.FrameDataType == FrameDataType.Brightness)
      {
        for (int index = 0; index < length; ++index)
        {
          image[index] = _convertedImage[index];
          if (image[index] < imgMinRaw)
          {
            imgMinRaw = image[index];
            imgMinIndex = index;
          }
          if (image[index] > imgMaxRaw)
          {
            imgMaxRaw = image[index];
            imgMaxIndex = index;
          }
          ushort temperaturedK = _b2tLUT[image[index]];
          tempImage[index] = temperaturedK;
          tempSum += temperaturedK;
        }
        imgMin = TemperatureConverter.ConvertDeciKelvinToCelsius(_b2tLUT[imgMinRaw], false);
        imgMean = TemperatureConverter.ConvertDeciKelvinToCelsius((int)(tempSum / length), false);
        imgMax = TemperatureConverter.ConvertDeciKelvinToCelsius(_b2tLUT[imgMaxRaw], false);
      }
      else
      {
        // Temperature pixels already hold tenths of a degree Celsius, and adding 2731 turns them
        // into tenths of a kelvin, so a raw 2500 is stored as 5231 and reported as 250.0 °C.
        for (int index = 0; index < length; ++index)
        {
          image[index] = _convertedImage[index];
          if (image[index] < imgMinRaw)
          {
            imgMinRaw = image[index];
            imgMinIndex = index;
          }
          if (image[index] > imgMaxRaw)
          {
            imgMaxRaw = image[index];
            imgMaxIndex = index;
          }
          ushort temperaturedC = image[index];
          tempImage[index] = (ushort)(temperaturedC + 2731);
          tempSum += temperaturedC;
        }
        imgMin = imgMinRaw / 10f;
        // The mean divides the deciCelsius sum by 10 and then by the pixel count, so pixels of
        // 2500 and 2510 give 5010 / 10 / 2 = 250.5.
        imgMean = (float)tempSum / 10f / length;
        imgMax = imgMaxRaw / 10f;
      }
      // The frame keeps both the raw pixel array and the deciKelvin array.
      frame.FrameData = new FrameData(image, tempImage);
      frame.MetaData.MaxTempC = imgMax;
      frame.MetaData.MaxIndex = imgMaxIndex;
      frame.MetaData.MinTempC = imgMin;
      frame.MetaData.MinIndex = imgMinIndex;
      frame.MetaData.MeanTempC = imgMean;
      frame.FrameRate = _header.FrameRate;
      // The background temperature is always reported as -50 °C.
      frame.MetaData.BgTempC = -50f;
    }

    /// <summary>
    /// Reads a string stored as a one-byte length (0 to 255) followed by that many UTF-8 bytes, and
    /// returns the offset just past it. A length byte of 3 at offset 10 yields those three bytes as
    /// the string and returns 14, while a length of 0 yields an empty string and returns 11.
    /// </summary>
    private static int DeserialiseCStringValueFromArray(byte[] array, int index, out string value)
    {
      value = "";
      int utfValueLen = array[index];
      ++index;
      if (utfValueLen > 0)
      {
        if (index < 0 || utfValueLen > array.Length - index)
          throw new InvalidDataException("String length exceeds file length");
        value = Encoding.UTF8.GetString(array, index, utfValueLen);
        index += utfValueLen;
      }
      return index;
    }

    /// <summary>
    /// ReadFrame works only from in-memory buffers, so the stream is no longer needed once the
    /// header has been read.
    /// </summary>
    public void Dispose()
    {
      _fileStream.Close();
      _fileStream.Dispose();
    }

    private readonly ImageFileMetaData _metaData;
    private readonly ImageFileHeader _header;
    private readonly string _filePath;
    private string _headerASCII = string.Empty;
    private readonly FileStream _fileStream;
    private ushort[] _convertedImage;
    private Cameras _cameraType;
    /// <summary>
    /// Raw pixel bytes copied from the file, two per pixel.
    /// </summary>
    private byte[] _image;
    /// <summary>
    /// Whole file contents; all parsing reads from here.
    /// </summary>
    private byte[] _imgFileBuffer;
    /// <summary>
    /// Defaults used when the file's layout carries no emissivity or ambient value.
    /// </summary>
    private float _imgEmissivity = 1f;
    private float _imgAmbient = 25f;
    private TemperatureCorrection _correction;
    /// <summary>
    /// Maps a raw count to temperature in tenths of a kelvin; it is rebuilt only when _lutEm or
    /// _lutTemp no longer match the frame.
    /// </summary>
    private ushort[] _b2tLUT;
    private double _lutEm;
    private float _lutTemp;
    private float _imgThermocoupleTemp;
    private int _imgThermocoupleStatus;
    private int _imageWidth;
    private int _imageHeight;
    private int _tRangeMin;
    private int _tRangeMax;
  }
}
