/*
 * Converts between ImageFileHeader and two fixed-layout header structs, version 8 and version 9,
 * which hold the header's fields in unmanaged memory. Enum fields are stored as ushort numbers,
 * the frame data type only as a brightness flag, and text as zero-padded ASCII in fixed byte
 * buffers through WriteAscii and ReadAscii. The version 9 struct puts a marker ahead of the
 * version 8 fields and does all field conversion by viewing those fields as a HeaderStructV8
 * through a pointer. Both layouts must therefore match field for field from FileVersion on.
 */
using System;
using System.Text;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Imaging;
using DalneTec.Common.Licensing;

namespace DalneTec.Common.Recording
{
    public partial class ImageFileHeader
    {
        /// <summary>Writes text as ASCII into a fixed-size, zero-padded buffer.</summary>
        private static unsafe void WriteAscii(string text, byte* buffer, int size)
        {
            // A null text is written as empty, so the whole buffer becomes zeros. ASCII encoding
            // turns any non-ASCII character into '?'.
            var bytes = Encoding.ASCII.GetBytes(text ?? string.Empty);
            for (int i = 0; i < size; ++i)
            {
                // Text longer than size is cut at size bytes with no closing zero, and the rest of
                // a shorter text's buffer is zeroed: "AB" in 4 bytes gives 41 42 00 00.
                buffer[i] = i < bytes.Length ? bytes[i] : (byte)0;
            }
        }

        /// <summary>Reads ASCII text from a fixed-size buffer, up to its first zero byte.</summary>
        private static unsafe string ReadAscii(byte* buffer, int size)
        {
            int length = 0;
            // Stops at the first zero, or at size when the text filled the whole buffer, so a
            // label of exactly size characters still reads back in full.
            while (length < size && buffer[length] != 0)
            {
                ++length;
            }
            return Encoding.ASCII.GetString(buffer, length);
        }

        public unsafe partial struct HeaderStructV8
        {
            public static HeaderStructV8 CreateFromHeader(ImageFileHeader header)
            {
                // Enums go in as their ushort numbers and FrameDataType collapses to one flag, so
                // RawCounts and Uint8 read back as Temperature.
                var headerStruct = new HeaderStructV8
                {
                    FileVersion = header.FileVersion,
                    ProductCode = (ushort)header.ProductCode,
                    CameraType = (ushort)header.CameraType,
                    ImageWidth = header.ImageWidth,
                    ImageHeight = header.ImageHeight,
                    WindowTransmission = header.WindowTransmission,
                    FrameRate = header.FrameRate,
                    OnCameraEmissivity = header.OnCameraEmissivity,
                    OnCameraBgTempC = header.OnCameraBgTempC,
                    OnCameraBgMode = (ushort)header.OnCameraBgMode,
                    FrameDataIsBrightness = header.FrameDataType == FrameDataType.Brightness,
                    FrameMetadataSize = header.FrameMetaDataSize,
                    DateTimeTicks = header.DateTimeTicks,
                    MetaDataOffset = header.MetaDataPos
                };
                // The struct is a local here, so its fixed buffers can be written through without
                // pinning.
                WriteAscii(header.CalLabel1, headerStruct.CalLabel1, CalLabelDataSize);
                WriteAscii(header.CalLabel2, headerStruct.CalLabel2, CalLabelDataSize);
                WriteAscii(header.TimeZoneOffSet, headerStruct.TimeZoneOffset, TimeZoneOffsetDataSize);
                return headerStruct;
            }

            public ImageFileHeader ToImageFileHeader()
            {
                // This instance may sit in movable memory, so its buffers are pinned while
                // ReadAscii reads them.
                fixed (byte* calLabel1 = CalLabel1, calLabel2 = CalLabel2, timeZoneOffset = TimeZoneOffset)
                {
                    // HeaderSize is not a stored field; it is set to this struct's size, and the
                    // version 9 path overwrites it.
                    return new ImageFileHeader
                    {
                        HeaderSize = GetStructSize(),
                        FileVersion = FileVersion,
                        ProductCode = (ProductCode)ProductCode,
                        CameraType = (Cameras)CameraType,
                        ImageWidth = ImageWidth,
                        ImageHeight = ImageHeight,
                        WindowTransmission = WindowTransmission,
                        FrameRate = FrameRate,
                        OnCameraEmissivity = OnCameraEmissivity,
                        OnCameraBgTempC = OnCameraBgTempC,
                        OnCameraBgMode = (BackgroundMode)OnCameraBgMode,
                        CalLabel1 = ReadAscii(calLabel1, CalLabelDataSize),
                        CalLabel2 = ReadAscii(calLabel2, CalLabelDataSize),
                        FrameDataType = FrameDataIsBrightness ? FrameDataType.Brightness : FrameDataType.Temperature,
                        FrameMetaDataSize = FrameMetadataSize,
                        DateTimeTicks = DateTimeTicks,
                        TimeZoneOffSet = ReadAscii(timeZoneOffset, TimeZoneOffsetDataSize),
                        MetaDataPos = MetaDataOffset
                    };
                }
            }
        }

        /// <summary>
        /// Between its marker and its check value, a version 9 header is laid out as a version 8 header.
        /// </summary>
        public unsafe partial struct HeaderStructV9
        {
            /// <summary>Marks the start of a version 9 header.</summary>
            private static ReadOnlySpan<byte> MarkerValue => "DTH9"u8;

            public static HeaderStructV9 CreateFromHeader(ImageFileHeader header)
            {
                var headerStruct = new HeaderStructV9();
                // The marker bytes are copied first. A version 8 struct is then written over the
                // fields starting at FileVersion, which fills the whole version 8 part in one
                // assignment.
                for (int i = 0; i < MarkerLength; ++i)
                {
                    headerStruct.Marker[i] = MarkerValue[i];
                }
                *(HeaderStructV8*)&headerStruct.FileVersion = HeaderStructV8.CreateFromHeader(header);
                return headerStruct;
            }

            public ImageFileHeader ToImageFileHeader()
            {
                // Pins this instance and reads the fields from FileVersion on as a version 8
                // header.
                fixed (ushort* body = &FileVersion)
                {
                    var header = ((HeaderStructV8*)body)->ToImageFileHeader();
                    // The version 8 conversion set HeaderSize to the version 8 struct's size. This
                    // replaces it with the version 9 struct's size.
                    header.HeaderSize = GetStructSize();
                    return header;
                }
            }
        }
    }
}
