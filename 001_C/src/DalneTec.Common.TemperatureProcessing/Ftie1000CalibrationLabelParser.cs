/*
 * Decodes and encodes a 16-character calibration label. Parsing maps single characters to their
 * position in a 32-symbol alphabet and reads two-character pairs as hex bytes, storing each
 * decoded value in a field exposed through a read-only property. CreateCalibrationLabel builds the
 * same layout from numeric inputs and turns a measured DL scale into a signed percentage trim.
 * CalculateFieldAngleCorrections reads the parsed filter, lens and image-centre values, so it
 * gives meaningful results only after ParseCalibrationLabel has accepted a label.
 */
using System;
using System.Drawing;
using DalneTec.Common.Enumerations;

namespace DalneTec.Common.TemperatureProcessing
{
	public class Ftie1000CalibrationLabelParser
	{
		#region ' Fields

		/// <summary>
		/// A value n is encoded as CharacterRange[n], so each single-character field holds 0 to 31.
		/// Array.IndexOf returns -1 for any other character, including lowercase letters.
		/// </summary>
		readonly char[] CharacterRange = {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 
						      'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 
						      'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T', 
						      'U', 'V'};
		private int _versionNumber;
		private DateTime _calibrationDate;
		private int[] _temperatureRangeC;
		private int _lensFocalLength;
		private Ftie1000ScaleShapeFilters _filter;
		private int _cameraTemperatureAtCalibration;
		private int _imageCentreX;
		private int _imageCentreY;
		private int _gain;
		private int _DLTrim;

		#endregion

		#region ' Properties

		public int VersionNumber
		{
			get { return _versionNumber; }
		}

		public DateTime CalibrationDate
		{
			get { return _calibrationDate; }
		}

		public int[] TemperatureRangeC
		{
			get { return _temperatureRangeC; }
		}

		public int LensFocalLength
		{
			get { return _lensFocalLength; }
		}

		public Ftie1000ScaleShapeFilters Filter
		{
			get { return _filter; }
		}

		public int CameraTemperatureAtCalibration
		{
			get { return _cameraTemperatureAtCalibration; }
		}

		public int ImageCentreX
		{
			get { return _imageCentreX; }
		}

		public int ImageCentreY
		{
			get { return _imageCentreY; }
		}

		public int Gain
		{
			get { return _gain; }
		}

		public int DLTrim
		{
			get { return _DLTrim; }
		}
		#endregion

		#region ' Methods

		/// <summary>
		/// Strings of any length other than 16 are ignored silently, and the values from an earlier
		/// parse (or the field defaults) stay in place.
		/// </summary>
		public void ParseCalibrationLabel(string calibrationString)
		{
			if (!string.IsNullOrEmpty(calibrationString) &&
				calibrationString.Length == 16)
			{
				ParseVersionNumber(calibrationString[0]);
				ParseCalibrationDate(calibrationString.Substring(1, 3));
				// The filter at index 6 is decoded before the range and lens because both of those
				// lookups branch on _filter. Moving this call after them would decode those fields
				// with the previous label's filter.
				ParseFilter(calibrationString[6]);
				ParseTemperatureRange(calibrationString[4]);
				ParseLensFocalLength(calibrationString[5]);
				ParseCameraTemperatureAtCalibration(calibrationString[7]);
				ParseImageCentreX(calibrationString.Substring(8, 2));
				ParseImageCentreY(calibrationString.Substring(10, 2));
				ParseGain(calibrationString.Substring(12, 2));
				ParseDLTrim(calibrationString.Substring(14, 2));
			}
		}

		private void ParseVersionNumber(char p)
		{
			_versionNumber = Array.IndexOf(CharacterRange, p);
		}

		/// <summary>
		/// Day, month and year are each an alphabet index, with the year counted from 2010. The
		/// DateTime constructor throws ArgumentOutOfRangeException when the day or month decodes to
		/// 0, to -1, or past the calendar, e.g. 'D' (13) as the month.
		/// </summary>
		private void ParseCalibrationDate(string p)
		{
			int day = Array.IndexOf(CharacterRange, p[0]);
			int month = Array.IndexOf(CharacterRange, p[1]);
			int year = 2010 + Array.IndexOf(CharacterRange, p[2]);
			_calibrationDate = new DateTime(year, month, day);
		}

		/// <summary>
		/// A fresh [min, max] array is allocated on each call, and codes outside 0 to 4 leave it as
		/// {0, 0}. Code 4 is shared: a Standard filter means 1200 to 2400, and any other filter
		/// means 600 to 1100. This matches the two ways CreateCalibrationLabel produces code 4.
		/// </summary>
		private void ParseTemperatureRange(char p)
		{
			_temperatureRangeC = new int[2];
			switch (Array.IndexOf(CharacterRange, p))
			{
				case 0:
					_temperatureRangeC[0] = 600;
					_temperatureRangeC[1] = 1000;
					break;
				case 1:
					_temperatureRangeC[0] = 800;
					_temperatureRangeC[1] = 1400;
					break;
				case 2:
					_temperatureRangeC[0] = 1000;
					_temperatureRangeC[1] = 1800;
					break;
				case 3:
					_temperatureRangeC[0] = 1400;
					_temperatureRangeC[1] = 3000;
					break;
				case 4:
					if (_filter == Ftie1000ScaleShapeFilters.Standard)
					{
						_temperatureRangeC[0] = 1200;
						_temperatureRangeC[1] = 2400;
					}
					else
					{
						_temperatureRangeC[0] = 600;
						_temperatureRangeC[1] = 1100;
					}
					break;
			}
		}

		/// <summary>
		/// The same code maps to different focal lengths for each filter, e.g. code 0 is 25 for
		/// Standard and 90 for Borescope. An unmatched code or filter leaves the previous
		/// _lensFocalLength unchanged.
		/// </summary>
		private void ParseLensFocalLength(char p)
		{
			if (_filter == Ftie1000ScaleShapeFilters.Standard)
			{
				switch (Array.IndexOf(CharacterRange, p))
				{
					case 0:
						_lensFocalLength = 25;
						break;
					case 1:
						_lensFocalLength = 50;
						break;
					case 2:
						_lensFocalLength = 75;
						break;
					case 3:
						_lensFocalLength = 8;
						break;
				}
			}
			else if (_filter == Ftie1000ScaleShapeFilters.Borescope)
			{
				switch (Array.IndexOf(CharacterRange, p))
				{
					case 0:
						_lensFocalLength = 90;
						break;
					case 1:
						_lensFocalLength = 44;
						break;
					case 2:
						_lensFocalLength = 15;
						break;
					case 3:
						_lensFocalLength = 25;
						break;
					case 4:
						_lensFocalLength = 50;
						break;
					case 5:
						_lensFocalLength = 75;
						break;
				}
			}
		}

		/// <summary>
		/// Only codes 0 and 1 assign a filter, so any other character keeps the prior value.
		/// </summary>
		private void ParseFilter(char p)
		{
			switch (Array.IndexOf(CharacterRange, p))
			{
				case 0:
					_filter = Ftie1000ScaleShapeFilters.Standard;
					break;
				case 1:
					_filter = Ftie1000ScaleShapeFilters.Borescope;
					break;
			}
		}

		private void ParseCameraTemperatureAtCalibration(char p)
		{
			// For example, '7' gives 32. A character outside the alphabet gives 24.
			_cameraTemperatureAtCalibration = 25 + Array.IndexOf(CharacterRange, p);

		}

		private void ParseImageCentreX(string p)
		{
			_imageCentreX = StringToSignedByte(p);
		}

		private void ParseImageCentreY(string p)
		{
			_imageCentreY = StringToSignedByte(p);
		}

		private void ParseGain(string p)
		{
			// Gain is stored as an unsigned offset from 280, so the decoded range is 280 to 535.
			// For example, "1E" gives 30, so the gain is 310.
			_gain = 280 + StringToUnsignedByte(p);
		}

		private void ParseDLTrim(string p)
		{
			_DLTrim = StringToSignedByte(p);
		}

		/// <summary>
		/// The digits are case-insensitive because of ToLower, and any non-hex digit counts as 0.
		/// The 0 to 255 result is cast to sbyte, so in an unchecked context "80" to "ff" become
		/// -128 to -1. For example, "fd" gives 253, which becomes -3, reversing the
		/// two's-complement byte that CreateCalibrationLabel writes. Convert.ToSByte throws
		/// OverflowException for characters above 127.
		/// </summary>
		private static SByte StringToSignedByte(string s)
		{
			SByte ch = 0;
			SByte nibble_1 = 0;
			SByte nibble_2 = 0;
			SByte a = Convert.ToSByte('0');
			SByte b = Convert.ToSByte('9');
			SByte c = Convert.ToSByte('a');
			SByte d = Convert.ToSByte('f');

			s = s.ToLower();

			// ' Look at char 2 (lower nibble) first
			ch = Convert.ToSByte(s[1]);

			if ((ch >= a) && (ch <= b))
			{
				nibble_1 = (SByte)(ch - a);
			}
			else if ((ch >= c) && (ch <= d))
			{
				nibble_1 = (SByte)(10 + (ch - c));
			}

			// ' Now look at char 1 (upper nibble)
			ch = Convert.ToSByte(s[0]);

			if ((ch >= a) && (ch <= b))
			{
				nibble_2 = (SByte)(ch - a);
			}
			else if ((ch >= c) && (ch <= d))
			{
				nibble_2 = (SByte)(10 + (ch - c));
			}

			return (SByte)((nibble_2 * 16) + nibble_1);
		}

		/// <summary>
		/// The digits are decoded the same way as in StringToSignedByte, but the result stays 0 to
		/// 255. Convert.ToByte throws OverflowException for characters above 255.
		/// </summary>
		private static Byte StringToUnsignedByte(string s)
		{
			Byte ch = 0;
			Byte nibble_1 = 0;
			Byte nibble_2 = 0;
			Byte a = Convert.ToByte('0');
			Byte b = Convert.ToByte('9');
			Byte c = Convert.ToByte('a');
			Byte d = Convert.ToByte('f');

			s = s.ToLower();

			// ' Look at char 2 (lower nibble) first
			ch = Convert.ToByte(s[1]);

			if ((ch >= a) && (ch <= b))
			{
				nibble_1 = (Byte)(ch - a);
			}
			else if ((ch >= c) && (ch <= d))
			{
				nibble_1 = (Byte)(10 + (ch - c));
			}

			// ' Now look at char 1 (upper nibble)
			ch = Convert.ToByte(s[0]);

			if ((ch >= a) && (ch <= b))
			{
				nibble_2 = (Byte)(ch - a);
			}
			else if ((ch >= c) && (ch <= d))
			{
				nibble_2 = (Byte)(10 + (ch - c));
			}

			return (Byte)((nibble_2 * 16) + nibble_1);
		}

		/// <summary>
		/// Values of 32 and above fall back to '0', which decodes as 0, so an out-of-range input is
		/// written as zero rather than rejected.
		/// </summary>
		private char ConvertValueToLabelCharacter(Byte value)
		{
			char labelCharacter = '0';

			if ((value >= 0) && (value < CharacterRange.Length))
			{
				labelCharacter = CharacterRange[value];
			}

			return labelCharacter;
		}
		
		/// <summary>
		/// Produces the 16-character layout that ParseCalibrationLabel reads. Eight alphabet
		/// characters are followed by four two-digit hex bytes for centre X, centre Y, gain and DL
		/// trim.
		/// </summary>
		public string CreateCalibrationLabel(Byte calDataVersion, 
											 string calDate, 
											 int filterType, 
											 int lensType, 
											 int rangeTMinC, 
											 int rangeTMaxC, 
											 float camTempC, 
											 int centreX, 
											 int centreY, 
											 int gain, 
											 float actDlScale)
		{
			char[] charLabel = new char[8];
			string year = "21";
			string month = "03"; //  ' March
			string day = "18"; //  ' 18th
			Byte dayNum = 0;
			Byte monthNum = 0;
			Byte yearNum = 0;
			Byte rangeCode = 0;
			Byte filterCode = 0;
			Byte lensCode = 0;
			Byte camTempCode = 0;
			int valueDLTrim = 0;
			double upperDLLimit = 0;
			double lowerDLLimit = 0;
			double newUpperDLLimit = 0;
			string CentreXCode;
			string centreYCode;
			string gainCode;
			string DLTrimCode;
			float upperDLScale;
			
			// calDate is read as YYMMDD in two-digit pieces, and any other length keeps the
			// built-in defaults. Convert.ToByte throws FormatException for non-digit text.
			if(calDate.Length == 6)
			{
				year = calDate.Substring(0, 2);
				month = calDate.Substring(2, 2);
				day = calDate.Substring(4, 2);
			}

			yearNum = Convert.ToByte(year);
			monthNum = Convert.ToByte(month);
			dayNum = Convert.ToByte(day);

			// The year is stored as an offset from 2010 to match the parser, e.g. "21" gives 11,
			// written as 'B'. Years below "10" wrap around in the byte, land above 31 and are
			// written as '0'.
			yearNum -= 10;

			// Code 4 covers both a 600 to 1100 range and a 1200 minimum, and the parser separates
			// them by filter. Any unlisted minimum keeps code 0.
			switch (rangeTMinC)
			{
				case 600:
					rangeCode = 0;
					if (rangeTMaxC == 1100)
					{
						rangeCode = 4;
					}
					break;

				case 800:
					rangeCode = 1;
					break;

				case 1000:
					rangeCode = 2;
					break;

				case 1400:
					rangeCode = 3;
					break;

				case 1200:
					rangeCode = 4;
					break;
			}

			filterCode = (Byte)filterType;

			// Filter code 1 is what ParseFilter reads back as Borescope. Only lenses 44 and 90
			// have codes here, so any other lens value keeps code 0.
			if (filterCode == 1)
			{
				switch (lensType)
				{
					case 44:
						lensCode = 1;
						break;

					case 90:
						lensCode = 0;
						break;
				}
			}
			else
			{
				switch (lensType)
				{
					case 25:
						lensCode = 0;
						break;

					case 50:
						lensCode = 1;
						break;

					case 75:
						lensCode = 2;
						break;

					case 8:
						lensCode = 3;
						break;
				}
			}

			upperDLScale = actDlScale;

			valueDLTrim = 0;
			upperDLLimit = 0;
			lowerDLLimit = 0;

			if (filterCode == 1)
			{
				if (rangeCode == 0)
				{
					upperDLLimit = 0.03044552;
				}
				else if (rangeCode == 1)
				{
					upperDLLimit = 0.001674288;
				}
				else if (rangeCode == 2)
				{
					upperDLLimit = 0.0002755669;
				}
				else if (rangeCode == 3)
				{
					upperDLLimit = 0.00001668161;
				}
				else if (rangeCode == 4)
				{
					upperDLLimit = 0.0126464;
				}
			}
			else
			{
				if (rangeCode == 0)
				{
					upperDLLimit = 0.017937;
				}
				else if (rangeCode == 1)
				{
					upperDLLimit = 0.00085813789;
				}
				else if (rangeCode == 2)
				{
					upperDLLimit = 0.00012833150;
				}
				else if (rangeCode == 3)
				{
					upperDLLimit = 0.0000066127179;
				} 
				else if (rangeCode == 4)
				{
					upperDLLimit = 0.000021057859;
				}
			}
			
			// The trim is the percentage deviation of actDlScale from the limit chosen for this
			// range and filter. It is counted in steps of 0.25% for version 2 and above, and 0.1%
			// before. For example, with a scale of 1.01 times the limit at version 2, (1.01 - 1) *
			// 100 / 0.25 gives 4. A scale at or below the limit produces a negative trim the same
			// way. Convert.ToInt16 rounds halfway values to even and throws OverflowException
			// outside the Int16 range.
			if (upperDLScale > upperDLLimit) 
			{
				//' Trim DL beyond upper DL value
				newUpperDLLimit = upperDLScale / upperDLLimit;

				newUpperDLLimit -= 1;
				double tempDL = 0;
				newUpperDLLimit = newUpperDLLimit * 100;
				if (calDataVersion >= 2)
				{
					tempDL = newUpperDLLimit / 0.25;
				}
				else
				{
					tempDL = newUpperDLLimit / 0.1;
				}

				valueDLTrim = Convert.ToInt16(tempDL);
			}
			else
			{
				//' Trim DL below lower DL value
				lowerDLLimit = 1 - upperDLScale / upperDLLimit;
				lowerDLLimit = lowerDLLimit * 100;
				double dl_temp = 0;
				if (calDataVersion >= 2)
				{
					dl_temp = lowerDLLimit / 0.25;
				}
				else
				{
					dl_temp = lowerDLLimit / 0.1;
				}
				
				valueDLTrim = - Convert.ToInt16(dl_temp);
			}

			// The cast truncates toward zero. For example, 31.7 °C gives 6, written as '6' and
			// parsed back as 31.
			camTempCode = (Byte)(camTempC - 25);

			charLabel[0] = ConvertValueToLabelCharacter(calDataVersion);
			charLabel[1] = ConvertValueToLabelCharacter(dayNum);
			charLabel[2] = ConvertValueToLabelCharacter(monthNum);
			charLabel[3] = ConvertValueToLabelCharacter(yearNum);
			charLabel[4] = ConvertValueToLabelCharacter(rangeCode);
			charLabel[5] = ConvertValueToLabelCharacter(lensCode);
			charLabel[6] = ConvertValueToLabelCharacter(filterCode);
			charLabel[7] = ConvertValueToLabelCharacter(camTempCode);

			// X2 on a negative int prints all eight hex digits, e.g. -3 gives "FFFFFFFD". Keeping
			// the last two characters leaves the low byte "FD", which StringToSignedByte reads
			// back as -3.
			string strCentreX = string.Format("{0,2:X2}", centreX);
			CentreXCode = strCentreX.Substring(strCentreX.Length - 2, 2);
			string strCentreY = string.Format("{0,2:X2}", centreY);
			centreYCode = strCentreY.Substring(strCentreY.Length - 2, 2);

			string strValueDLTrim = string.Format("{0,2:X2}", valueDLTrim);
			DLTrimCode = strValueDLTrim.Substring(strValueDLTrim.Length - 2, 2);

			string strGain = string.Format("{0,2:X2}", (gain - 280));
			gainCode = strGain.Substring(strGain.Length - 2, 2);

			string sCalibrationResult = new string(charLabel);

			sCalibrationResult += CentreXCode + centreYCode + gainCode + DLTrimCode;

			return sCalibrationResult;
		}
		
		/// <summary>
		/// Any filter other than Standard uses the borescope model.
		/// </summary>
		public float[] CalculateFieldAngleCorrections(int width, int height)
		{
			if (Filter == Ftie1000ScaleShapeFilters.Standard)
			{
				return CalculateStandardFieldAngleCorrections(width, height);
			}
			else
			{
				return CalculateBorescopeFieldAngleCorrections(width, height);
			}
		}
		
		/// <summary>
		/// Returns one factor per pixel in row-major order (index r * width + c). R² is measured
		/// from (330, 247) shifted by the parsed ImageCentreX and ImageCentreY, scaled by Pix2mm,
		/// with the horizontal distance stretched by 1.16. Each factor is 1 + 2R²/f² using a
		/// remapped focal length, e.g. the 50 lens uses f = 44.
		/// </summary>
		private float[] CalculateStandardFieldAngleCorrections(int width, int height)
		{
			double Pix2mm = 0.0099;
			float[] handAngle = new float[width*height];
			double RSq = 0;
			int i = 0;

			Point opticalCentre = new Point(330, 247);
			opticalCentre.Offset(ImageCentreX, ImageCentreY);
			for(int r = 0; r < height; r++)
			{
				for(int c = 0; c < width; c++)
				{
					RSq = Math.Pow(((c - opticalCentre.X) * Pix2mm * 1.16),2) 
					+ Math.Pow(((r - opticalCentre.Y) * Pix2mm),2);
					
					double focalLength = LensFocalLength;
					if(LensFocalLength == 25)
					{
						focalLength = 20;
					}
					else if (LensFocalLength == 50)
					{
						focalLength = 44;
					}
					else if (LensFocalLength == 75)
					{
						focalLength = 69;
					}
					else if (LensFocalLength == 8)
					{
						focalLength = 12.5;
					}
					handAngle[i++] = (float)(1 + 2 * (RSq / (focalLength * focalLength)));
				}
			}
			return handAngle;
		}
		
		/// <summary>
		/// Only lens lengths 44 and 90 write entries. For any other length, i never advances, and
		/// the whole array stays zero.
		/// </summary>
		private float[] CalculateBorescopeFieldAngleCorrections(int width, int height)
		{
			double Pix2mm = 0.0099;
			float[] handAngle = new float[width*height];
			double RSq = 0;
			int i = 0;

			Point opticalCentre = new Point(330, 247);
			opticalCentre.Offset(ImageCentreX, ImageCentreY);
			for(int r = 0; r < height; r++)
			{
				for(int c = 0; c < width; c++)
				{
					RSq = Math.Pow(((c - opticalCentre.X) * Pix2mm * 1.16),2) 
					+ Math.Pow(((r - opticalCentre.Y) * Pix2mm),2);
					
					double focalLength = LensFocalLength;
					if(LensFocalLength == 44)
					{
						focalLength = 22;
						handAngle[i++] = (float)(1 + 2 * (RSq / (focalLength * focalLength)));
					}
					else if (LensFocalLength == 90)
					{
						focalLength = 44;
						// The 90 lens uses a polynomial in R instead of the 1 + 2R²/f² form.
						double R = Math.Sqrt(RSq);
						double R3 = Math.Pow(R, 3);
						handAngle[i++] = (float)(1 - 0.00017 * R + 2.3E-7 * RSq + 2.9E-9 * R3);
					}
				}
			}
			return handAngle;
		}
		#endregion
	}
}
