/*
 * Builds the temperature correction for a camera type from its calibration labels. Each case
 * parses the labels, either directly or through a camera-specific parser, into a temperature range
 * and coefficients, then constructs the matching correction class. Callers must handle a null
 * result. Null comes back for unknown camera types, for FTIE1000 (NIR), for most FTIEA calibration
 * groups, and for any FTIEA image size other than 320×240 or 384×288. Image dimensions are read
 * only in the FTIEA case.
 */
using DalneTec.Common.Enumerations;
using System;

namespace DalneTec.Common.TemperatureProcessing.TemperatureCorrections
{
    public static class TemperatureCorrectionFactory
    {
        public static TemperatureCorrection GetTemperatureCorrectionInstance(Cameras cameraType, string calLabel1, string calLabel2, int imgWidth, int imgHeight)
        {
            TemperatureCorrection tempCorrection = null; //Null when in raw mode or when cameraType is invalid.

            switch (cameraType)
            {
                case Cameras.ARC:
                    // These defaults apply when calLabel2 is empty, has fewer than three
                    // '/'-separated fields, or a field fails to parse. Gain and offset fall back
                    // independently.
                    double dlGain = 0.03611;
                    double dlOffset = 3000;
                    if (!string.IsNullOrEmpty(calLabel2))
                    {
                        // Field 0 is ignored and fields 1 and 2 are gain and offset. For example,
                        // "x/0.04/2500" gives gain 0.04 and offset 2500.
                        string[] calArray = calLabel2.Split('/');
                        if (calArray.Length > 2)
                        {
                            // Invariant culture requires a decimal point whatever the system
                            // locale. NumberStyles.Any also accepts group separators, exponents
                            // and currency symbols.
                            if (double.TryParse(calArray[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double labelGain)) dlGain = labelGain;
                            if (double.TryParse(calArray[2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double labelOffset)) dlOffset = labelOffset;
                        }
                    }
                    tempCorrection = new ArcTemperatureCorrection(dlGain, dlOffset);
                    break;
                case Cameras.ARCBorescope:
                    tempCorrection = new WDRBorescopeTemperatureCorrection();
                    break;
                case Cameras.MIR640:
                case Cameras.MIRB640:
                case Cameras.MWIRSDS:
                    // The three MWIR variants share one parser, which receives the camera type.
                    // ReadCalibration must run before MinTempdK, MaxTempdK and SHCoeffs are read,
                    // and SHCoeffs needs at least four entries.
                    DanuCalibrationDataParser mirParser = new DanuCalibrationDataParser(cameraType);
                    mirParser.ReadCalibration(calLabel1, calLabel2);
                    // An all-zero set of four coefficients is replaced by defaults inside the
                    // MIR640 constructor.
                    tempCorrection = new MIR640TemperatureCorrection(mirParser.MinTempdK, mirParser.MaxTempdK, mirParser.SHCoeffs[0], mirParser.SHCoeffs[1], mirParser.SHCoeffs[2], mirParser.SHCoeffs[3]);
                    break;
                case Cameras.LWIR640:
                    DanuCalibrationDataParser lwirParser = new DanuCalibrationDataParser(cameraType);
                    lwirParser.ReadCalibration(calLabel1, calLabel2);                 
                    // LWIR640 has no zero check, so it keeps whatever coefficients the parser
                    // returns.
                    tempCorrection = new LWIR640TemperatureCorrection(lwirParser.MinTempdK, lwirParser.MaxTempdK, lwirParser.SHCoeffs[0], lwirParser.SHCoeffs[1], lwirParser.SHCoeffs[2], lwirParser.SHCoeffs[3]);
                    break;
                case Cameras.NIR2K:
                case Cameras.NIR656:
                    // NIR2K and NIR656 share one parser. Only three Sakuma-Hattori coefficients
                    // are passed because the correction supplies its own fixed C2.
                    NIR2KCalibrationDataParser nirParser = new NIR2KCalibrationDataParser();
                    nirParser.ParseCalibrationLabel(calLabel1, calLabel2);
                    tempCorrection = new NIR2KTemperatureCorrection(nirParser.MinTempdK, nirParser.MaxTempdK, nirParser.Gain, nirParser.Offset, nirParser.ATCGain, nirParser.ATCOffset, nirParser.SHCoeffs[0], nirParser.SHCoeffs[1], nirParser.SHCoeffs[2]);
                    break;
                case Cameras.SDS640:
                    BelCalibrationDataParser belParser = new BelCalibrationDataParser();
                    // For SDS640 only calLabel2 is parsed; calLabel1 is ignored.
                    belParser.ParseCalibrationLabel(calLabel2);
                    tempCorrection = new SDS640TemperatureCorrection(belParser.MinTempdK, belParser.MaxTempdK, belParser.CoeffA, belParser.CoeffB, belParser.CoeffC, belParser.CoeffH);
                    break;
                case Cameras.NIR: //FTIE1000
                    Ftie1000CalibrationLabelParser nirLabelParser = new Ftie1000CalibrationLabelParser();
                    nirLabelParser.ParseCalibrationLabel(calLabel2);
                    // Both filter branches yield null, so an NIR camera gets no correction even
                    // though its label is parsed first.
                    if (nirLabelParser.Filter == Ftie1000ScaleShapeFilters.Standard)
                    {
                        tempCorrection = null; //Ftie1000Std: scale-shape data not available, calibration unsupported
                    }
                    else
                    {
                        tempCorrection = null; //Ftie1000Borescope: scale-shape data not available, calibration unsupported
                    }
                    
                    break;
                case Cameras.FTIEA:
                    // calLabel2 must hold at least three '/'-separated fields: calibration group,
                    // gain and offset. A null label, too few fields or non-numeric text throw here
                    // rather than returning null.
                    string[] data = calLabel2.Split('/');
                    int calgroup = Convert.ToInt32(data[0], System.Globalization.CultureInfo.InvariantCulture);
                    double gain = Convert.ToDouble(data[1], System.Globalization.CultureInfo.InvariantCulture);
                    double offset = Convert.ToDouble(data[2], System.Globalization.CultureInfo.InvariantCulture);

                    // Image size tells the 320×240 FTI sensor from the 384×288 FTIEA sensor, and
                    // calgroup is interpreted separately for each.
                    if (imgWidth == 320 && imgHeight == 240) //FTI
                    {
                        //Default case is for 39C  -50C - 3050C scenario
                        switch (calgroup)
                        {                            
                            // Every FTI calibration group, including unlisted ones, returns null.
                            case 39:
                                tempCorrection = null; //FTI39: scale-shape data not available, calibration unsupported
                                break;
                            case 49:
                                tempCorrection = null; //FTI49: scale-shape data not available, calibration unsupported
                                break;
                            case 80:
                                tempCorrection = null; //FTI80: scale-shape data not available, calibration unsupported
                                break;
                            default:
                                tempCorrection = null; //FTI39: scale-shape data not available, calibration unsupported
                                break;
                        }
                    }
                    else if (imgWidth == 384 && imgHeight == 288) //FTIEA
                    {
                        // Only groups 39 and 35 build a correction, both from the label's gain and
                        // offset. Every other group returns null.
                        switch (calgroup) //EA calgroup = temp scenario being used
                        {
                            case 80:
                                tempCorrection = null; //FTIEA80: scale-shape data not available, calibration unsupported
                                break;
                            case 81:
                                tempCorrection = null; //FTIEA81: scale-shape data not available, calibration unsupported
                                break;
                            case 49:
                                tempCorrection = null; //FTIEA49: scale-shape data not available, calibration unsupported
                                break;
                            case 39:
                                tempCorrection = new FTIEA39TemperatureCorrection(gain, offset);
                                break;
                            case 35:
                                tempCorrection = new FTIEA35TemperatureCorrection(gain, offset);
                                break;
                            default:
                                tempCorrection = null; //FTIEA80: scale-shape data not available, calibration unsupported
                                break;
                        }
                    }
                    else
                    {
                        tempCorrection = null;
                    }
                    break;
                default:                    
                    // Unknown camera types return null at once, like the unsupported cases above.
                    return null;
            }
            return tempCorrection;
        }
    }
}
