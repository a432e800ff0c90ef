/*
 * Reads and writes the fixed-size binary header at the start of a recording, in one of two packed
 * layouts. Version 8 is a plain run of fields; version 9 puts four marker bytes in front and a
 * two-byte check value at the end. GetBytes picks the layout from FileVersion. FromStream tries
 * version 8 first and then version 9, each from offset 0, so a caller can load either layout
 * without knowing which one it has.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Imaging;
using DalneTec.Common.Licensing;

#pragma warning disable 1591

namespace DalneTec.Common.Recording
{
    public partial class ImageFileHeader
    {
        #region Constant Fields

        /// <summary>
        /// The constructors set this version, so GetBytes writes the version 8 layout unless
        /// FileVersion is later set to 9.
        /// </summary>
        public const int HeaderFileVersion = 8;

        #endregion
        /// <summary>
        /// Defaults used by the public constructor and by the stream readers before conversion.
        /// With Pack = 1 the version 8 fields add up to 309 bytes: six ushorts, three doubles, a
        /// ushort, two 120-byte labels, a one-byte bool, a ushort, a long, a 12-byte zone field and
        /// a long.
        /// </summary>
        internal unsafe ImageFileHeader()
        {
            FileVersion = HeaderFileVersion;
            FrameDataType = FrameDataType.Brightness;
            FrameMetaDataSize = 44;
            // Determine the size of the header (do not include meta-data in this)
            HeaderSize = sizeof(HeaderStructV8);
        }

        /// <summary>
        /// Chains to the parameterless constructor so that HeaderSize is set. MetaDataPos stays 0,
        /// which ErfxReader and the compressed reader both treat as having no metadata position.
        /// </summary>
        public ImageFileHeader(ProductCode productCode,
            Cameras cameraType,
            FrameDataType frameDataType,
            ushort imageWidth,
            ushort imageHeight,
            ushort windowTransmission,
            double frameRate,
            string calLabel1,
            string calLabel2,
            long dateTimeTicks,
            double onCameraEmiss,
            BackgroundMode onCameraBgMode,
            double onCameraBgTempC,
            string timeZoneOffSet) : this()
        {
            FileVersion = HeaderFileVersion;
            ProductCode = productCode;
            CameraType = cameraType;
            ImageWidth = imageWidth;
            ImageHeight = imageHeight;
            WindowTransmission = windowTransmission;
            FrameRate = frameRate;
            CalLabel1 = calLabel1;
            CalLabel2 = calLabel2;
            FrameDataType = frameDataType;
            DateTimeTicks = dateTimeTicks;
            TimeZoneOffSet = timeZoneOffSet;
            OnCameraBgMode = onCameraBgMode;
            OnCameraBgTempC = onCameraBgTempC;
            OnCameraEmissivity = onCameraEmiss;
            FrameMetaDataSize = 44;
        }

        #region Properties

        public int HeaderSize { get; set; }
        public ushort FileVersion { get; set; }
        public ProductCode ProductCode { get; set; }
        public Cameras CameraType { get; set; }
        public ushort ImageWidth { get; set; }
        public ushort ImageHeight { get; set; }
        public ushort WindowTransmission { get; set; }
        public double FrameRate { get; set; }
        public string CalLabel1 { get; set; }
        public string CalLabel2 { get; set; }
        public FrameDataType FrameDataType { get; set; }
        public ushort FrameMetaDataSize { get; set; }
        public long MetaDataPos { get; set; }
        public long DateTimeTicks { get; set; }
        public string TimeZoneOffSet { get; set; }
        public short CameraMinTempC { get; set; }
        public short CameraMaxTempC { get; set; }
        public double OnCameraEmissivity { get; set; }
        public double OnCameraBgTempC { get; set; }
        public BackgroundMode OnCameraBgMode { get; set; }
        #endregion

        #region Methods
        public byte[] GetBytes()
        {
            // Only versions 8 and 9 have a layout. Any other version throws, so no bytes are
            // produced that FromStream would reject.
            switch (FileVersion)
            {
                case HeaderFileVersion:
                    return HeaderStructV8.ToBytes(this);
                case 9:
                    return HeaderStructV9.ToBytes(this);
                default:
                    throw new InvalidOperationException("Incorrect header version");
            }
        }

        /// <summary>
        /// Returns true from the first layout that validates. On false, header may still hold a
        /// partly converted object, so callers should rely on the return value.
        /// </summary>
        public static bool FromStream(Stream stream, out ImageFileHeader header)
        {
            header = new ImageFileHeader();

            stream.Position = 0;
            if (HeaderStructV8.FromStream(stream, out header))
            {
                return true;
            }

            // Rewind again because the version 8 attempt has already read up to 309 bytes. The
            // version 9 layout also starts at offset 0, so the stream must be seekable.
            stream.Position = 0;
            if (HeaderStructV9.FromStream(stream, out header))
            {
                return true;
            }

            return false;
        }
        #endregion

        #region Nested type: HeaderStruct

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe partial struct HeaderStructV8
        {
            /// <summary>
            /// Each label takes a fixed 120 bytes, so the layout size does not depend on the text.
            /// </summary>
            private const int CalLabelDataSize = 120;
            private const int TimeZoneOffsetDataSize = 12;

            public ushort FileVersion;
            public ushort ProductCode;
            public ushort CameraType;
            public ushort ImageWidth;
            public ushort ImageHeight;
            public ushort WindowTransmission;
            public double FrameRate;
            public double OnCameraEmissivity;
            public double OnCameraBgTempC;
            public ushort OnCameraBgMode;
            public fixed byte CalLabel1[CalLabelDataSize];
            public fixed byte CalLabel2[CalLabelDataSize];
            [MarshalAs(UnmanagedType.U1)]
            public bool FrameDataIsBrightness;    // Data is either brightness or temperature
            public ushort FrameMetadataSize;
            public long DateTimeTicks;
            public fixed byte TimeZoneOffset[TimeZoneOffsetDataSize];
            public long MetaDataOffset;

            /// <summary>
            /// Convert the ImageFileHeader struct to a byte array so it can be saved to disk
            /// </summary>
            /// <returns>ImageFileHeader struct as byte array</returns>
            public static byte[] ToBytes(ImageFileHeader header)
            {
                // Boxes the struct built by CreateFromHeader and pins the box, then copies its raw
                // memory. Pack = 1 makes the fields come out in declared order with no padding.
                int headerSize = GetStructSize();
                var headerData = new byte[headerSize];
                GCHandle pinnedPacket = GCHandle.Alloc(CreateFromHeader(header), GCHandleType.Pinned);
                Marshal.Copy(pinnedPacket.AddrOfPinnedObject(), headerData, 0, headerSize);
                pinnedPacket.Free();

                return headerData;
            }

            /// <summary>
            /// Reinterprets the bytes in place through a pointer. Any exception, for example Length
            /// on a non-seekable stream, is returned as false.
            /// </summary>
            public static unsafe bool FromStream(Stream stream, out ImageFileHeader header)
            {
                header = new ImageFileHeader();
                try
                {
                    // A stream smaller than one header is refused without reading.
                    if (stream.Length < GetStructSize())
                    {
                        return false;
                    }

                    var buffer = new byte[GetStructSize()];

                    stream.Read(buffer, 0, buffer.Length);
                    var pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                    var headerStructPtr = (HeaderStructV8*)pinned.AddrOfPinnedObject();
                    var headerStruct = *headerStructPtr;

                    header = headerStruct.ToImageFileHeader();
                    pinned.Free();

                    // This layout has no check value, so acceptance depends only on the converted
                    // version being 8.
                    if (header.FileVersion != HeaderFileVersion)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
            }

            private static unsafe int GetStructSize()
            {
                return sizeof(HeaderStructV8);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe partial struct HeaderStructV9
        {
            private const int CalLabelDataSize = 120;
            private const int TimeZoneOffsetDataSize = 12;

            // Fixed check header for version identification
            private const int MarkerLength = 4;
            private const byte CheckByteSeed = 0xAA;
            /// <summary>
            /// These four bytes move every later field 4 bytes further than in version 8. The
            /// layout is 315 bytes, with CheckValue at offset 313.
            /// </summary>
            public fixed byte Marker[MarkerLength];
            public ushort FileVersion;
            public ushort ProductCode;
            public ushort CameraType;
            public ushort ImageWidth;
            public ushort ImageHeight;
            public ushort WindowTransmission;
            public double FrameRate;
            public double OnCameraEmissivity;
            public double OnCameraBgTempC;
            public ushort OnCameraBgMode;
            public fixed byte CalLabel1[CalLabelDataSize];
            public fixed byte CalLabel2[CalLabelDataSize];
            [MarshalAs(UnmanagedType.U1)]
            public bool FrameDataIsBrightness;    // Data is either brightness or temperature
            public ushort FrameMetadataSize;
            public long DateTimeTicks;
            public fixed byte TimeZoneOffset[TimeZoneOffsetDataSize];
            public long MetaDataOffset;
            public ushort CheckValue;

            /// <summary>
            /// Gets the size of the header struct in bytes
            /// </summary>
            /// <returns>Size of the header struct</returns>
            public static unsafe int GetStructSize()
            {
                return sizeof(HeaderStructV9);
            }
            /// <summary>
            /// Convert the ImageFileHeader struct to a byte array so it can be saved to disk
            /// </summary>
            /// <returns>ImageFileHeader struct as byte array</returns>
            public static byte[] ToBytes(ImageFileHeader header)
            {
                // Works in two passes. The first copy produces the bytes the check value is
                // computed over. The struct is then copied again with CheckValue set. The first
                // 313 bytes are the same in both copies, so the check still matches. Each
                // GCHandle.Alloc boxes the current struct value, which is why the second copy
                // includes the updated field.
                int headerSize = GetStructSize();
                var headerData = new byte[headerSize];
                var headerStruct = CreateFromHeader(header);
                GCHandle pinnedPacket = GCHandle.Alloc(headerStruct, GCHandleType.Pinned);
                Marshal.Copy(pinnedPacket.AddrOfPinnedObject(), headerData, 0, headerSize);
                pinnedPacket.Free();

                // Update the check value
                headerStruct.CheckValue = CreateCheckValue(headerData);

                pinnedPacket = GCHandle.Alloc(headerStruct, GCHandleType.Pinned);
                Marshal.Copy(pinnedPacket.AddrOfPinnedObject(), headerData, 0, headerSize);
                pinnedPacket.Free();

                return headerData;
            }

            /// <summary>
            /// Unlike the version 8 reader, this one checks the check value against the raw buffer
            /// before converting, and then requires version 9.
            /// </summary>
            public static unsafe bool FromStream(Stream stream, out ImageFileHeader header)
            {
                header = new ImageFileHeader();
                try
                {
                    if (stream.Length < GetStructSize())
                    {
                        return false;
                    }

                    var buffer = new byte[GetStructSize()];

                    stream.Read(buffer, 0, buffer.Length);
                    var pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                    var headerStructPtr = (HeaderStructV9*)pinned.AddrOfPinnedObject();
                    var headerStruct = *headerStructPtr;

                    // Can be computed from the buffer as read, because the check stops before its
                    // own last two bytes.
                    var calculatedCheckValue = CreateCheckValue(buffer);
                    if (calculatedCheckValue != headerStruct.CheckValue)
                    {
                        pinned.Free();
                        return false;
                    }

                    header = headerStruct.ToImageFileHeader();
                    pinned.Free();

                    if (header.FileVersion != 9)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// XORs every byte before the check value into two accumulators that start at 0xAA and
            /// 0x55, and returns b as the high byte and a as the low byte. Both accumulators see
            /// the same bytes, so b always equals a XOR 0xFF. For example, bytes that XOR to 0x0F
            /// give a = 0xA5, b = 0x5A and a result of 0x5AA5.
            /// </summary>
            public static ushort CreateCheckValue(byte[] data)
            {
                var checkValueIndex = GetStructSize() - 2;
                // A buffer shorter than 313 bytes gets a fixed value instead of being indexed past
                // its end.
                if (data.Length < checkValueIndex)
                {
                    // Not large enough this is too small
                    return 0xf0f0;
                }

                byte a = CheckByteSeed;         // Just some random starting point
                byte b = 0x55;
                for (int i = 0; i < checkValueIndex; ++i)
                {
                    a ^= data[i];
                    b ^= data[i];
                }
                return (ushort)((b << 8) | a);
            }
        }
        #endregion
    }
}
