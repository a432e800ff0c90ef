/*
 * Reads a binary thermal recording: a header of camera, size, rate and calibration fields, then
 * fixed-size frame records, optionally followed by TM and SDS settings blocks. The constructor
 * parses the header right away. The parse picks the camera type and the image geometry, builds the
 * temperature correction, and seeds the palette and alarm metadata. It also sizes the buffers that
 * every later frame read reuses. ReadFrame and ReadNextFrame seek to one record, copy its 16-bit
 * pixels, and decode the per-frame metadata stored in the image's last line. They then turn raw
 * values into deci-Kelvin temperatures and min/max/mean statistics. Dispose closes the underlying
 * stream.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using DalneTec.Common.AoiAlarms;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Imaging;
using DalneTec.Common.Settings;
using DalneTec.Common.TemperatureProcessing;
using DalneTec.Common.TemperatureProcessing.TemperatureCorrections;

namespace DalneTec.Common.Recording
{
    /// <summary>
    /// Owns the stream passed in or opened from a path. Holds the header-derived geometry plus the
    /// shared read buffers, correction object and lookup table that each frame read depends on.
    /// </summary>
    internal class LipsErfReader : IImageFileReader, IDisposable
    {
        /// <summary>
        /// Created in the constructor with default device, palette and application sections.
        /// ReadHeader then sets its ambient alarm and palette range, and SDS parsing may replace
        /// its ApplicationMetaData.
        /// </summary>
        private readonly ImageFileMetaData _metaData;

        private readonly ImageFileHeader _header;

        /// <summary>
        /// Bytes per frame record on disk: a 16-byte prefix plus _imageFrameSize. It is both the
        /// read length for one frame and the stride between frames. Example: a frame size of 38720
        /// gives 38736.
        /// </summary>
        private int _imageSize;

        /// <summary>
        /// Raw record buffer of _imageSize bytes, allocated once in ReadHeader and overwritten by
        /// every ReadFrame call.
        /// </summary>
        private byte[] _image;

        /// <summary>
        /// 16-bit view of the pixels after the 16-byte prefix. It holds width × (height + 1)
        /// values, so the block copy of _imageSize − 16 bytes must fit in it.
        /// </summary>
        private ushort[] _convertedImage;

        private readonly string _filePath;

        private readonly Stream _fileStream;

        /// <summary>
        /// Only ReadNextFrame advances this; ReadFrame with an explicit index leaves it unchanged.
        /// </summary>
        private int _currentFrame;

        /// <summary>
        /// Built once in ReadHeader from the camera type and the two calibration labels. ReadFrame
        /// needs it to build the raw-to-temperature table and fails if it is null.
        /// </summary>
        private TemperatureCorrection _correction;

        /// <summary>
        /// Lookup table indexed by a raw 16-bit pixel value, giving deci-Kelvin. _lutEm and
        /// _lutTemp record the emissivity and ambient it was built for, so ReadFrame rebuilds it
        /// only when those inputs change.
        /// </summary>
        private ushort[] _b2tLUT;

        private double _lutEm;

        private float _lutTemp;

        /// <summary>
        /// Number of bytes read for header parsing. Frame offsets use the header-size field stored
        /// in the file (_headerSize), not this constant.
        /// </summary>
        private const int HeaderLength = 128;

        /// <summary>
        /// Frame rates selected by the recorded frame-rate index for every camera type except the
        /// borescope. Example: index 0 gives 30 fps and index 7 gives 1 fps. An index past the end
        /// makes ReadHeader throw.
        /// </summary>
        private readonly float[] NTSC_FPS = new float[13]
        {
            30f, 15f, 7.5f, 5f, 4f, 3f, 2f, 1f, 0.5f, 0.2f,
            0.1f, 0.05f, 0.03f
        };

        /// <summary>
        /// Borescope frame-rate table, indexed the same way. Example: index 7 gives 0.2 fps here,
        /// against 1 fps in the NTSC table.
        /// </summary>
        private readonly float[] NARC_FPS = new float[12]
        {
            7f, 5f, 4f, 3f, 2f, 1f, 0.5f, 0.2f, 0.1f, 0.05f,
            0.02f, 0.01f
        };

        /// <summary>
        /// Graph sample intervals in milliseconds, picked by the SDS block's graph index. The SDS
        /// parser divides by 1000 for seconds and multiplies by 10000 for ticks.
        /// </summary>
        private readonly int[] SDS_GRAPH_INTERVALS = new int[20]
        {
            100, 250, 500, 1000, 2000, 3000, 4000, 5000, 6000, 7000,
            8000, 9000, 10000, 15000, 20000, 25000, 30000, 40000, 50000, 60000
        };

        /// <summary>
        /// Chosen from the four-character header tag, then possibly changed from ARC to FTIEA by
        /// the calibration label check.
        /// </summary>
        private Cameras _cameraType;

        private string _headerASCII = string.Empty;

        private int _fileVersion = 6;

        private int _frameCount;

        private int _staringFramesNum;

        private int _nextFramesNum;

        private int _imageFrameSize;

        /// <summary>
        /// Starts at the fixed header length but is replaced by the value stored at byte 24. That
        /// stored value is where the first frame record begins.
        /// </summary>
        private int _headerSize = HeaderLength;

        private int _unusedValue;

        private byte _headerVersion = 5;

        private int _tRangeMin;

        private int _tRangeMax;

        private int _recordedFrameRateIndex;

        /// <summary>
        /// Width of one image line in bytes. Pixels are 16-bit, so the pixel width is half this
        /// value, and it is also the line stride when ReadFrame locates the metadata line.
        /// </summary>
        private int _imageWidthInBytes;

        private int _imageWidth;

        /// <summary>
        /// Includes the extra last line that holds per-frame metadata. Header.ImageHeight and the
        /// pixel count used in ReadFrame are one less.
        /// </summary>
        private int _imageHeight;

        public ImageFileMetaData MetaData => _metaData;

        public ImageFileHeader Header => _header;

        public string PathOfErfFile => _filePath;

        public Cameras CameraType => _cameraType;

        public string HeaderASCII => _headerASCII;

        public int FileVersion => _fileVersion;

        public int FrameCount => _frameCount;

        public int StaringFramesNum => _staringFramesNum;

        public int NextFramesNum => _nextFramesNum;

        public int ImageFrameSize => _imageFrameSize;

        public int HeaderSize => _headerSize;

        public int UnusedValue => _unusedValue;

        public byte HeaderVersion => _headerVersion;

        /// <summary>
        /// Set from the "min/max" range label, or for NIR from the calibration block. The header
        /// copies it as a short, so values outside the Int16 range are truncated there.
        /// </summary>
        public int TRangeMin
        {
            get
            {
                return _tRangeMin;
            }
            set
            {
                _tRangeMin = value;
            }
        }

        public int TRangeMax
        {
            get
            {
                return _tRangeMax;
            }
            set
            {
                _tRangeMax = value;
            }
        }

        /// <summary>
        /// Changing this after construction does not alter Header.FrameRate, which was looked up
        /// once in ReadHeader.
        /// </summary>
        public int RecordedFrameRateIndex
        {
            get
            {
                return _recordedFrameRateIndex;
            }
            set
            {
                _recordedFrameRateIndex = value;
            }
        }

        public int ImageWidthInBytes => _imageWidthInBytes;

        public int ImageWidth => _imageWidth;

        /// <summary>
        /// Returns the full stored height including the metadata line, one more than
        /// Header.ImageHeight. The SDS detection-area size is computed from this value.
        /// </summary>
        public int ImageHeight => _imageHeight;

        /// <summary>
        /// Opens the file for reading and hands the stream to the stream constructor, so the header
        /// is fully parsed before _filePath is assigned.
        /// </summary>
        public LipsErfReader(string path)
            : this(new FastFileStream(path, FileMode.Open, FileAccess.Read))
        {
            // Assigned after the chained constructor has run, so the path is still null while
            // ReadHeader executes.
            _filePath = path;
        }

        /// <summary>
        /// The reader does not seek before reading, so the stream must be positioned at the start
        /// of the header. If header parsing fails, the stream is disposed and the exception
        /// propagates out of the constructor.
        /// </summary>
        public LipsErfReader(Stream stream)
        {
            _fileStream = stream;
            // Default metadata must exist before ReadHeader runs, because ReadHeader writes alarm
            // and palette values into it.
            _metaData = new ImageFileMetaData(new DeviceConfiguration(), new PaletteSettings(), new ApplicationMetaData(new LIPSSDSSettingsAndData().AsXml()));
            _header = ReadHeader();
        }

        /// <summary>
        /// Parses the first 128 bytes field by field at fixed and label-dependent offsets. It sets
        /// the reader's geometry fields, allocates the frame buffers and creates the correction. It
        /// also derives palette limits and, for one host application, parses the settings trailer.
        /// BitConverter reads in the machine's byte order. Any exception is logged, the stream is
        /// disposed and the exception is rethrown.
        /// </summary>
        private ImageFileHeader ReadHeader()
        {
            try
            {
                byte[] imgFileBuffer = new byte[HeaderLength];
                _fileStream.Read(imgFileBuffer, 0, HeaderLength);
                ImageFileHeader header = new ImageFileHeader();
                // The first four bytes are an ASCII tag. An unrecognised tag leaves _cameraType at
                // its current value and the header's data type unchanged.
                _headerASCII = Encoding.UTF8.GetString(imgFileBuffer, 0, 4);
                switch (_headerASCII)
                {
                    case "LVRS":
                        _cameraType = Cameras.ARC;
                        break;
                    case "LVRD":
                        _cameraType = Cameras.FTIEA;
                        break;
                    case "LERN":
                        _cameraType = Cameras.NIR;
                        break;
                    case "LVWD":
                        _cameraType = Cameras.ARCBorescope;
                        // Only the borescope recording stores pixels as temperatures; ReadFrame
                        // branches on this value.
                        header.FrameDataType = FrameDataType.Temperature;
                        break;
                }
                // Fixed layout: Int32 values at bytes 4, 8, 12, 16, 20, 24 and 28, a version byte
                // at 32, and the range-label length byte at 33.
                _fileVersion = BitConverter.ToInt32(imgFileBuffer, 4);
                _frameCount = BitConverter.ToInt32(imgFileBuffer, 8);
                _staringFramesNum = BitConverter.ToInt32(imgFileBuffer, 12);
                _nextFramesNum = BitConverter.ToInt32(imgFileBuffer, 16);
                _imageFrameSize = BitConverter.ToInt32(imgFileBuffer, 20);
                _headerSize = BitConverter.ToInt32(imgFileBuffer, 24);
                _unusedValue = BitConverter.ToInt32(imgFileBuffer, 28);
                _headerVersion = imgFileBuffer[32];
                // The range label is length-prefixed by one byte and starts at byte 34. It must
                // fit, with the fields after it, inside the 128-byte buffer.
                byte rangeLen = imgFileBuffer[33];
                string rangeLabel = Encoding.UTF8.GetString(imgFileBuffer, 34, rangeLen);
                string[] rangeArray = rangeLabel.Split('/');
                // A label such as "0/500" gives TRangeMin 0 and TRangeMax 500. A label without a
                // slash leaves both at 0. A non-numeric part throws, which the catch logs before
                // rethrowing.
                if (rangeArray.Length > 1)
                {
                    TRangeMin = Convert.ToInt32(rangeArray[0]);
                    TRangeMax = Convert.ToInt32(rangeArray[1]);
                }
                // The calibration label follows directly: its one-byte length sits at 34 +
                // rangeLen, and its text starts one byte later.
                byte calibrationLabelLen = imgFileBuffer[34 + rangeLen];
                string calibrationLabel = Encoding.UTF8.GetString(imgFileBuffer, 34 + rangeLen + 1, calibrationLabelLen);
                // If the first slash-separated field of the calibration label parses to a value
                // below 81, an ARC tag is reclassified as FTIEA. The alarm switch and correction
                // below then use the new type.
                if (_cameraType == Cameras.ARC)
                {
                    string[] calArray = calibrationLabel.Split('/');
                    if (calArray.Length > 1 && Convert.ToInt32(calArray[0], CultureInfo.InvariantCulture) < 81)
                    {
                        _cameraType = Cameras.FTIEA;
                    }
                }
                header.CalLabel1 = rangeLabel;
                header.CalLabel2 = calibrationLabel;
                // Each camera type gets fixed ambient alarm settings. Any other value clears the
                // configuration to null.
                switch (_cameraType)
                {
                    case Cameras.ARC:
                        _metaData.DeviceConfiguration.AmbientAlarmConfiguration = new AlarmConfiguration(AlarmParameter.Max, 65.0, 55.0, 10.0, -20.0);
                        break;
                    case Cameras.FTIEA:
                        _metaData.DeviceConfiguration.AmbientAlarmConfiguration = new AlarmConfiguration(AlarmParameter.Max, 50.0, 45.0, 5.0, 0.0);
                        break;
                    case Cameras.NIR:
                        _metaData.DeviceConfiguration.AmbientAlarmConfiguration = new AlarmConfiguration(AlarmParameter.Max, 66.0, 60.0, 0.0, 1.0);
                        break;
                    case Cameras.ARCBorescope:
                        _metaData.DeviceConfiguration.AmbientAlarmConfiguration = new AlarmConfiguration(AlarmParameter.Max, 60.0, 55.0, 10.0, -20.0);
                        break;
                    default:
                        _metaData.DeviceConfiguration.AmbientAlarmConfiguration = null;
                        break;
                }
                header.CameraType = _cameraType;
                // Position of the first field after both labels. Example: a 5-byte range label and
                // a 10-byte calibration label put it at 34 + 5 + 1 + 10 = 50.
                int offset = 34 + rangeLen + 1 + calibrationLabelLen;
                int t2MinTemp = BitConverter.ToInt32(imgFileBuffer, offset);
                offset += 4;
                int t2MaxTemp = BitConverter.ToInt32(imgFileBuffer, offset);
                offset += 4;
                int frameRateIdx = BitConverter.ToInt32(imgFileBuffer, offset);
                // A negative index is treated as 0, which gives 30 fps from the NTSC table or 7
                // fps for the borescope.
                _recordedFrameRateIndex = ((frameRateIdx > -1) ? frameRateIdx : 0);
                float frameRate = NTSC_FPS[_recordedFrameRateIndex];
                if (_cameraType == Cameras.ARCBorescope)
                {
                    frameRate = NARC_FPS[_recordedFrameRateIndex];
                }
                offset += 4;
                _imageWidthInBytes = BitConverter.ToInt32(imgFileBuffer, offset);
                // Two bytes per pixel, so 320 bytes per line gives 160 pixels.
                _imageWidth = _imageWidthInBytes / 2;
                offset += 4;
                _imageHeight = BitConverter.ToInt32(imgFileBuffer, offset);
                // Stored heights of 286 or 287 are replaced by 289. That value then drives the
                // buffer sizes, the frame metadata offset and the header height of 288.
                if (_imageHeight == 286 || _imageHeight == 287)
                {
                    _imageHeight = 289;
                }
                offset += 4;
                // Used as the calibration temperature when converting the palette limits. Only the
                // NIR block overwrites it from the file.
                float cameraSwCalTemp = 30f;
                if (_cameraType != Cameras.NIR)
                {
                    // Stored in thousandths, as the correction later divides by 1000. Example: 950
                    // becomes a factor of 0.95. Headers older than version 5 are forced to 1000, a
                    // factor of 1.0.
                    header.WindowTransmission = (ushort)BitConverter.ToInt32(imgFileBuffer, offset);
                    if (_headerVersion < 5)
                    {
                        header.WindowTransmission = 1000;
                    }
                    offset += 4;
                }
                else
                {
                    // NIR headers hold a different block instead of the transmission field: two
                    // version bytes, two length-prefixed strings, then calibration ints and
                    // floats. The calibration range here overrides TRangeMin/TRangeMax from the
                    // range label.
                    _ = imgFileBuffer[offset];
                    offset++;
                    byte cameraMinorVersion = imgFileBuffer[offset];
                    offset++;
                    offset = DeserialiseCStringValueFromArray(imgFileBuffer, offset, out var cameraAssemblyVersion);
                    offset = DeserialiseCStringValueFromArray(imgFileBuffer, offset, out var cameraPartNum);
                    int tCalMinTemp = BitConverter.ToInt32(imgFileBuffer, offset);
                    offset += 4;
                    TRangeMin = tCalMinTemp;
                    int tCalMaxTemp = BitConverter.ToInt32(imgFileBuffer, offset);
                    offset += 4;
                    TRangeMax = tCalMaxTemp;
                    int analog1OutPolarity = BitConverter.ToInt32(imgFileBuffer, offset);
                    offset += 4;
                    int analog2OutPolarity = BitConverter.ToInt32(imgFileBuffer, offset);
                    offset += 4;
                    int lensId = BitConverter.ToInt32(imgFileBuffer, offset);
                    offset += 4;
                    float distCalSlope = BitConverter.ToSingle(imgFileBuffer, offset);
                    offset += 4;
                    int fiSlope = BitConverter.ToInt32(imgFileBuffer, offset);
                    offset += 4;
                    _ = BitConverter.ToInt32(imgFileBuffer, offset);
                    offset += 4;
                    int distCalIntercept = BitConverter.ToInt32(imgFileBuffer, offset);
                    offset += 4;
                    cameraSwCalTemp = BitConverter.ToSingle(imgFileBuffer, offset);
                    offset += 4;
                    // The second calibration label is rebuilt from the parsed NIR fields and
                    // replaces the text label. It is therefore this rebuilt label that the
                    // correction factory receives.
                    Ftie1000CalibrationLabelParser parser = new Ftie1000CalibrationLabelParser();
                    string constructLabel2 = parser.CreateCalibrationLabel(cameraMinorVersion, cameraPartNum, fiSlope, analog1OutPolarity, tCalMinTemp, tCalMaxTemp, cameraSwCalTemp, analog2OutPolarity, lensId, distCalIntercept, distCalSlope);
                    header.CalLabel2 = constructLabel2;
                }
                // Every frame record carries a 16-byte prefix before the image bytes.
                _imageSize = 16 + _imageFrameSize;
                _image = new byte[_imageSize];
                // One line larger than the stored height, leaving room for the full copy of the
                // record after its prefix.
                _convertedImage = new ushort[_imageWidth * (_imageHeight + 1)];
                header.ImageWidth = (ushort)_imageWidth;
                // The header drops the last line because that line holds frame metadata rather
                // than pixels. Example: a stored height of 121 reports 120.
                header.ImageHeight = (ushort)(_imageHeight - 1);
                header.FrameRate = frameRate;
                // The correction is sized to the pixel area only (height − 1). It must exist
                // before the palette conversion below and before any frame is read.
                _correction = TemperatureCorrectionFactory.GetTemperatureCorrectionInstance(CameraType, header.CalLabel1, header.CalLabel2, _imageWidth, _imageHeight - 1);
                // Applies the window transmission factor derived from the thousandths value to raw
                // input.
                _correction.SetRawInputModifiers(1.0, header.WindowTransmission / 1000.0, false, 0.0);
                header.CameraMinTempC = (short)TRangeMin;
                header.CameraMaxTempC = (short)TRangeMax;
                double paletteMinTemp = 0.0;
                double paletteMaxTemp = 0.0;
                // Borescope palette limits are stored in tenths of a degree Celsius. Example: 2500
                // gives 250.0. Other cameras store raw values, which go through the correction
                // into deci-Kelvin and then to Celsius.
                if (header.CameraType == Cameras.ARCBorescope)
                {
                    paletteMinTemp = t2MinTemp / 10.0;
                    paletteMaxTemp = t2MaxTemp / 10.0;
                }
                else
                {
                    ushort cameraSwCaltemp_dK = TemperatureConverter.ConvertCelsiusToDeciKelvin(cameraSwCalTemp);
                    paletteMinTemp = TemperatureConverter.ConvertDeciKelvinToCelsius((int)_correction.RawToTemperaturedK(t2MinTemp, 1.0, cameraSwCaltemp_dK, BackgroundMode.Off, 0.0, 1.0), false);
                    paletteMaxTemp = TemperatureConverter.ConvertDeciKelvinToCelsius((int)_correction.RawToTemperaturedK(t2MaxTemp, 1.0, cameraSwCaltemp_dK, BackgroundMode.Off, 0.0, 1.0), false);
                }
                // Convert.ToInt32 on a double rounds to the nearest integer, with ties to even.
                // Example: 250.5 becomes 250.
                _metaData.PaletteSettings.PaletteRangeMinC = Convert.ToInt32(paletteMinTemp);
                _metaData.PaletteSettings.PaletteRangeMaxC = Convert.ToInt32(paletteMaxTemp);
                _metaData.PaletteSettings.SelectedPalette = 1;
                // The settings trailer is parsed only when the running WPF application object's
                // type name matches this string. Elsewhere the default application metadata stays
                // in place.
                string appName = Application.Current?.ToString() ?? "";
                if (appName == "ImageProSDS.App")
                {
                    // The trailer starts right after the last frame record. Example: header size
                    // 128, 10 frames of 38736 bytes gives offset 387488.
                    long settingHeaderSource = _headerSize + (long)_frameCount * _imageSize;
                    long fileLength = _fileStream.Length;
                    // The trailer is parsed only when more than 1000 bytes follow the frames. The
                    // SDS block likewise needs more than 1000 bytes after the TM block.
                    if (fileLength > settingHeaderSource && fileLength - settingHeaderSource > 1000)
                    {
                        byte[] settingBuffer = new byte[fileLength - settingHeaderSource];
                        _fileStream.Seek(settingHeaderSource, SeekOrigin.Begin);
                        _fileStream.Read(settingBuffer, 0, (int)(fileLength - settingHeaderSource));
                        // Returns the TM block's end as index + 1, or −1 on failure. A
                        // non-positive result skips the SDS block.
                        int tmSettingsLength = DeSerialiseTMSettings(settingBuffer);
                        if (tmSettingsLength > 0 && fileLength - (settingHeaderSource + tmSettingsLength) > 1000)
                        {
                            settingBuffer = new byte[fileLength - (settingHeaderSource + tmSettingsLength)];
                            // The −1 cancels the +1 in the TM parser's return value, so reading
                            // resumes exactly at the index where TM parsing stopped.
                            _fileStream.Seek(settingHeaderSource + tmSettingsLength - 1, SeekOrigin.Begin);
                            _fileStream.Read(settingBuffer, 0, (int)(fileLength - (settingHeaderSource + tmSettingsLength)));
                            _ = DeSerialiseSDSSettings(settingBuffer);
                        }
                    }
                }
                if (header.CameraType == Cameras.ARCBorescope)
                {
                    header.OnCameraEmissivity = 1.0;
                    header.OnCameraBgMode = BackgroundMode.Off;
                }
                else
                {
                    header.OnCameraEmissivity = 1.0;
                    header.OnCameraBgMode = BackgroundMode.Off;
                }
                return header;
            }
            catch (Exception ex)
            {
                // Disposing here means a failed construction never leaves the stream open.
                ErrorLogService.Error(GetType(), "Exception reading LIPS ERF header data", ex, "ReadHeader");
                _fileStream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Decodes the SDS block into a new settings object and replaces the application metadata
        /// with its XML. It returns the end position as index + 1. The return is −1 when the record
        /// count is not positive or when any read fails, and a failure is logged with the metadata
        /// left unchanged. Most fields are read positionally, so each skip size must match the
        /// writer's layout.
        /// </summary>
        private int DeSerialiseSDSSettings(byte[] imgFileBuffer)
        {
            int toolEnd = -1;
            int index = 0;
            try
            {
                // A count of zero or less leaves the metadata unchanged and returns −1.
                int recordCount = BitConverter.ToInt32(imgFileBuffer, index);
                index += 4;
                if (recordCount > 0)
                {
                    LIPSSDSSettingsAndData config = new LIPSSDSSettingsAndData();
                    // The version byte gates optional fields later in this block.
                    int sdsVersion = imgFileBuffer[index++];
                    config.T1 = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    config.T2 = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    // AlarmThreshold is a 4-byte value inside an 8-byte step.
                    config.AlarmThreshold = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 8;
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    int detectionOffsetX = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    int detectionOffsetY = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    int detectionOffsetWidth = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    int detectionOffsetHeight = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    // The stored width and height are margins from the right and bottom edges,
                    // measured against the full stored image size. Example: width 160, X 10, right
                    // margin 20 gives a width of 130. A negative result makes Size throw, so the
                    // catch returns −1.
                    Rect detectionArea = new Rect
                    {
                        Location = new Point(detectionOffsetX, detectionOffsetY),
                        Size = new Size(ImageWidth - detectionOffsetWidth - detectionOffsetX, ImageHeight - detectionOffsetHeight - detectionOffsetY)
                    };
                    config.DetectionArea = detectionArea;
                    /*pass rail center location x and y. 2 ints*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    // Skips 11 bytes, then a one-byte-length-prefixed label, then 5 more bytes.
                    index += 11;
                    int calLabelLen = imgFileBuffer[index++];
                    index += calLabelLen;
                    index += 5;
                    // Version 9 and later carry 8 extra bytes here and version 8 carries 4.
                    if (sdsVersion > 8)
                    {
                        index += 8;
                    }
                    else if (sdsVersion > 7)
                    {
                        index += 4;
                    }
                    /*four bools for default, sample, steel, slag*/
                    /*hasDefaultProfile =*/
                    _ = BitConverter.ToBoolean(imgFileBuffer, index);
                    index += 4;
                    /*hasSampleProfile =*/
                    _ = BitConverter.ToBoolean(imgFileBuffer, index);
                    index += 4;
                    // Each flag occupies 4 bytes, and BitConverter.ToBoolean tests only the first
                    // of them. A stored slag flag means the steel alarm is off.
                    bool lookingForSlag = BitConverter.ToBoolean(imgFileBuffer, index);
                    config.IsSteelAlarm = !lookingForSlag;
                    index += 4;
                    bool continuousAutoTapping = BitConverter.ToBoolean(imgFileBuffer, index);
                    config.IsAutoTap = continuousAutoTapping;
                    index += 4;
                    /*filter shorter than =*/
                    _ = BitConverter.ToBoolean(imgFileBuffer, index);
                    index += 4;
                    /*pixel count for autoTap*/
                    int pixelsForAutoTap = BitConverter.ToInt32(imgFileBuffer, index);
                    config.AutoTapPixelCount = pixelsForAutoTap;
                    index += 4;
                    /*Seconds until end tapping*/
                    int durationInSeconds = BitConverter.ToInt32(imgFileBuffer, index);
                    config.EndTapTime = TimeSpan.FromSeconds(durationInSeconds);
                    // The duration is an Int32 inside an 8-byte step.
                    index += 8;
                    /*pixel count for trigger*/
                    int triggerCount = BitConverter.ToInt32(imgFileBuffer, index);
                    config.TriggerFrameCount = triggerCount;
                    index += 4;
                    int alarmFrameCount = BitConverter.ToInt32(imgFileBuffer, index);
                    config.AlarmFrameCount = alarmFrameCount;
                    index += 4;
                    /*one bool (don't use)*/
                    _ = BitConverter.ToBoolean(imgFileBuffer, index);
                    index += 4;
                    /*avg temp, don't use*/
                    _ = BitConverter.ToSingle(imgFileBuffer, index);
                    index += 4;
                    /*max temp, don't use*/
                    _ = BitConverter.ToSingle(imgFileBuffer, index);
                    index += 4;
                    /*Tap temp*/
                    int tapTemperature = BitConverter.ToInt32(imgFileBuffer, index);
                    config.TapTemperature = tapTemperature;
                    index += 4;
                    /*override slider for tap temp*/
                    bool overrideSliderCelsius = BitConverter.ToBoolean(imgFileBuffer, index);
                    // The stored flag is inverted: an override set in the file means the tap
                    // temperature is not used.
                    config.UseTapTemp = !overrideSliderCelsius;
                    index += 4;
                    /*3PointCut?*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*sideCut?*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*sheeting?*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*avg slope, don't use*/
                    _ = BitConverter.ToSingle(imgFileBuffer, index);
                    index += 4;
                    /*max slope, don't use*/
                    _ = BitConverter.ToSingle(imgFileBuffer, index);
                    index += 4;
                    /*slopeSlope*/
                    int minimumStreamWidth = BitConverter.ToInt32(imgFileBuffer, index);
                    // T3 takes the value read at this position.
                    config.T3 = minimumStreamWidth;
                    index += 4;
                    /*minimumStreamSlope, don't use*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*filterStreamLengthThreshold, don't use*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*steel, don't use*/
                    _ = BitConverter.ToSingle(imgFileBuffer, index);
                    index += 4;
                    /*slag, don't use*/
                    _ = BitConverter.ToSingle(imgFileBuffer, index);
                    index += 4;
                    _ = BitConverter.ToSingle(imgFileBuffer, index);
                    index += 4;
                    bool allowUpstreamMelts = BitConverter.ToBoolean(imgFileBuffer, index);
                    config.IsAutoTrack = allowUpstreamMelts;
                    index += 4;
                    int avgMinimumStreamWidth = BitConverter.ToInt32(imgFileBuffer, index);
                    config.MinimumStreamWidth = avgMinimumStreamWidth;
                    index += 4;
                    int maximumStreamHorizontalPanning = BitConverter.ToInt32(imgFileBuffer, index);
                    config.StreamBoundary = maximumStreamHorizontalPanning;
                    index += 4;
                    /*TapGraphInterval?*/
                    int selectedGraphIndex = BitConverter.ToInt32(imgFileBuffer, index);
                    // The index into the millisecond interval table must be between 0 and 19; any
                    // other index throws and the whole block is abandoned.
                    int graphInterval = SDS_GRAPH_INTERVALS[selectedGraphIndex];
                    index += 4;
                    /*linecount?*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*RowCount?*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*SelectedSlope?*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*UseAverageMetal?*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*hasSlope?*/
                    _ = BitConverter.ToBoolean(imgFileBuffer, index);
                    index += 4;
                    /*hasMetal?*/
                    _ = BitConverter.ToBoolean(imgFileBuffer, index);
                    index += 4;
                    // Version 9 and later insert two more 4-byte flags.
                    if (sdsVersion > 8)
                    {
                        /*useAutoFillSlope?*/
                        _ = BitConverter.ToBoolean(imgFileBuffer, index);
                        index += 4;
                        /*useAutoFillMetal?*/
                        _ = BitConverter.ToBoolean(imgFileBuffer, index);
                        index += 4;
                    }
                    // Values of 2 or more add two float totals after the alarm section.
                    int unitTemperature = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*slopeThreshold?*/
                    _ = BitConverter.ToSingle(imgFileBuffer, index);
                    index += 4;
                    /*metalThreshold?*/
                    _ = BitConverter.ToSingle(imgFileBuffer, index);
                    index += 4;
                    /*slopeFilterCount?*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*OverrideMetalTemp?*/
                    _ = BitConverter.ToBoolean(imgFileBuffer, index);
                    index += 4;
                    /*taperEndUnits?*/
                    _ = imgFileBuffer[index++];
                    /*UseBarStartingPosition?*/
                    _ = BitConverter.ToBoolean(imgFileBuffer, index);
                    index += 4;
                    /*UseDutOutgoingRate?*/
                    _ = BitConverter.ToBoolean(imgFileBuffer, index);
                    index += 4;
                    /*AlarmLevel?*/
                    _ = BitConverter.ToSingle(imgFileBuffer, index);
                    index += 4;
                    /*AlarmPoints?*/
                    int alarmPoints = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    // Each alarm point occupies 8 bytes. Example: 3 points skip 24 bytes.
                    index += 8 * alarmPoints;
                    /*LinearAlarmWidth?*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*TrackThreeForStop?*/
                    _ = BitConverter.ToBoolean(imgFileBuffer, index);
                    index += 4;
                    /*FilterWidth?*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*DoNotUseSlopeSteelMetal?*/
                    _ = BitConverter.ToBoolean(imgFileBuffer, index);
                    index += 4;
                    /*UseSheetingCut?*/
                    _ = BitConverter.ToBoolean(imgFileBuffer, index);
                    index += 4;
                    if (unitTemperature >= 2)
                    {
                        float avgTotalSteel = BitConverter.ToSingle(imgFileBuffer, index);
                        // These totals are copied into every graph element below, so they must be
                        // read first. Without them both stay at the config object's initial
                        // values.
                        config.SteelPercentTotal = avgTotalSteel;
                        index += 4;
                        float avgTotalSlag = BitConverter.ToSingle(imgFileBuffer, index);
                        config.SlagPercentTotal = avgTotalSlag;
                        index += 4;
                    }
                    int oldDetectionOffsetX = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    int oldDetectionOffsetY = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    int oldDetectionOffsetWidth = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    int oldDetectionOffsetHeight = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    _ = BitConverter.ToInt16(imgFileBuffer, index);
                    // An Int16 followed by 4 more bytes.
                    index += 6;
                    /*PointY?*/
                    _ = BitConverter.ToSingle(imgFileBuffer, index);
                    index += 4;
                    /*PointX?*/
                    _ = BitConverter.ToSingle(imgFileBuffer, index);
                    index += 4;
                    // The detailed count is an Int16 and is capped at the average record count, so
                    // there are never more detail records than average records.
                    int avgRecordCount = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    int detailedCount = BitConverter.ToInt16(imgFileBuffer, index);
                    if (detailedCount >= avgRecordCount)
                    {
                        detailedCount = avgRecordCount;
                    }
                    index += 2;
                    if (detailedCount > 0)
                    {
                        // Spreads the detail records over all frames so the graph list holds one
                        // entry per frame. Example: 10 frames and 4 records give a step of 2.5.
                        double step = (double)_frameCount / detailedCount;
                        double loopCount = 0.0;
                        int avgIncrement = 0;
                        SDSTimeGraphElement el = null;
                        // An 18-byte preamble precedes the first detail record.
                        index += 18;
                        for (int i = 0; i < detailedCount; i++)
                        {
                            loopCount = i * step;
                            // Before each new record, the previous element is appended again until
                            // the counter reaches i × step. With a step of 2.5 the list gets
                            // element 0 three times, element 1 twice, element 2 three times and
                            // element 3 twice, 10 entries in total. Repeated entries are the same
                            // object, so changing one changes all its copies.
                            while (avgIncrement < loopCount)
                            {
                                if (el != null)
                                {
                                    config.SDSTimeGraphElementList.Add(el);
                                }
                                avgIncrement++;
                            }
                            el = new SDSTimeGraphElement();
                            // Stored as whole seconds since the Unix epoch and turned into
                            // DateTime ticks. For a positive value the result is after 1970-01-01.
                            long timestampSeconds = BitConverter.ToInt64(imgFileBuffer, index);
                            index += 8;
                            long timestampTicks = timestampSeconds * TimeSpan.TicksPerSecond + DateTime.UnixEpoch.Ticks;
                            DateTime timestampDate = new DateTime(timestampTicks);
                            /*Frame Id?*/
                            _ = BitConverter.ToInt32(imgFileBuffer, index);
                            index += 4;
                            bool detailedIsTapping = BitConverter.ToBoolean(imgFileBuffer, index);
                            index += 4;
                            // Each record carries an Int16 count of floats. A count of zero leaves
                            // the element's fields at their defaults.
                            int arrayElementCount = BitConverter.ToInt16(imgFileBuffer, index);
                            index += 2;
                            float[] detailElements = new float[arrayElementCount];
                            if (arrayElementCount > 0)
                            {
                                for (int j = 0; j < arrayElementCount; j++)
                                {
                                    detailElements[j] = BitConverter.ToSingle(imgFileBuffer, index);
                                    index += 4;
                                }
                                el.TimeStamp = timestampDate;
                                // Element 0 is steel percent, 1 is slag percent, and a value of
                                // exactly 1 at index 2 sets the alarm. A record with one or two
                                // floats throws here and the catch abandons the block.
                                el.SteelPercent = detailElements[0];
                                el.SlagPercent = detailElements[1];
                                el.DetectionAreaWidth = (int)detectionArea.Width;
                                el.DetectionAreaX = detectionArea.X;
                                el.DetectionAreaY = detectionArea.Y;
                                el.IsTapInProgress = detailedIsTapping;
                                el.TotalSteelPercent = config.SteelPercentTotal;
                                el.TotalSlagPercent = config.SlagPercentTotal;
                                el.WarningStatus = false;
                                // The interval is in milliseconds, so this is whole seconds.
                                // Example: a 1000 ms interval at i = 5 gives 5 seconds and
                                // 50,000,000 ticks below.
                                el.TapRunTime = graphInterval * i / 1000;
                                el.AlarmStatus = false;
                                if (detailElements[2] == 1f)
                                {
                                    el.AlarmStatus = true;
                                }
                                el.TimeSpanTicks = (ulong)graphInterval * (ulong)i * 10000;
                            }
                            // The count occupies 2 bytes but only the first is read. Each string
                            // that follows has a one-byte length.
                            int userValueArrayElementCount = imgFileBuffer[index];
                            index += 2;
                            string[] userValueArray = new string[userValueArrayElementCount];
                            if (userValueArrayElementCount > 0)
                            {
                                for (int k = 0; k < userValueArrayElementCount; k++)
                                {
                                    int userValueLength = imgFileBuffer[index++];
                                    userValueArray[k] = Encoding.UTF8.GetString(imgFileBuffer, index, userValueLength);
                                    index += userValueLength;
                                }
                                el.UserValueArr = userValueArray;
                            }
                            // A 6-byte trailer ends each detail record.
                            index += 6;
                            config.SDSTimeGraphElementList.Add(el);
                            avgIncrement++;
                        }
                        // Repeats the last element until there is one entry per frame. Example:
                        // after the four records above the counter is 9, so element 3 is added
                        // once more to reach 10.
                        while (avgIncrement < _frameCount)
                        {
                            if (el == null)
                            {
                                throw new ArgumentNullException("currentEl");
                            }
                            config.SDSTimeGraphElementList.Add(el);
                            avgIncrement++;
                        }
                    }
                    // The +1 is undone by the caller's −1 when it seeks.
                    toolEnd = index + 1;
                    // Replaces the default application metadata created in the constructor.
                    _metaData.ApplicationMetaData = new ApplicationMetaData(new XElement("ApplicationMetaData", config.AsXml()));
                }
            }
            catch (Exception ex)
            {
                // Parse errors are logged only; the header read continues and −1 is returned.
                ErrorLogService.Error(GetType(), "Exception reading LIPS ERF SDS Settings data", ex, "DeSerialiseSDSSettings");
            }
            return toolEnd;
        }

        /// <summary>
        /// Walks the TM block only to find where it ends; no values are stored. It returns index +
        /// 1, or −1 when the record count is not positive or a read goes out of range. Counts,
        /// versions and fixed skips must match the writer's layout exactly, or every later offset,
        /// including the SDS block start, shifts.
        /// </summary>
        private int DeSerialiseTMSettings(byte[] imgFileBuffer)
        {
            int toolEnd = -1;
            int index = 0;
            try
            {
                int recordCount = BitConverter.ToInt32(imgFileBuffer, index);
                index += 4;
                if (recordCount <= 0)
                {
                    return toolEnd;
                }
                int tmVersion = imgFileBuffer[index++];
                // Versions 23 and later carry 4 extra bytes before the 27-byte settings, and
                // versions above 3 add 8 more after them.
                if (tmVersion >= 23)
                {
                    index += 4;
                }
                /*read settings*/
                index += 27;
                if (tmVersion > 3)
                {
                    index += 8;
                }
                // Arrays here share one pattern: an Int16 count, a fixed preamble, a fixed size
                // per element, then a step back of 2. Example: 2 records take 14 + 20 − 2 = 32
                // bytes after the count.
                int avgRecordCount = BitConverter.ToInt16(imgFileBuffer, index);
                index += 2;
                if (avgRecordCount > 0)
                {
                    index += 14;
                    for (int i = 0; i < avgRecordCount; i++)
                    {
                        index += 10;
                    }
                    index -= 2;
                }
                /*Two functions for StartHeadingAndToolDrawing*/
                index = DeSerialiseCommonTMStructures(tmVersion, imgFileBuffer, index);
                /*GeometricElements GetNextElements*/
                if (tmVersion > 13)
                {
                    // From version 14 a byte-counted array of 16-byte entries precedes the line
                    // array.
                    int structArrayElementCount = imgFileBuffer[index++];
                    for (int i = 0; i < structArrayElementCount; i++)
                    {
                        index += 16; // 4+4+4+4 for horizontalDistance, verticalDistance, pixelCount, width
                    }
                }
                // Example: 3 line entries take 13 + 54 − 2 = 65 bytes after the count.
                int lineStructArrayElementCount = BitConverter.ToInt16(imgFileBuffer, index);
                index += 2;
                if (lineStructArrayElementCount > 0)
                {
                    index += 13;
                    for (int i = 0; i < lineStructArrayElementCount; i++)
                    {
                        index += 18;
                    }
                    index -= 2;
                }
                index = DeSerialiseCommonTMStructures(tmVersion, imgFileBuffer, index);
                // Each entry reads an Int16 inner count but advances 4 bytes, then skips 10 bytes
                // per inner item.
                int shortTikArrayElementCount = BitConverter.ToInt16(imgFileBuffer, index);
                index += 2;
                if (shortTikArrayElementCount > 0)
                {
                    index += 13;
                    for (int i = 0; i < shortTikArrayElementCount; i++)
                    {
                        int innerStructArrayElementCount = BitConverter.ToInt16(imgFileBuffer, index);
                        index += 4;
                        for (int k = 0; k < innerStructArrayElementCount; k++)
                        {
                            index += 10;
                        }
                    }
                    index -= 2;
                }
                // The poly walker differs from the common one in its line size and block order, so
                // it must not be swapped for the other.
                index = DeSerialisePolyCommonTMStructures(tmVersion, imgFileBuffer, index);
                // Same nested layout as the short tick array, but with a 2-byte preamble.
                int barElementCount = BitConverter.ToInt16(imgFileBuffer, index);
                index += 2;
                if (barElementCount > 0)
                {
                    index += 2;
                    for (int i = 0; i < barElementCount; i++)
                    {
                        int barInnerElementCount = BitConverter.ToInt16(imgFileBuffer, index);
                        index += 4;
                        for (int k = 0; k < barInnerElementCount; k++)
                        {
                            index += 10;
                        }
                    }
                    index -= 2;
                }
                // Example: 2 trigger lines take 16 + 106 − 2 = 120 bytes after the count.
                int triggerLineStructArrayElementCount = BitConverter.ToInt16(imgFileBuffer, index);
                index += 2;
                if (triggerLineStructArrayElementCount > 0)
                {
                    index += 16;
                    for (int i = 0; i < triggerLineStructArrayElementCount; i++)
                    {
                        index += 53;
                    }
                    index -= 2;
                }
                // Byte-counted points of 20 bytes each, followed by 12 fixed bytes, a
                // length-prefixed block and 4 more bytes.
                int pointCount = imgFileBuffer[index++];
                for (int i = 0; i < pointCount; i++)
                {
                    index += 20;
                }
                index += 12;
                int blockLen = imgFileBuffer[index++];
                index += blockLen;
                /*still had an int*/
                index += 4;
                /*_tikOuterLines OnStartTik with _tikOuterLines.clear();*/
                int tikOuterLineCount = BitConverter.ToInt16(imgFileBuffer, index);
                // Each outer line advances 18 bytes: three 4-byte values, then a 4-byte value
                // inside a 6-byte step.
                index += 2;
                if (tikOuterLineCount > 0)
                {
                    index += 2;
                    for (int i = 0; i < tikOuterLineCount; i++)
                    {
                        _ = BitConverter.ToInt32(imgFileBuffer, index);
                        index += 4;
                        _ = BitConverter.ToInt32(imgFileBuffer, index);
                        index += 4;
                        _ = BitConverter.ToInt32(imgFileBuffer, index);
                        index += 4;
                        _ = BitConverter.ToInt32(imgFileBuffer, index);
                        index += 6;
                        /*bool copyOut; char modTikStartDir;*/
                    }
                    index -= 2;
                }
                // Example: 2 reset rectangles take 17 + 68 − 2 = 83 bytes after the count.
                int rectElementCount = BitConverter.ToInt16(imgFileBuffer, index);
                index += 2;
                if (rectElementCount > 0)
                {
                    index += 17;
                    for (int i = 0; i < rectElementCount; i++)
                    {
                        /*_tikReset Rect*/
                        index += 34;
                    }
                    index -= 2;
                }
                int tikResetBackupCount = imgFileBuffer[index++]; // UInt8 (byte) count of tikResetBackup rects
                for (int i = 0; i < tikResetBackupCount; i++)
                {
                    index += 20; // 4*4 for x, y, width, height + 1 for dir + 3 padding
                }
                index += 12;
                int secondBlockLen = imgFileBuffer[index++];
                index += secondBlockLen;
                /*still had an int*/
                index += 4;
                // Same nested pattern as the bar array: Int16 inner count in a 4-byte step, then
                // 10 bytes per inner item.
                int nestedElementCount = BitConverter.ToInt16(imgFileBuffer, index);
                index += 2;
                if (nestedElementCount > 0)
                {
                    index += 2;
                    for (int i = 0; i < nestedElementCount; i++)
                    {
                        int innerElementCount = BitConverter.ToInt16(imgFileBuffer, index);
                        index += 4;
                        for (int k = 0; k < innerElementCount; k++)
                        {
                            index += 10;
                        }
                    }
                    index -= 2;
                }
                // Uses a 2-byte preamble, whereas the first rectangle array uses 17.
                int secondRectElementCount = BitConverter.ToInt16(imgFileBuffer, index);
                index += 2;
                if (secondRectElementCount > 0)
                {
                    index += 2;
                    for (int i = 0; i < secondRectElementCount; i++)
                    {
                        /*_tikReset Rect*/
                        index += 34;
                    }
                    index -= 2;
                }
                int secondBackupCount = imgFileBuffer[index++];
                for (int i = 0; i < secondBackupCount; i++)
                {
                    index += 20; // 4*4 for x, y, width, height + 1 for dir + 3 padding
                }
                index += 12;
                int thirdBlockLen = imgFileBuffer[index++];
                index += thirdBlockLen;

                /*CutBack()*/
                index += 4;
                // Each cut-back entry takes 14 bytes: two 4-byte values and a 4-byte value inside
                // a 6-byte step. Example: 3 entries take 12 + 42 − 2 = 52 bytes.
                int cutBackElementCount = BitConverter.ToInt16(imgFileBuffer, index);
                index += 2;
                if (cutBackElementCount > 0)
                {
                    index += 12;
                    for (int i = 0; i < cutBackElementCount; i++)
                    {
                        _ = BitConverter.ToInt32(imgFileBuffer, index);
                        index += 4;
                        _ = BitConverter.ToInt32(imgFileBuffer, index);
                        index += 4;
                        _ = BitConverter.ToInt32(imgFileBuffer, index);
                        index += 6;
                    }
                    index -= 2;
                }
                index += 20;
                /*PO StripAlignment stripAlignment;*/
                /*string  cUsrName;*/
                index += 15;
                // A one-byte length precedes the user name bytes.
                int cUsrNameCount = imgFileBuffer[index++];
                index += cUsrNameCount;
                // The first of two PO line arrays, each followed by a common structure walk.
                int poStructArrayElementCount = BitConverter.ToInt16(imgFileBuffer, index);
                index += 2;
                if (poStructArrayElementCount > 0)
                {
                    index += 13;
                    for (int i = 0; i < poStructArrayElementCount; i++)
                    {
                        index += 18;
                    }
                    index -= 2;
                }
                index = DeSerialiseCommonTMStructures(tmVersion, imgFileBuffer, index);
                // Another 24 fixed bytes precede the second PO array.
                index += 24;
                poStructArrayElementCount = BitConverter.ToInt16(imgFileBuffer, index);
                index += 2;
                if (poStructArrayElementCount > 0)
                {
                    index += 13;
                    for (int i = 0; i < poStructArrayElementCount; i++)
                    {
                        index += 18;
                    }
                    index -= 2;
                }
                /*PO StripEvenPOsToo? for both inners*/
                index = DeSerialiseCommonTMStructures(tmVersion, imgFileBuffer, index);
                /*PO sideCut?*/
                index += 48;
                // A further 96 fixed bytes follow the 48 above.
                index += 96;

                /*PO monitoring version 5*/
                _ = BitConverter.ToInt32(imgFileBuffer, index);
                index += 4;
                _ = BitConverter.ToInt32(imgFileBuffer, index);
                index += 4;
                index += 24;
                // Each later version appends fields, so the checks are cumulative. Example:
                // version 20 adds 6, 17, 20 and 37 bytes plus the string-prefixed section.
                if (tmVersion >= 15)
                {
                    /*UseTopSideMask, UseBottomSideMask, pitSizeLen*/
                    index += 6;
                }
                if (tmVersion >= 16)
                {
                    /*UseJettySeparatorForThreePointCut?*/
                    index += 17;
                }
                if (tmVersion >= 17)
                {
                    /*silicaMinPercent*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*heatCoolRateCalcTimeS*/
                    _ = BitConverter.ToSingle(imgFileBuffer, index);
                    index += 4;
                    /*heatCoolRateCalcThresholdPercent*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*additionalDelayMs*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*additionalPodCutDelayMs*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    // Version 18 and later insert a length-prefixed status string before the last
                    // two values.
                    if (tmVersion >= 18)
                    {
                        int sequencingRunStatusLen = imgFileBuffer[index++];
                        _ = Encoding.UTF8.GetString(imgFileBuffer, index, sequencingRunStatusLen);
                        index += sequencingRunStatusLen;
                    }
                    /*pitToPodSeconds*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                    /*UsePodHold*/
                    _ = BitConverter.ToInt32(imgFileBuffer, index);
                    index += 4;
                }
                if (tmVersion >= 20)
                {
                    /*sumAlarmElements, LightVibrationWarning, LightVibrationSwithchingTime  secsToWatchVibration, OcclusionActive, MinMaxLogicForAlarm  alarmLogic, AlarmsExpandedByDefault, indexOfSelectedElement*/
                    index += 37;
                }
                // From version 24 another line array and common structure follow.
                if (tmVersion >= 24)
                {
                    int lateStructArrayElementCount = BitConverter.ToInt16(imgFileBuffer, index);
                    index += 2;
                    if (lateStructArrayElementCount > 0)
                    {
                        index += 13;
                        for (int i = 0; i < lateStructArrayElementCount; i++)
                        {
                            index += 18;
                        }
                        index -= 2;
                    }
                    index = DeSerialiseCommonTMStructures(tmVersion, imgFileBuffer, index);
                }
                if (tmVersion >= 26)
                {
                    index += 20;
                }
                // The +1 pairs with the −1 in the caller's seek.
                toolEnd = index + 1;
            }
            catch (Exception ex)
            {
                ErrorLogService.Error(GetType(), "Exception reading LIPS ERF TMSettings data", ex, "DeSerialiseTMSettings");
            }
            return toolEnd;
        }

        /// <summary>
        /// Walks one variable-length structure shared by several TM arrays and returns the offset
        /// just past it, reading nothing it keeps. Its layout mixes byte-counted arrays,
        /// Int32-counted arrays and version-gated fields, so callers must pass the same TM version
        /// the block was written with.
        /// </summary>
        private int DeSerialiseCommonTMStructures(int tmVersion, byte[] imgFileBuffer, int offset)
        {
            offset += 20;
            /*float powerBoxX, powerBoxY, powerBoxWidth, powerBoxHeight, powerBoxSizeThreshold*/
            int tikLineArrayElementCount = imgFileBuffer[offset++];
            for (int i = 0; i < tikLineArrayElementCount; i++)
            {
                /*line*/
                offset += 20; // 4 floats (x1, y1, x2, y2) * 4 bytes each + 4 bytes for flag
            }
            /*boxes*/
            offset += 12; // 3 floats (x, y, rotation) * 4 bytes each
            // A byte-counted run of single bytes; the value after it is skipped as 4 bytes.
            int valueArrayElementCount = imgFileBuffer[offset++];
            offset += valueArrayElementCount;
            /*origTimeDown*/
            offset += 4;
            // Each roller entry is 8 bytes: a float and a 4-byte value.
            int rollerElementCount = imgFileBuffer[offset++];
            for (int i = 0; i < rollerElementCount; i++)
            {
                /*__roller { float y; long t; };*/
                _ = BitConverter.ToSingle(imgFileBuffer, offset);
                offset += 4;
                _ = BitConverter.ToInt32(imgFileBuffer, offset);
                offset += 4;
            }
            /*startTik*/
            offset += 13;
            /*ModifiedTikStart*/
            _ = BitConverter.ToInt32(imgFileBuffer, offset);
            offset += 4;
            // Versions 19 and later add a byte-counted run of 4-byte values.
            if (tmVersion > 18)
            {
                int valueArrayElementCount2 = imgFileBuffer[offset++];
                for (int k = 0; k < valueArrayElementCount2; k++)
                {
                    offset += 4;
                }
            }
            /*trigLines??*/
            offset += 11;
            // 11 fixed bytes, then another byte-counted run of single bytes.
            int valueArrayElementCount3 = imgFileBuffer[offset++];
            offset += valueArrayElementCount3;
            /*tikFlashTimer?*/
            offset += 5;
            // Versions 22 and 25 each add 4 bytes.
            if (tmVersion >= 22)
            {
                /*CANTrigValue?*/
                offset += 4;
            }
            if (tmVersion >= 25)
            {
                /*ralphBlockedPitMends?*/
                offset += 4;
            }
            // The slope range count is not used to skip an array. It only decides, below, whether
            // 8 extra bytes are present.
            int slopeRangeArrayElementCount = BitConverter.ToInt32(imgFileBuffer, offset);
            offset += 4;
            /*slopeCorrectingRuns, isFirstTime*/
            offset += 29;
            // An Int32-counted map of 8-byte key/value pairs.
            int steelSlopeArrayElementCount = BitConverter.ToInt32(imgFileBuffer, offset);
            offset += 4;
            for (int i = 0; i < steelSlopeArrayElementCount; i++)
            {
                /*unsigned key; float value;*/
                offset += 8;
            }
            /*measuredSilicate?*/
            offset += 20;
            // More than two slope ranges mean two extra floats are stored.
            if (slopeRangeArrayElementCount > 2)
            {
                /*autoHoodSlope?*/
                _ = BitConverter.ToSingle(imgFileBuffer, offset);
                offset += 4;
                _ = BitConverter.ToSingle(imgFileBuffer, offset);
                offset += 4;
            }
            offset += 20;
            /*_valueCount*/
            _ = BitConverter.ToInt16(imgFileBuffer, offset);
            offset += 2;
            /*_selectedAlgo?*/
            offset += 12;
            /*tikBoxReq?*/
            int pointArrayElementCount = BitConverter.ToInt16(imgFileBuffer, offset);
            // Each point takes 2 bytes. Example: 5 points skip 10 bytes.
            offset += 2;
            /*pointArray*/
            offset += pointArrayElementCount * 2;
            return offset;
        }

        /// <summary>
        /// Same role as the common walker for the poly section. Here the line entries are 8 bytes
        /// and a second byte-counted 20-byte array sits after the version-gated values, so the
        /// layouts are not interchangeable.
        /// </summary>
        private int DeSerialisePolyCommonTMStructures(int tmVersion, byte[] imgFileBuffer, int offset)
        {
            offset += 20;
            /*float powerBoxX, powerBoxY, powerBoxWidth, powerBoxHeight, powerBoxSizeThreshold*/
            int tikLineArrayElementCount = imgFileBuffer[offset++];
            for (int i = 0; i < tikLineArrayElementCount; i++)
            {
                _ = BitConverter.ToSingle(imgFileBuffer, offset);
                offset += 4;
                _ = BitConverter.ToInt32(imgFileBuffer, offset);
                offset += 4;
            }
            /*boxes*/
            offset += 13;
            /*ModifiedTikStart*/
            _ = BitConverter.ToInt32(imgFileBuffer, offset);
            offset += 4;
            if (tmVersion > 18)
            {
                int valueArrayElementCount = imgFileBuffer[offset++];
                for (int j = 0; j < valueArrayElementCount; j++)
                {
                    offset += 4;
                }
            }
            // A byte-counted array of 20-byte entries.
            int structArrayElementCount = imgFileBuffer[offset++];
            for (int k = 0; k < structArrayElementCount; k++)
            {
                offset += 20;
            }
            /*origTimeDown*/
            offset += 12;
            int valueArrayElementCount2 = imgFileBuffer[offset++];
            offset += valueArrayElementCount2;
            /*trigLines??*/
            offset += 4;
            /*startPo*/
            offset += 11;
            int valueArrayElementCount3 = imgFileBuffer[offset++];
            offset += valueArrayElementCount3;
            /*tikFlashTimer?*/
            offset += 5;
            if (tmVersion >= 22)
            {
                /*CANTrigValue?*/
                offset += 4;
            }
            if (tmVersion >= 25)
            {
                /*ralphBlockedPitMends?*/
                offset += 4;
            }
            int slopeRangeArrayElementCount = BitConverter.ToInt32(imgFileBuffer, offset);
            offset += 4;
            /*slopeCorrectingRuns, isFirstTime*/
            offset += 29;
            int steelSlopeArrayElementCount = BitConverter.ToInt32(imgFileBuffer, offset);
            offset += 4;
            for (int i = 0; i < steelSlopeArrayElementCount; i++)
            {
                /*unsigned key; float value;*/
                offset += 8;
            }
            /*measuredSilicate?*/
            offset += 20;
            if (slopeRangeArrayElementCount > 2)
            {
                /*autoHoodSlope?*/
                _ = BitConverter.ToSingle(imgFileBuffer, offset);
                offset += 4;
                _ = BitConverter.ToSingle(imgFileBuffer, offset);
                offset += 4;
            }
            offset += 20;
            /*_valueCount*/
            _ = BitConverter.ToInt16(imgFileBuffer, offset);
            offset += 2;
            /*_selectedAlgo?*/
            offset += 12;
            /*tikBoxReq?*/
            int pointArrayElementCount = BitConverter.ToInt16(imgFileBuffer, offset);
            offset += 2;
            /*pointArray*/
            offset += pointArrayElementCount * 2;
            return offset;
        }

        /// <summary>
        /// Reads a one-byte length followed by that many UTF-8 bytes and returns the index just
        /// past them. Strings are therefore at most 255 bytes. Example: bytes 03 'a' 'b' 'c' at
        /// index 10 give "abc" and return 14. A zero length gives "" and returns index + 1.
        /// </summary>
        private int DeserialiseCStringValueFromArray(byte[] array, int index, out string value)
        {
            value = "";
            int utfValueLen = array[index];
            index++;
            if (utfValueLen > 0)
            {
                value = Encoding.UTF8.GetString(array, index, utfValueLen);
                index += utfValueLen;
            }
            return index;
        }

        /// <summary>
        /// Reads the frame at the internal cursor and then advances it, so repeated calls walk the
        /// file in order. The cursor does not move with ReadFrame calls.
        /// </summary>
        public ImageFrame ReadNextFrame()
        {
            ImageFrame frame = null;
            ReadFrame(_currentFrame++, ref frame);
            return frame;
        }

        /// <summary>
        /// Seeks to a frame record, reads it into the shared raw buffer and decodes the metadata
        /// line. It then fills the frame with brightness and deci-Kelvin arrays and statistics.
        /// Passing an existing frame reuses that object. Each call overwrites the shared buffers
        /// and may rebuild the lookup table.
        /// </summary>
        public void ReadFrame(int frameIndex, ref ImageFrame frame)
        {
            if (frame == null)
            {
                frame = new ImageFrame();
            }
            // Geometry and camera range come from the header, so every frame reports the same size
            // and range.
            frame.MetaData.FrameDataType = _header.FrameDataType;
            frame.MetaData.FrameWidth = _header.ImageWidth;
            frame.MetaData.FrameHeight = _header.ImageHeight;
            frame.MetaData.CameraMinTempC = _header.CameraMinTempC;
            frame.MetaData.CameraMaxTempC = _header.CameraMaxTempC;
            // Skips the 16-byte record prefix to reach the image bytes.
            int offset = 16;
            // Example: header size 128 and 38736-byte records put frame 3 at 128 + 3 × 38736 =
            // 116336. The long cast keeps large indices from overflowing.
            long framePosition = _headerSize + (long)frameIndex * _imageSize;
            _fileStream.Seek(framePosition, SeekOrigin.Begin);
            // These buffers and the correction are created only by a successful ReadHeader.
            if (_image == null)
            {
                throw new ArgumentNullException("_image");
            }
            if (_convertedImage == null)
            {
                throw new ArgumentNullException("_convertedImage");
            }
            if (_correction == null)
            {
                throw new ArgumentNullException("_correction");
            }
            _fileStream.Read(_image, 0, _imageSize);
            // Copies every image byte after the prefix, including the metadata line, into the
            // 16-bit view. Only the pixel lines are used as image data later.
            Buffer.BlockCopy(_image, 16, _convertedImage, 0, _image.Length - 16);
            // Fallback values that remain when the metadata below is shorter or fails to parse
            // before these fields.
            frame.MetaData.Emissivity = 1.0;
            frame.AmbientC = 25f;
            frame.ThermocoupleTempC = 0f;
            frame.ThermocoupleStatus = 0;
            try
            {
                // The metadata sits in the last stored line. Example: height 121 and 320-byte
                // lines put it at 16 + 120 × 320 = 38416.
                offset += (_imageHeight - 1) * _imageWidthInBytes;
                // The first metadata byte holds a length value that gates the optional
                // thermocouple fields. Five bytes in total are skipped before the serial number.
                byte frameMetaDataLen = _image[offset];
                offset += 5;
                /*ulong SerialNumber, UInt8 __unused0; */
                _ = BitConverter.ToInt64(_image, offset);
                offset += 8;
                /*UInt32 MinTemp_t1, SpotTemp_t1, MaxTemp_t1, MinProfileTemp_t1, MaxProfileTemp_t1, Emissivity_t1, AmbientTemp_t1*/
                _ = BitConverter.ToInt32(_image, offset);
                offset += 4;
                _ = BitConverter.ToInt32(_image, offset);
                offset += 4;
                _ = BitConverter.ToInt32(_image, offset);
                offset += 4;
                /*hardcoded 1.00 Set to 0xFFFFFFFF / TM_INVALID if not set*/
                float emissivityForPalette = BitConverter.ToSingle(_image, offset);
                // The ambient temperature sits directly after the emissivity float, in degrees
                // Celsius.
                offset += 4;
                float ambientTempC = BitConverter.ToSingle(_image, offset);
                offset += 4;
                // Only emissivities from 0.1 to 1 are accepted. Any other value, including the
                // not-set marker, falls back to 1.0 for both the frame and the palette.
                if (emissivityForPalette >= 0.1f && emissivityForPalette <= 1f)
                {
                    frame.MetaData.Emissivity = emissivityForPalette;
                }
                else
                {
                    frame.MetaData.Emissivity = 1.0;
                    emissivityForPalette = 1f;
                }
                // Borescope frames always use emissivity 1, whatever the file stores.
                if (_cameraType == Cameras.ARCBorescope)
                {
                    emissivityForPalette = 1f;
                    frame.MetaData.Emissivity = 1.0;
                }
                frame.AmbientC = ambientTempC;
                /*ArduinoTimeStamp*/
                _ = BitConverter.ToInt32(_image, offset);
                offset += 4;
                /*IsSaved*/
                _ = _image[offset];
                offset++;
                // Five calibration entries follow, each an Int32 and two length-prefixed strings,
                // so the offset depends on the string lengths.
                string[] backcalarr = new string[5];
                string[] camcalarr = new string[5];
                for (int i = 0; i < 5; i++)
                {
                    _ = BitConverter.ToInt32(_image, offset);
                    offset += 4;
                    offset = DeserialiseCStringValueFromArray(_image, offset, out backcalarr[i]);
                    offset = DeserialiseCStringValueFromArray(_image, offset, out camcalarr[i]);
                }
                /*sIR_binning_h, sIR_binning_v, mirror_h_enable, mirror_v_enable, ambientcalibration, useHood, linecenteratcartridge*/
                offset += 30;
                // Metadata length values of 4 or more add a file name and two Int32 values. Values
                // of 5 or more add the thermocouple pair.
                if (frameMetaDataLen >= 4)
                {
                    /*FileName*/
                    offset = DeserialiseCStringValueFromArray(_image, offset, out _);
                    /*UInt32 LoggedSeconds*/
                    _ = BitConverter.ToInt32(_image, offset);
                    offset += 4;

                    /*thermocouple*/
                    _ = BitConverter.ToInt32(_image, offset);
                    offset += 4;

                    if (frameMetaDataLen >= 5)
                    {
                        int thermocoupleValue = 0;
                        int thermocoupleStatusValue = 0;
                        // For NIR the temperature reported is 0. The status is 2 when the stored
                        // temperature is positive, else 1 when the resistance is positive, else 0.
                        // Other cameras store the temperature and status directly.
                        if (_cameraType == Cameras.NIR)
                        {
                            int thermocoupleResistance = BitConverter.ToInt32(_image, offset);
                            offset += 4;
                            int thermocoupleTemp = BitConverter.ToInt32(_image, offset);
                            offset += 4;
                            thermocoupleValue = 0;
                            if (thermocoupleTemp > 0)
                            {
                                thermocoupleStatusValue = 2;
                            }
                            else if (thermocoupleResistance > 0)
                            {
                                thermocoupleStatusValue = 1;
                            }
                            else
                            {
                                thermocoupleStatusValue = 0;
                            }
                        }
                        else
                        {
                            thermocoupleValue = BitConverter.ToInt32(_image, offset);
                            offset += 4;
                            thermocoupleStatusValue = BitConverter.ToInt32(_image, offset);
                            offset += 4;
                        }
                        frame.ThermocoupleTempC = thermocoupleValue;
                        frame.ThermocoupleStatus = thermocoupleStatusValue;
                    }
                }
                double ambientTempdK = TemperatureConverter.ConvertCelsiusToDeciKelvin(frame.AmbientC);
                // For NIR the table is rebuilt when emissivity or ambient changes. Other cameras
                // rebuild only on an emissivity change, so their ambient is fixed at the value
                // from the first build.
                if (_cameraType == Cameras.NIR)
                {
                    if (_b2tLUT == null || _lutEm != frame.MetaData.Emissivity || _lutTemp != frame.AmbientC)
                    {
                        _correction.PopulateLookupTableRawToTemperaturedK(ref _b2tLUT, frame.MetaData.Emissivity, ambientTempdK, 0.0, BackgroundMode.Off);
                        _lutEm = frame.MetaData.Emissivity;
                        _lutTemp = frame.AmbientC;
                    }
                }
                else if (_b2tLUT == null || _lutEm != frame.MetaData.Emissivity)
                {
                    _correction.PopulateLookupTableRawToTemperaturedK(ref _b2tLUT, frame.MetaData.Emissivity, ambientTempdK, 0.0, BackgroundMode.Off);
                    _lutEm = frame.MetaData.Emissivity;
                    _lutTemp = frame.AmbientC;
                }
                if (_b2tLUT == null)
                {
                    throw new ArgumentNullException("_b2tLUT");
                }
                // Pixels exclude the metadata line. Example: 160 × 120 gives 19200 values.
                int imgLen = _imageWidth * (_imageHeight - 1);
                ushort[] brightnessArray = new ushort[imgLen];
                ushort[] temperatureValueArray = new ushort[imgLen];
                // Raw minimum and maximum are tracked with their first positions. If every pixel
                // is 0, no value exceeds the starting maximum, so maxIdx stays int.MinValue. If
                // all pixels are 65535, minIdx stays 0.
                ushort maxIdxUintRaw = 0;
                ushort minIdxUintRaw = ushort.MaxValue;
                float maxTempFloat = float.MinValue;
                int maxIdx = int.MinValue;
                float minTempFloat = float.MaxValue;
                int minIdx = 0;
                float avgTempFloat = 0f;
                ulong sumTemps = 0;
                // Brightness frames map every raw value through the lookup table. The sum of
                // deci-Kelvin values is kept in a ulong so large frames cannot overflow it.
                if (frame.MetaData.FrameDataType == FrameDataType.Brightness)
                {
                    for (int j = 0; j < imgLen; j++)
                    {
                        brightnessArray[j] = _convertedImage[j];
                        if (brightnessArray[j] < minIdxUintRaw)
                        {
                            minIdxUintRaw = brightnessArray[j];
                            minIdx = j;
                        }
                        if (brightnessArray[j] > maxIdxUintRaw)
                        {
                            maxIdxUintRaw = brightnessArray[j];
                            maxIdx = j;
                        }
                        ushort temperaturedK = _b2tLUT[brightnessArray[j]];
                        temperatureValueArray[j] = temperaturedK;
                        sumTemps += temperaturedK;
                    }
                    // Minimum and maximum temperatures are the table entries for the lowest and
                    // highest raw values. The mean is the integer-divided average deci-Kelvin
                    // value converted to Celsius.
                    minTempFloat = TemperatureConverter.ConvertDeciKelvinToCelsius(_b2tLUT[minIdxUintRaw], false);
                    avgTempFloat = TemperatureConverter.ConvertDeciKelvinToCelsius((int)(sumTemps / (ulong)imgLen), false);
                    maxTempFloat = TemperatureConverter.ConvertDeciKelvinToCelsius(_b2tLUT[maxIdxUintRaw], false);
                }
                else
                {
                    // Temperature frames already hold tenths of a degree Celsius, so no lookup
                    // table is applied to the pixels.
                    for (int j = 0; j < imgLen; j++)
                    {
                        brightnessArray[j] = _convertedImage[j];
                        if (brightnessArray[j] < minIdxUintRaw)
                        {
                            minIdxUintRaw = brightnessArray[j];
                            minIdx = j;
                        }
                        if (brightnessArray[j] > maxIdxUintRaw)
                        {
                            maxIdxUintRaw = brightnessArray[j];
                            maxIdx = j;
                        }
                        ushort temperaturedC = brightnessArray[j];
                        // Adding 2731 turns tenths of a degree Celsius into tenths of a Kelvin.
                        // Example: a raw 2500, which is 250.0 °C, becomes 5231.
                        temperatureValueArray[j] = (ushort)(temperaturedC + 2731);
                        sumTemps += temperaturedC;
                    }
                    // Statistics come straight from the raw tenths. Example: a raw maximum of 2500
                    // gives 250.0 °C, and the mean divides the sum by 10 and by the pixel count.
                    minTempFloat = minIdxUintRaw / 10f;
                    avgTempFloat = (float)sumTemps / 10f / imgLen;
                    maxTempFloat = maxIdxUintRaw / 10f;
                }
                // The palette emissivity is the validated value, or 1 for the borescope.
                frame.MetaData.OnCameraEmissivity = emissivityForPalette;
                frame.MetaData.OnCameraBgTemperatureC = Header.OnCameraBgTempC;
                frame.MetaData.OnCameraBgMode = Header.OnCameraBgMode;
                frame.FrameData = new FrameData(brightnessArray, temperatureValueArray);
                frame.MetaData.MaxTempC = maxTempFloat;
                frame.MetaData.MaxIndex = maxIdx;
                frame.MetaData.MinTempC = minTempFloat;
                frame.MetaData.MinIndex = minIdx;
                frame.MetaData.MeanTempC = avgTempFloat;
                frame.FrameRate = _header.FrameRate;
                frame.MetaData.BgTempC = -50f;
            }
            catch (Exception ex)
            {
                ErrorLogService.Error(GetType(), "Exception reading LIPS ERF Frame data", ex, "ReadFrame");
                throw;
            }
        }

        /// <summary>
        /// Closes and releases the stream. The path constructor opened that stream; a
        /// caller-supplied stream is also closed here.
        /// </summary>
        public void Dispose()
        {
            _fileStream.Close();
            _fileStream.Dispose();
        }
    }
}
