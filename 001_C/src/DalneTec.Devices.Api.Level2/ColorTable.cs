/*
 * Maps measured values onto colours through a lookup array of packed ARGB integers, and builds
 * those arrays for the available palettes. Conversion scales a value between Minimum and Maximum
 * to an index into ColorArray and clamps it. The static palette methods chain colour stops through
 * GenerateStoppedRange or GenerateStoppedRange6, which concatenate linear segments from
 * InterpolateColors. CreateThumbnailPalette stretches one palette across a 65536-entry table for
 * direct lookup by raw 16-bit value, with fixed colours outside a chosen band.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DalneTec.Common;
using DalneTec.Common.Enumerations;

namespace DalneTec.Devices.Api.Level2
{
    public class ColorTable
    {
        /// <summary>
        /// Each entry is 0xAARRGGBB. Replacing the array through the setter also changes the length
        /// used to scale values into it.
        /// </summary>
        private int[] _colorArray;
        public int[] ColorArray
        {
            get { return _colorArray; }
            set { _colorArray = value; }

        }


        /// <summary>
        /// The index operator making a ColorTable behave like an array
        /// </summary>
        /// <param name="index">An integer</param>
        /// <returns>The color value at the specified index</returns>
        public int this[int index]
        {
            // No extra checks are made: an index outside the array throws
            // IndexOutOfRangeException.
            get { return _colorArray[index]; }
            set { _colorArray[index] = value; }
        }

        private double _minimum;
        public double Minimum
        {
            get { return _minimum; }
            set { _minimum = value; }
        }

        private double _maximum;
        public double Maximum
        {
            get { return _maximum; }
            set { _maximum = value; }
        }

        private ColorPalettes _paletteIdentifier;
        public ColorPalettes PaletteIdentifier
        {
            get { return _paletteIdentifier; }
            set { _paletteIdentifier = value; }
        }

        private bool _isInverted;
        public bool IsInverted
        {
            get { return _isInverted; }
            set { _isInverted = value; }
        }


        /// <summary>
        /// Create the color table without any colors. The colors must be inserted by the user before use.
        /// </summary>
        /// <param name="entries">The number of colors in the table.</param>
        private ColorTable(int entries)
        {
            _colorArray = new int[entries];
        }

        public Color ConvertToColor(double value)
        {
            var color = ConvertToColorInt32(value);
            // Unpacks the 0xAARRGGBB layout produced by InterpolateColors; each byte cast keeps
            // the low eight bits of the shifted value.
            var aByte = (byte)(color >> 24);
            var rByte = (byte)(color >> 16);
            var gByte = (byte)(color >> 8);
            var bByte = (byte)(color >> 0);
            return Color.FromArgb(aByte, rByte, gByte, bByte);
        }

        public int ConvertToColorInt32(double value)
        {
            // Scales the value to the array length and adds 0.5 to round. Example with Minimum 0,
            // Maximum 100 and 256 entries: 50 gives 128.5, so index 128; 100 gives 256.5, clamped
            // to 255; values below Minimum clamp to 0.
            var index = (int)(((value - Minimum) / (Maximum - Minimum)) * ColorArray.Length + 0.5);
            if (index < 0)
                index = 0;
            else if (index > ColorArray.Length - 1)
                index = ColorArray.Length - 1;
            return this[index];
        }

        public Color[] ConvertToColorArray(double[] values)
        {
            // A null input returns null rather than an empty array.
            Color[] color_values = null;
            if (values != null)
            {
                color_values = new Color[values.Length];
                for (int i = 0; i < values.Length; ++i)
                {
                    color_values[i] = ConvertToColor(values[i]);
                }
            }
            return color_values;
        }

        public int[] ConvertToColorInt32Array(double[] values)
        {
            int[] color_values = null;
            if (values != null)
            {
                color_values = new int[values.Length];
                for (int i = 0; i < values.Length; ++i)
                {
                    color_values[i] = ConvertToColorInt32(values[i]);
                }
            }
            return color_values;
        }

        public override string ToString()
        {
            return PaletteIdentifier.ToString();
        }


        /// <summary>
        /// topSplit and midSplit are used only by palette 5. Any index outside 0 to 6 falls back to
        /// the same palette as index 1.
        /// </summary>
        public static int[] CreatePalette(int index, bool inv, int topSplit, int midSplit)
        {
            switch (index)
            {
                case 0:
                    return CreatePalette1(inv);
                case 1:
                    return CreatePalette2(inv);
                case 2:
                    return CreatePalette3(inv);
                case 3:
                    return CreatePalette4(inv);
                case 4:
                    return CreatePalette5(inv);
                case 5:
                    return CreatePalette6(inv, topSplit, midSplit);
                case 6:
                    return CreatePalette7(inv);
                default:
                    return CreatePalette2(inv);      // Default to Rainbow.
            }
        }

        #region Palette Generation methods
        /// <summary>
        /// A two-colour grey ramp of 256 entries; inverting swaps its ends.
        /// </summary>
        public static int[] CreatePalette1(bool inv)
        {
            var colorArray = inv
                ? InterpolateColors(Color.White, Color.Black, 256)
                : InterpolateColors(Color.Black, Color.White, 256);

            return colorArray.ToArray();
        }

        /// <summary>
        /// Seven stops give six segments of 1024 / 7 = 146 entries, so the array holds 876 entries,
        /// not 1024. Inverting reverses the stop order.
        /// </summary>
        public static int[] CreatePalette2(bool inv)
        {

            var ranges = new List<Color>
            {
                Color.Black,
                Color.Blue,
                Color.Purple,
                Color.Red,
                Color.Orange,
                Color.Yellow,
                Color.White,
            };
            if (inv)
                ranges.Reverse();

            var paletteRange = GenerateStoppedRange(ranges, 1024);
            return paletteRange.ToArray();

        }

        /// <summary>
        /// Nine stops give eight segments of 1024 / 9 = 113 entries, 904 in all.
        /// </summary>
        public static int[] CreatePalette3(bool inv)
        {

            var ranges = new List<Color>
            {
                Color.Black,
                Color.Purple,
                Color.Blue,
                Color.Green,
                Color.GreenYellow,
                Color.Yellow,
                Color.Orange,
                Color.Red,
                Color.White
            };
            if (inv)
                ranges.Reverse();

            var paletteRange = GenerateStoppedRange(ranges, 1024);
            return paletteRange.ToArray();
        }

        /// <summary>
        /// Five stops give four segments of 204 entries, 816 in all.
        /// </summary>
        public static int[] CreatePalette4(bool inv)
        {

            var ranges = new List<Color>
            {
                Color.Black,
                Color.Red,
                Color.Orange,
                Color.Yellow,
                Color.White
            };
            if (inv)
                ranges.Reverse();

            var paletteRange = GenerateStoppedRange(ranges, 1024);
            return paletteRange.ToArray();
        }

        /// <summary>
        /// Eleven stops at size 1000 give ten segments of 90 entries. holdCount 10 repeats each
        /// computed colour ten times, so each segment has nine distinct colours.
        /// </summary>
        public static int[] CreatePalette5(bool inv)
        {
            var ranges = new List<Color>
            {
                Color.Black,
                Color.Blue,
                Color.Cyan,
                Color.DarkGreen,
                Color.Green,
                Color.GreenYellow,
                Color.Yellow,
                Color.Orange,
                Color.DarkRed,
                Color.Red,
                Color.White
            };
            if (inv)
                ranges.Reverse();

            var paletteRange = GenerateStoppedRange(ranges, 1000, 10);
            return paletteRange.ToArray();
        }

        /// <summary>
        /// ranges1 is a full 256-entry grey ramp and ranges2 a red-to-white heat ramp.
        /// GenerateStoppedRange6 splices the heat ramp into the grey one at positions set by
        /// topSplit and midSplit.
        /// </summary>
        public static int[] CreatePalette6(bool inv, int topSplit, int midSplit)
        {
            var ranges1 = new List<Color>
            {
                Color.Black,
                Color.White
            };
            var ranges2 = new List<Color>
            {
                Color.Red,
                Color.Orange,
                Color.Yellow,
                Color.White
            };
            if (inv)
            {
                ranges1.Reverse();
                ranges2.Reverse();
            }
            var paletteRange = GenerateStoppedRange6(ranges1, ranges2, inv, topSplit, midSplit, 256);
            return paletteRange.ToArray();
        }

        /// <summary>
        /// Five stops give 816 entries, with black in the middle so the ends are purple and yellow.
        /// </summary>
        public static int[] CreatePalette7(bool inv)
        {

            var ranges = new List<Color>
            {
                Color.Purple,
                Color.Blue,
                Color.Black,
                Color.Red,
                Color.Yellow
            };
            if (inv)
                ranges.Reverse();

            var paletteRange = GenerateStoppedRange(ranges, 1024);
            return paletteRange.ToArray();
        }

        #endregion

        private static List<int> GenerateStoppedRange(List<Color> ranges, int size, int holdCount = 1)
        {
            var finalRange = new List<int>();
            // Integer division drops the remainder. Each segment also stops one step short of its
            // end colour, so the final stop colour itself never appears.
            var chunkSize = size / ranges.Count;
            for (int i = 0; i < ranges.Count - 1; i++)
            {
                var range = ranges[i];
                var nextRange = ranges[i + 1];
                finalRange.AddRange(InterpolateColors(range, nextRange, chunkSize, holdCount));
            }
            return finalRange;
        }

        private static List<int> GenerateStoppedRange6(List<Color> ranges1, List<Color> ranges2, bool inv, int topSplit, int midSplit, int size, int holdCount = 1)
        {
            int chunkSize;
            var finalRange = new List<int>();
            var finalRange2 = new List<int>();
            List<int> paletteBottom = null;

            for (int i = 0; i < ranges1.Count - 1; i++)
            {
                var range1 = ranges1[i];
                var nextRange1 = ranges1[i + 1];
                // With two stops this loop runs once and builds a full ramp of size entries.
                finalRange.AddRange(InterpolateColors(range1, nextRange1, size, holdCount));
            }

            // The heat ramp length is topSplit when inverted, otherwise size minus midSplit,
            // shared among its segments. With size 256 and midSplit 64, that is (256 - 64) / 3 =
            // 64 entries each, 192 in all.
            chunkSize = (inv ? topSplit : (size - midSplit)) / (ranges2.Count - 1);
            for (int i = 0; i < ranges2.Count - 1; i++)
            {
                var range2 = ranges2[i];
                var nextRange2 = ranges2[i + 1];
                finalRange2.AddRange(InterpolateColors(range2, nextRange2, chunkSize, holdCount));
            }

            // Inverted: keeps the first midSplit grey entries and puts the heat ramp at the front,
            // replacing the whole grey ramp when topSplit is not below size. The kept grey entries
            // are then written back over the front.
            if (inv) // Bottom (red)
            {
                if (midSplit > 0)
                {
                    paletteBottom = finalRange.GetRange(0, midSplit);
                }
                if (topSplit < size)
                {
                    finalRange.RemoveRange(0, finalRange2.Count);
                    finalRange.InsertRange(0, finalRange2);
                }
                else
                {
                    finalRange.Clear();                      
                    finalRange.AddRange(finalRange2);
                }

            }
            else // Top (red)
            {
                // Not inverted: the heat ramp replaces the grey entries from midSplit onward,
                // which needs midSplit plus the ramp length to be at most size, or RemoveRange
                // throws. Example from CreateThumbnailPalette (topSplit 256, midSplit 64): no
                // bottom is kept, grey entries 0 to 63 stay, and entries 64 to 255 become red
                // through white.
                if (topSplit < size)
                {
                    paletteBottom = finalRange.GetRange(topSplit, size - topSplit);
                }
                finalRange.RemoveRange(midSplit, finalRange2.Count);
                finalRange.InsertRange(midSplit, finalRange2);
            }
            // A kept grey section overwrites the same number of entries at the front when
            // inverted, or at the end otherwise, leaving the list length unchanged.
            if (paletteBottom != null)
            {
                if (inv)
                {
                    finalRange.RemoveRange(0, paletteBottom.Count);
                    finalRange.InsertRange(0, paletteBottom);
                }
                else
                {
                    finalRange.RemoveRange(size - paletteBottom.Count, paletteBottom.Count);
                    finalRange.AddRange(paletteBottom);
                }
            }
            return finalRange;
        }

        /// <summary>
        /// Takes two colors, and interpolates a range of colors between them, at a given granularity (size)
        /// </summary>
        private static List<int> InterpolateColors(Color minColor, Color maxColor, int size, int holdCount = 1)
        {
            int maxR = maxColor.R, minR = minColor.R;
            int maxG = maxColor.G, minG = minColor.G;
            int maxB = maxColor.B, minB = minColor.B;

            var finalRange = new List<int>(size);

            // i advances by holdCount and the inner loop repeats the colour for that i, so entries
            // come in runs of holdCount. The count is size rounded up to a multiple of holdCount.
            for (int i = 0; i < size; i += holdCount)
            {
                for (int j = 0; j < holdCount; j++)
                {
                    // perform the linear interpolation of the RGB values. 
                    var R = minR + ((maxR - minR) * i / (size));
                    // Multiplying before dividing keeps integer precision. For example, black to
                    // blue over 146 entries gives blue 255 × 73 / 146 = 127 at i = 73; i never
                    // reaches size, so the end colour is not produced.
                    var G = minG + ((maxG - minG) * i / (size));
                    var B = minB + ((maxB - minB) * i / (size));
                    // Alpha is forced to 0xFF, matching the unpacking in ConvertToColor.
                    finalRange.Add(unchecked((int)0xff000000) | (R << 16) | (G << 8) | B);
                }
            }
            return finalRange;
        }

        /// <summary>
        /// Creates a thumbnail palette. Replaces the pure black and pure white, which
        /// indicates the ends of the given palette with hardcoded values, so that we 
        /// still indicate the thermal ROI. 
        /// </summary>
        public static int[] CreateThumbnailPalette(int selectedPalette, int min, int max)
        {
            // 65536 entries allow direct lookup by any 16-bit raw value.
            int[] result = new int[65536];
            // Any exception is logged, and the table is returned as filled so far, with untouched
            // entries left zero.
            try
            {
                // The palette is built not inverted, with topSplit 256 and midSplit 64; only
                // palette 5 uses these split values.
                int[] scale = CreatePalette(selectedPalette, false, 256, 64);

                // Only min is clamped from below and only max from above.
                if (min < 0)
                    min = 0;

                if (max >= result.Length)
                    max = result.Length - 1;
                unsafe
                {
                    // fixed pins both arrays so the pointers stay valid while the loops write
                    // through them; this requires unsafe code to be enabled for the project.
                    fixed (int* paletteColors = &result[0], scaleCols = &scale[0])
                    {
                        // A uint view lets the all-ones white value be stored without an unchecked
                        // cast. The int writes of 0 leave alpha at zero.
                        uint* p = (uint*)paletteColors;

                        // Black for areas below the ROI minimum
                        for (int i = 0; i < min; i++)
                            paletteColors[i] = 0;

                        // White for areas above the ROI maximum
                        for (int i = max; i < result.Length; i++)
                            p[i] = 0xFFFFFFFF;

                        // Spreads the scale over the band. With a 256-entry scale, min 1000 and
                        // max 2000, ratio is 0.256, so raw 1500 gets scale entry 128 and raw 1999
                        // gets entry 255. When max is not above min, the loop does not run.
                        var ratio = ((double)scale.Length) / ((double)(max - min));
                        var index2 = 0.0;
                        for (int i = min; i < max; i++)
                        {
                            paletteColors[i] = scaleCols[(int)index2];
                            index2 += ratio;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogService.Error(typeof(ColorTable), "Error generating thumbnail palette", ex);
            }

            return result;
        }

    }

}
