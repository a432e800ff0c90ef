/*
 * Decodes a binary camera calibration buffer and converts its values to and from a slash-separated
 * text label. The buffer starts with an "HBK" block of tagged records, closed by ENDBLK. Each
 * record is a 6-character command, a 2-character type code, and a big-endian int, float or 16-byte
 * string. An optional "DBK" block then holds one correction byte per pixel. Per-range values live
 * in three-slot arrays indexed by the command's trailing digit, and the public properties read the
 * slot chosen by _rangeIndex. ParseNir2KCalibrationData fills the fields and returns a label built
 * from them; ParseCalibrationLabel refills the same fields from such a label;
 * CalculateFieldAngleCorrections turns the correction bytes into floats.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using DalneTec.Common.Enumerations;
using static System.Buffer;
using static System.Math;

namespace DalneTec.Common.TemperatureProcessing
{
    public class NIR2KCalibrationDataParser
    {
        //Private Member Variables
        private DateTime _calDate = new DateTime(2020, 1, 1);

        private int _serial = 200000;

        /// <summary>
        /// Calibration file version, set by the SCHEMA record or by a label, and exposed as
        /// Version.
        /// </summary>
        private int _schema = 0;
        /// <summary>
        /// Correction image size in pixels, from XDATAS and YDATAS. Parsing raises a height of 1472
        /// to 1476, and CalculateFieldAngleCorrections compares requested sizes against these
        /// values.
        /// </summary>
        private int _xdatas = 0;
        private int _ydatas = 0;
        private int _xdataOffset;
        private int _ydataOffset;

        private float _focusm = 0;

        private float _dcentx = 0;
        private float _dcenty = 0;

        private float _ocentx = 0;
        private float _ocenty = 0;

        /// <summary>
        /// CalculateFieldAngleCorrections maps each correction byte b to NUCInc × b + NUCOffset.
        /// </summary>
        private float _nucoff = 0;
        private float _nucinc = 0;

        /// <summary>
        /// Slot n of each of these arrays is written by the records ending in digit n (CNAME0,
        /// CGAIN1, CTRHI2 and so on), or by a label for slot _rangeIndex.
        /// </summary>
        private string[] _cname = new string[3];
        private char[] _ctype = new char[3];
        /// <summary>
        /// Third character of the calibration name; '2' marks the image as reversed.
        /// </summary>
        private char[] _tlength = new char[3];
        private string[] _fov = new string[3];
        private float[] _cgain = new float[3] { 0, 0, 0 };
        private float[] _coffs = new float[3] { 0, 0, 0 };
        private float[] _ctemp = new float[3] { 0, 0, 0 };
        private int[] _cexpt = new int[3] { 0, 0, 0 };
        private float[] _catcg = new float[3] { 0, 0, 0 };
        private float[] _catco = new float[3] { 0, 0, 0 };
        private int[] _ctrlo = new int[3] { 0, 0, 0 };
        private int[] _ctrhi = new int[3] { 0, 0, 0 };

        private float[] _shCoeffA = new float[3] { 0, 0, 0 };
        private float[] _shCoeffB = new float[3] { 0, 0, 0 };
        private float[] _shCoeffC = new float[3] { 0, 0, 0 };

        /// <summary>
        /// These defaults are kept unless CDM0C0, CDM1C0 and CDM4C0 (into slots 0, 1 and 2) or
        /// CFOCL0 replace them. Only range-0 records feed the lens values.
        /// </summary>
        private float[] _ldCoeffs = new float[3] { -0.304201334f, 0.0892399177f, -0.0132010597f };
        private float _ldFLen = 1221.82288f;

        /// <summary>
        /// Default value, replaced by the PIXPIT record.
        /// </summary>
        private float _pixelSize = 3.5f;

        private byte[] _corrData;

        /// <summary>
        /// Selects which of the three per-range slots the properties and the label code use.
        /// Nothing here assigns it, so it holds its default of 0.
        /// </summary>
        int _rangeIndex;

        /// <summary>
        /// Return the exposure time saved in the calibration file
        /// </summary>
        public int ExposureTime
        {
            get { return _cexpt[_rangeIndex]; }
        }

        /// <summary>
        /// Camera correction data
        /// </summary>
        public byte[] CorrectionData { get { return _corrData; } }

        /// <summary>
        /// Version of calibration file
        /// </summary>
        public int Version { get { return _schema; } }

        /// <summary>
        /// Width of the image (or, if CropMode then width of cropped image)
        /// </summary>
        public int Width { get { return _xdatas; } }

        /// <summary>
        /// Height of the image (or, if CropMode then height of cropped image)
        /// </summary>
        public int Height { get { return _ydatas; } }

        /// <summary>
        /// Returns the FOV this data applies to (e.g. "15", or "25")
        /// </summary>
        public string Fov { get { return _fov[_rangeIndex]; } }

        /// <summary>
        /// Horizontal offset of the image data
        /// </summary>
        public int XDataOffset { get { return _xdataOffset; } }

        /// <summary>
        /// Vertical offset of the image data
        /// </summary>
        public int YDataOffset { get { return _ydataOffset; } }

        /// <summary>
        /// Gain of the DL-DT linear conversion
        /// </summary>
        public float Gain { get { return _cgain[_rangeIndex]; } }

        /// <summary>
        /// Offset of the DL-DT linear conversion
        /// </summary>
        public float Offset { get { return _coffs[_rangeIndex]; } }

        /// <summary>
        /// Self-heat gain for ATC
        /// </summary>
        public float ATCGain { get { return _catcg[_rangeIndex]; } }

        /// <summary>
        /// Self-heat offset for ATC
        /// </summary>
        public float ATCOffset { get { return _catco[_rangeIndex]; } }

        /// <summary>
        /// Offset applied to the correction data
        /// </summary>
        public float NUCOffset { get { return _nucoff; } }

        /// <summary>
        /// Increment applied to the correction data
        /// </summary>
        public float NUCInc { get { return _nucinc; } }

        /// <summary>
        /// Camera temperature at the time the calibration was performed
        /// </summary>
        public float CameraTempAtCal { get { return _ctemp[_rangeIndex]; } }

        /// <summary>
        /// Second-order polynomial coeffs for temperature conversion
        /// </summary>
        public float[] SHCoeffs { get { return new float[3] { _shCoeffA[_rangeIndex], _shCoeffB[_rangeIndex], _shCoeffC[_rangeIndex] }; } }

        /// <summary>
        /// Lens distortion correction factors
        /// </summary>
        public float[] LensCorrectCoeff { get { return _ldCoeffs; } }

        /// <summary>
        /// Lens distortion correction FL factor
        /// </summary>
        public float LensCorrectFD { get { return _ldFLen; } }

        /// <summary>
        /// Lens correction pixel size
        /// </summary>
        public float PixelSize { get { return _pixelSize; } }

        /// <summary>
        /// Time that the calibration was performed (downloaded from the camera)
        /// </summary>
        public DateTime CalibrationDate { get { return _calDate; } }

        /// <summary>
        /// Temperature range of the scale-shape data
        /// </summary>
        public int[] TemperatureRangeC { get { return new int[] { _ctrlo[_rangeIndex], _ctrhi[_rangeIndex] }; } }

        /// <summary>
        /// The mininum temperature of the calibration scales, converted to deciKelvin
        /// </summary>
        public int MinTempdK { get { return TemperatureConverter.ConvertCelsiusToDeciKelvin(TemperatureRangeC[0]); } }

        /// <summary>
        /// The maximum temperature of the calibration scales, converted to deciKelvin
        /// </summary>
        public int MaxTempdK { get { return TemperatureConverter.ConvertCelsiusToDeciKelvin(TemperatureRangeC[1]); } }

        /// <summary>
        /// True if these calibration values apply to an NIR656
        /// </summary>
        public bool IsNIR656 { get { return (_ctype[_rangeIndex] == 'y') || (_ctype[_rangeIndex] == 'z'); } }

        /// <summary>
        /// True if this is a borescope
        /// </summary>
        public bool IsBorescope { get { return (_ctype[_rangeIndex] == 'b') || (_ctype[_rangeIndex] == 'y'); } }

        /// <summary>
        /// True when the third character of the slot's calibration name is '2'. Note that a 'y'
        /// type counts as both NIR656 and borescope in the properties above.
        /// </summary>
        public bool IsImageReversed { get { return (_tlength[_rangeIndex] == '2'); } }

        /// <summary>
        /// Returns an empty string and leaves every field untouched unless the buffer begins with
        /// the bytes "HBK". Otherwise it parses both blocks and returns the schema-4 label for the
        /// _rangeIndex slot. A buffer shorter than three bytes makes GetString throw.
        /// </summary>
        public string ParseNir2KCalibrationData(byte[] buffer)
        {
            String label = "";
            int i = 0;

            if (Encoding.UTF8.GetString(buffer, 0, 3) == "HBK")
            {
                i += 3;
                //Parse HBK
                while (i < buffer.Length - 1)
                {
                    // Each loop pass consumes one record. i advances only inside the type-code
                    // switch, so a record's length is decided by its type, not its command.
                    string cmd = Encoding.UTF8.GetString(buffer, i, 6);
                    string paramType = Encoding.UTF8.GetString(buffer, i + 6, 2);

                    int intVal = 0;
                    float floatVal = 0;
                    string strVal = "";

                    // Record sizes are 6 command bytes + 2 type bytes + a 4-byte value = 12 for
                    // _l, _H and _f, and 6 + 2 + 16 = 24 for _s. The value variables reset to 0 or
                    // "" for each record. A command read with a type other than the one its case
                    // expects therefore stores 0 or an empty string.
                    switch (paramType)
                    {
                        case "_l":
                        case "_H":
                            byte[] intValBytes = new byte[4];
                            BlockCopy(buffer, i + 6 + 2, intValBytes, 0, 4);
                            // Values are big-endian, so on little-endian hosts the bytes are
                            // reversed first; 00 00 05 C0 becomes 1472.
                            if (BitConverter.IsLittleEndian)
                                Array.Reverse(intValBytes);
                            intVal = BitConverter.ToInt32(intValBytes, 0);
                            i += 12;
                            break;
                        case "_f":
                            byte[] floatValBytes = new byte[4];
                            BlockCopy(buffer, i + 6 + 2, floatValBytes, 0, 4);
                            if (BitConverter.IsLittleEndian)
                                Array.Reverse(floatValBytes);
                            floatVal = BitConverter.ToSingle(floatValBytes, 0);
                            i += 12;
                            break;
                        case "_s":
                            strVal = Encoding.UTF8.GetString(buffer, i + 6 + 2, 16);
                            // Strings are null-padded to 16 bytes, and the trailing NUL bytes are
                            // removed.
                            strVal = strVal.TrimEnd('\0');
                            i += 24;
                            break;
                    }

                    // By this point i has moved past the ENDBLK record by its type's size, so the
                    // DBK tag is looked for immediately after it. If no DBK tag follows, _corrData
                    // stays null and CorrectionData returns null.
                    if (cmd == "ENDBLK")
                        break;

                    // Unrecognised commands fall through without effect; their record was already
                    // skipped above.
                    switch (cmd)
                    {
                        case "SCHEMA":
                            _schema = intVal;
                            break;
                        case "XDATAS":
                            _xdatas = intVal;
                            break;
                        case "YDATAS":
                            _ydatas = intVal;
                            break;
                        case "XDATAO":
                            _xdataOffset = intVal;
                            break;
                        case "YDATAO":
                            _ydataOffset = intVal;
                            break;
                        case "FOCUSM":
                            _focusm = floatVal;
                            break;
                        case "DCENTX":
                            _dcentx = floatVal;
                            break;
                        case "DCENTY":
                            _dcenty = floatVal;
                            break;
                        case "OCENTX":
                            _ocentx = floatVal;
                            break;
                        case "OCENTY":
                            _ocenty = floatVal;
                            break;
                        case "NUCOFF":
                            _nucoff = floatVal;
                            break;
                        case "NUCINC":
                            _nucinc = floatVal;
                            break;
                        case "DATEUP":
                            // Day-month-year with a 24-hour time, read as UTC. AssumeUniversal
                            // without AdjustToUniversal returns the value converted to local time.
                            // A string that doesn't match leaves the previous calibration date in
                            // place.
                            if (DateTime.TryParseExact(strVal, "dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime newCalDate))
                            {
                                _calDate = newCalDate;
                            }
                            break;
                        case "LANDSN":
                            _serial = intVal;
                            break;
                        case "CNAME0":
                            // The name is split by position: for "c_2_25_600-1000" the type is
                            // 'c', the reversal flag '2' and the FOV "25". Names shorter than six
                            // characters make the indexing or Substring throw, including the empty
                            // string left by a non-string record.
                            _cname[0] = strVal;
                            //store the calibration name as individual parts for writing for v4
                            _ctype[0] = strVal[0];
                            _tlength[0] = strVal[2];
                            _fov[0] = strVal.Substring(4, 2);
                            break;
                        case "CGAIN0":
                            _cgain[0] = floatVal;
                            break;
                        case "COFFS0":
                            _coffs[0] = floatVal;
                            break;
                        case "CTEMP0":
                            _ctemp[0] = floatVal;
                            break;
                        case "CEXPT0":
                            _cexpt[0] = intVal;
                            break;
                        case "CATCG0":
                            _catcg[0] = floatVal;
                            break;
                        case "CATCO0":
                            _catco[0] = floatVal;
                            break;
                        case "CTRLO0":
                            _ctrlo[0] = intVal;
                            break;
                        case "CTRHI0":
                            _ctrhi[0] = intVal;
                            break;
                        case "CDM0C0":
                            _ldCoeffs[0] = floatVal;
                            break;
                        case "CDM1C0":
                            _ldCoeffs[1] = floatVal;
                            break;
                        case "CDM4C0":
                            _ldCoeffs[2] = floatVal;
                            break;
                        case "CFOCL0":
                            _ldFLen = floatVal;
                            break;
                        case "CNAME1":
                            _cname[1] = strVal;
                            _ctype[1] = strVal[0];
                            _tlength[1] = strVal[2];
                            _fov[1] = strVal.Substring(4, 2);
                            break;
                        case "CGAIN1":
                            _cgain[1] = floatVal;
                            break;
                        case "COFFS1":
                            _coffs[1] = floatVal;
                            break;
                        case "CTEMP1":
                            _ctemp[1] = floatVal;
                            break;
                        case "CEXPT1":
                            _cexpt[1] = intVal;
                            break;
                        case "CATCG1":
                            _catcg[1] = floatVal;
                            break;
                        case "CATCO1":
                            _catco[1] = floatVal;
                            break;
                        case "CTRLO1":
                            _ctrlo[1] = intVal;
                            break;
                        case "CTRHI1":
                            _ctrhi[1] = intVal;
                            break;

                        case "CNAME2":
                            _cname[2] = strVal;
                            _ctype[2] = strVal[0];
                            _tlength[2] = strVal[2];
                            _fov[2] = strVal.Substring(4, 2);
                            break;
                        case "CGAIN2":
                            _cgain[2] = floatVal;
                            break;
                        case "COFFS2":
                            _coffs[2] = floatVal;
                            break;
                        case "CTEMP2":
                            _ctemp[2] = floatVal;
                            break;
                        case "CEXPT2":
                            _cexpt[2] = intVal;
                            break;
                        case "CATCG2":
                            _catcg[2] = floatVal;
                            break;
                        case "CATCO2":
                            _catco[2] = floatVal;
                            break;
                        case "CTRLO2":
                            _ctrlo[2] = intVal;
                            break;
                        case "CTRHI2":
                            _ctrhi[2] = intVal;
                            break;
                        case "COEFA0":
                            _shCoeffA[0] = floatVal;
                            break;
                        case "COEFA1":
                            _shCoeffA[1] = floatVal;
                            break;
                        case "COEFA2":
                            _shCoeffA[2] = floatVal;
                            break;
                        case "COEFB0":
                            _shCoeffB[0] = floatVal;
                            break;
                        case "COEFB1":
                            _shCoeffB[1] = floatVal;
                            break;
                        case "COEFB2":
                            _shCoeffB[2] = floatVal;
                            break;
                        case "COEFC0":
                            _shCoeffC[0] = floatVal;
                            break;
                        case "COEFC1":
                            _shCoeffC[1] = floatVal;
                            break;
                        case "COEFC2":
                            _shCoeffC[2] = floatVal;
                            break;
                        case "PIXPIT":
                            _pixelSize = floatVal;
                            break;
                        case "ENDBLK":
                            break;
                    }
                }

                //Parse DBK
                if (Encoding.UTF8.GetString(buffer, i, 3) == "DBK")
                {
                    i += 3;
                    // If ydatas is 1472 add in 4 more lines for processing power of two issue on nvidea gpu.
                    if (_ydatas == 1472)
                    {
                        // The return value is discarded; the call serves only to throw when fewer
                        // than 1472 × width bytes remain.
                        GetCorrectionDataLength(buffer, i, _xdatas, 1472);
                        _ydatas = 1476;
                        // checked turns an int overflow of the padded size into an
                        // OverflowException.
                        int size = checked(_xdatas * _ydatas);
                        _corrData = new byte[size];
                        BlockCopy(buffer, i, _corrData, 0, 1472 * _xdatas);
                        for (int j = 0; j < 4; j++)
                        {
                            BlockCopy(buffer, i + 1471 * _xdatas, _corrData, (1472 + j) * _xdatas, _xdatas);
                        }
                    }
                    else
                    {
                        // Copies exactly width × height bytes; any bytes after them in the buffer
                        // are ignored.
                        int size = GetCorrectionDataLength(buffer, i, _xdatas, _ydatas);
                        _corrData = new byte[size];
                        BlockCopy(buffer, i, _corrData, 0, size);
                    }
                }

                //Create the label
                label = CreateCalibrationLabel();
            }
            // An empty result means the HBK tag was absent. When the tag is present, the label is
            // built even without a DBK block, from whatever the HBK records set.
            return label;
        }

        /// <summary>
        /// Get the field angle data
        /// </summary>
        /// <param name="width">The width of the calibration</param>
        /// <param name="height">The height of the calibration</param>
        /// <returns>Field angle correction data in a float array</returns>
        public float[] CalculateFieldAngleCorrections(int width, int height)
        {
            // The output is sized for the requested dimensions. Width and Height are the
            // calibration's own size, so passing the same values takes the one-to-one path.
            var fieldAngleCorrectionData = new float[width * height];

            if ((width == Width) && (height == Height))
            {
                float offset = NUCOffset;
                float gain = NUCInc;

                double corr = 0.0d;
                for (int i = 0; i < width * height; i++)
                {
                    byte bcorr = CorrectionData[i];
                    // Example: NUCInc 0.01, NUCOffset −1 and a byte of 150 give 0.01 × 150 − 1 =
                    // 0.5.
                    corr = gain * bcorr + offset;
                    fieldAngleCorrectionData[i] = (float)corr;
                }
            }
            // Downsample
            else
            {
                // Columns are grouped in bins of Width / width pixels using integer division. Rows
                // are chosen by accumulating Height / height and rounding. The two axes can
                // therefore use different ratios.
                var binScale = Width / width;

                var vstep = (double)Height / height;
                double v = 0;

                float offset = NUCOffset;
                float gain = NUCInc;

                double corr = 0.0d;

                int k = 0;
                var cropWidthData = Width;

                try
                {
                    // Math.Round uses banker's rounding, so a step of 2.5 picks rows 0, 2, 5, 8,
                    // 10 (2.5 rounds to 2 and 7.5 to 8).
                    for (int y = 0; y < Height; y = (int)Round(v))
                    {
                        for (int x = 0; x < cropWidthData; x += binScale)
                        {
                            int accum = 0;

                            // Averages a binScale × binScale block starting at row y, column x.
                            // For a scale of 2 and bytes 10, 11, 12, 13, the sum 46 divided by 4
                            // truncates to 11 before gain and offset are applied.
                            for (int i = 0; i < binScale; i++)
                            {
                                for (int j = 0; j < binScale; j++)
                                {
                                    var num = CorrectionData[(y + i) * cropWidthData + (x + j)];
                                    accum += num;
                                }
                            }
                            int div = accum / (binScale * binScale);

                            corr = (gain * div + offset);
                            fieldAngleCorrectionData[k++] = (float)corr;
                        }

                        v += vstep;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as an index running past CorrectionData or past the output
                    // when the sizes don't divide evenly, goes to debug output and is rethrown
                    // with its original stack trace.
                    Debug.WriteLine(ex.Message);
                    throw;
                }
            }
            return fieldAngleCorrectionData;
        }

        /// <summary>
        /// Returns width × rows when the buffer holds that many bytes from offset onward; otherwise
        /// throws ArgumentException. The product is taken as a long so large dimensions cannot wrap
        /// around. For example, a 1100-byte buffer with offset 100 accepts 40 × 25 = 1000 but
        /// rejects 40 × 26 = 1040.
        /// </summary>
        private static int GetCorrectionDataLength(byte[] buffer, int offset, int width, int rows)
        {
            long length = (long)width * rows;
            if (width < 0 || rows < 0 || offset < 0 || offset > buffer.Length || length > buffer.Length - offset)
                throw new ArgumentException("Calibration buffer is too short for the correction data dimensions.", nameof(buffer));
            return (int)length;
        }

        /// <summary>
        /// Always writes the schema-4 layout:
        /// "4/schema/type/reversal/fov/low/high/xoffset/yoffset", then '|', then
        /// "camtemp/gain/offset/atcgain/atcoffset/A/B/C", with floats in invariant culture.
        /// ParseCalibrationLabelV4 takes the two halves as separate strings, so the label must be
        /// split at '|' before it is parsed back.
        /// </summary>
        private string CreateCalibrationLabel()
        {
            int schemaId = 4;

            string s0 = $"{schemaId}/{_schema}/{_ctype[_rangeIndex]}/{_tlength[_rangeIndex]}/{_fov[_rangeIndex]}/{TemperatureRangeC[0]}/{TemperatureRangeC[1]}/{XDataOffset}/{YDataOffset}";
            string s1 = CameraTempAtCal.ToString(CultureInfo.InvariantCulture) + "/" + Gain.ToString(CultureInfo.InvariantCulture) + "/" + Offset.ToString(CultureInfo.InvariantCulture) + "/" + ATCGain.ToString(CultureInfo.InvariantCulture) + "/" + ATCOffset.ToString(CultureInfo.InvariantCulture) + "/" + _shCoeffA[_rangeIndex].ToString(CultureInfo.InvariantCulture) + "/" + _shCoeffB[_rangeIndex].ToString(CultureInfo.InvariantCulture) + "/" + _shCoeffC[_rangeIndex].ToString(CultureInfo.InvariantCulture);
            return s0 + "|" + s1;
        }

        /// <summary>
        /// The first slash-separated field of calLabel1 picks the layout. 1, 2 or 3 select the
        /// older parsers; any other number, including 4, selects the schema-4 one; a non-numeric
        /// field throws FormatException. calLabel2 is read only by the schema-4 layout. Every
        /// layout writes just the _rangeIndex slot plus the shared offsets and schema.
        /// </summary>
        internal void ParseCalibrationLabel(string calLabel1, string calLabel2)
        {
            var calvals = calLabel1.Split('/');

            var schemaId = Convert.ToInt32(calvals[0]);

            if (schemaId == 1)
            {
                ParseCalibrationLabelV1(calvals);
            }
            else if (schemaId == 2)
            {
                ParseCalibrationLabelV2(calvals);
            }
            else if (schemaId == 3)
            {
                ParseCalibrationLabelV3(calvals);
            }
            else
                ParseCalibrationLabelV4(calLabel1, calLabel2);
        }
        /// <summary>
        /// Needs at least 13 fields. Field 0, the layout id 1, is stored as the schema. Field 1
        /// selects a fixed range and name: 1 gives 800–1400, 2 gives 1000–1800, anything else
        /// 600–1000. Field 12 must parse as a bool or bool.Parse throws. Type, reversal flag and
        /// FOV are left as they were, so IsBorescope does not follow the "b" name.
        /// </summary>
        private void ParseCalibrationLabelV1(string[] valArr)
        {
            _schema = Convert.ToInt32(valArr[0]);
            var kvals = Convert.ToInt32(valArr[1]);
            _ctemp[_rangeIndex] = Convert.ToSingle(valArr[2], CultureInfo.InvariantCulture);
            _cgain[_rangeIndex] = Convert.ToSingle(valArr[3], CultureInfo.InvariantCulture);
            _coffs[_rangeIndex] = Convert.ToSingle(valArr[4], CultureInfo.InvariantCulture);
            _catcg[_rangeIndex] = Convert.ToSingle(valArr[5], CultureInfo.InvariantCulture);
            _catco[_rangeIndex] = Convert.ToSingle(valArr[6], CultureInfo.InvariantCulture);
            _shCoeffA[_rangeIndex] = Convert.ToSingle(valArr[7], CultureInfo.InvariantCulture);
            _shCoeffB[_rangeIndex] = Convert.ToSingle(valArr[8], CultureInfo.InvariantCulture);
            _shCoeffC[_rangeIndex] = Convert.ToSingle(valArr[9], CultureInfo.InvariantCulture);
            _xdataOffset = Convert.ToInt32(valArr[10]);
            _ydataOffset = Convert.ToInt32(valArr[11]);
            var combinedOutput = bool.Parse(valArr[12]);

            if (kvals == 1)
            {
                _ctrlo[_rangeIndex] = 800;
                _ctrhi[_rangeIndex] = 1400;
                _cname[_rangeIndex] = "b_95_1400";
            }
            else if (kvals == 2)
            {
                _ctrlo[_rangeIndex] = 1000;
                _ctrhi[_rangeIndex] = 1800;
                _cname[_rangeIndex] = "b_95_1800";
            }
            else
            {
                _ctrlo[_rangeIndex] = 600;
                _ctrhi[_rangeIndex] = 1000;
                _cname[_rangeIndex] = "b_95_1000";
            }
        }
        /// <summary>
        /// Needs at least 15 fields. Field 14 equal to 1 makes the name prefix "b", otherwise "c";
        /// a borescope range with high limit 1000 is named "b_95_1000". Type, reversal flag and FOV
        /// are not set.
        /// </summary>
        private void ParseCalibrationLabelV2(string[] valArr)
        {
            _schema = Convert.ToInt32(valArr[1]);
            _ctrlo[_rangeIndex] = Convert.ToInt32(valArr[2]);
            _ctrhi[_rangeIndex] = Convert.ToInt32(valArr[3]);
            _ctemp[_rangeIndex] = Convert.ToSingle(valArr[4], CultureInfo.InvariantCulture);
            _cgain[_rangeIndex] = Convert.ToSingle(valArr[5], CultureInfo.InvariantCulture);
            _coffs[_rangeIndex] = Convert.ToSingle(valArr[6], CultureInfo.InvariantCulture);
            _catcg[_rangeIndex] = Convert.ToSingle(valArr[7], CultureInfo.InvariantCulture);
            _catco[_rangeIndex] = Convert.ToSingle(valArr[8], CultureInfo.InvariantCulture);
            _shCoeffA[_rangeIndex] = Convert.ToSingle(valArr[9], CultureInfo.InvariantCulture);
            _shCoeffB[_rangeIndex] = Convert.ToSingle(valArr[10], CultureInfo.InvariantCulture);
            _shCoeffC[_rangeIndex] = Convert.ToSingle(valArr[11], CultureInfo.InvariantCulture);
            _xdataOffset = Convert.ToInt32(valArr[12]);
            _ydataOffset = Convert.ToInt32(valArr[13]);
            var isBorescope = Convert.ToInt32(valArr[14]) == 1;
            _cname[_rangeIndex] = string.Format("{0}_95_{1}", isBorescope ? "b" : "c", _ctrhi[_rangeIndex]);
        }
        /// <summary>
        /// Same fields as layout 2, plus field 15 inserted into the name. Borescope flag 0, field
        /// 15 "25" and range 600–1000 give "c_25_95_600-1000".
        /// </summary>
        private void ParseCalibrationLabelV3(string[] valArr)
        {
            _schema = Convert.ToInt32(valArr[1]);
            _ctrlo[_rangeIndex] = Convert.ToInt32(valArr[2]);
            _ctrhi[_rangeIndex] = Convert.ToInt32(valArr[3]);
            _ctemp[_rangeIndex] = Convert.ToSingle(valArr[4], CultureInfo.InvariantCulture);
            _cgain[_rangeIndex] = Convert.ToSingle(valArr[5], CultureInfo.InvariantCulture);
            _coffs[_rangeIndex] = Convert.ToSingle(valArr[6], CultureInfo.InvariantCulture);
            _catcg[_rangeIndex] = Convert.ToSingle(valArr[7], CultureInfo.InvariantCulture);
            _catco[_rangeIndex] = Convert.ToSingle(valArr[8], CultureInfo.InvariantCulture);
            _shCoeffA[_rangeIndex] = Convert.ToSingle(valArr[9], CultureInfo.InvariantCulture);
            _shCoeffB[_rangeIndex] = Convert.ToSingle(valArr[10], CultureInfo.InvariantCulture);
            _shCoeffC[_rangeIndex] = Convert.ToSingle(valArr[11], CultureInfo.InvariantCulture);
            _xdataOffset = Convert.ToInt32(valArr[12]);
            _ydataOffset = Convert.ToInt32(valArr[13]);
            var isBorescope = Convert.ToInt32(valArr[14]) == 1;
            var degrees = valArr[15];
            _cname[_rangeIndex] = string.Format("{0}_{1}_95_{2}-{3}", isBorescope ? "b" : "c", degrees, _ctrlo[_rangeIndex], _ctrhi[_rangeIndex]);
        }
        /// <summary>
        /// Reads 9 fields from calLabel1 and 8 from calLabel2, in the order CreateCalibrationLabel
        /// writes them. Type and reversal flag must be single characters or Convert.ToChar throws.
        /// The name is rebuilt from the parts; 'c', '2', "25" and 600–1000 give "c_2_25_600-1000",
        /// which CNAME parsing splits back into the same parts.
        /// </summary>
        private void ParseCalibrationLabelV4(string calLabel1, string calLabel2)
        {
            string[] paramsVals = calLabel1.Split('/');
            string[] gainsFromCal = calLabel2.Split('/');

            _schema = Convert.ToInt32(paramsVals[1]);
            _ctype[_rangeIndex] = Convert.ToChar(paramsVals[2]);
            _tlength[_rangeIndex] = Convert.ToChar(paramsVals[3]);
            _fov[_rangeIndex] = paramsVals[4];
            _ctrlo[_rangeIndex] = Convert.ToInt32(paramsVals[5]);
            _ctrhi[_rangeIndex] = Convert.ToInt32(paramsVals[6]);
            _xdataOffset = Convert.ToInt32(paramsVals[7]);
            _ydataOffset = Convert.ToInt32(paramsVals[8]);

            _ctemp[_rangeIndex] = Convert.ToSingle(gainsFromCal[0], CultureInfo.InvariantCulture);
            _cgain[_rangeIndex] = Convert.ToSingle(gainsFromCal[1], CultureInfo.InvariantCulture);
            _coffs[_rangeIndex] = Convert.ToSingle(gainsFromCal[2], CultureInfo.InvariantCulture);
            _catcg[_rangeIndex] = Convert.ToSingle(gainsFromCal[3], CultureInfo.InvariantCulture);
            _catco[_rangeIndex] = Convert.ToSingle(gainsFromCal[4], CultureInfo.InvariantCulture);
            _shCoeffA[_rangeIndex] = Convert.ToSingle(gainsFromCal[5], CultureInfo.InvariantCulture);
            _shCoeffB[_rangeIndex] = Convert.ToSingle(gainsFromCal[6], CultureInfo.InvariantCulture);
            _shCoeffC[_rangeIndex] = Convert.ToSingle(gainsFromCal[7], CultureInfo.InvariantCulture);

            _cname[_rangeIndex] = $"{_ctype[_rangeIndex]}_{_tlength[_rangeIndex]}_{_fov[_rangeIndex]}_{_ctrlo[_rangeIndex]}-{_ctrhi[_rangeIndex]}";
        }
    }
}
