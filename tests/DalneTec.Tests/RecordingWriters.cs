using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Imaging;
using DalneTec.Common.Licensing;
using DalneTec.Common.Recording;
using DalneTec.Common.Settings;
using K4os.Compression.LZ4;

namespace DalneTec.Tests
{
    /// <summary>
    /// Writes small recordings in each format the readers take, laid out as the readers read them.
    /// </summary>
    internal static class RecordingWriters
    {
        // ARC label 2: gain 0.5 and offset 3000, so raw = 0.5 * brightness + 3000.
        public const string ArcLabel2 = "81/0.5/3000";

        // Raw values whose brightness (raw - 3000) / 0.5 lands exactly on master scale-shape points
        // 39, 49, 59 and 61 steps of 10C above -50C: 340C, 440C, 540C and 560C.
        public const ushort Raw340C = 24569;
        public const ushort Raw440C = 34804;
        public const ushort Raw540C = 46319;
        public const ushort Raw560C = 48753;

        /// <summary>
        /// Each call gives a new file name (32 hex digits, no hyphens) under one shared folder in
        /// the temp directory, so tests never share a file.
        /// </summary>
        public static string TempPath(string extension)
        {
            return Path.Combine(Path.GetTempPath(), "DalneTec.Tests", Guid.NewGuid().ToString("N") + extension);
        }

        private static BinaryWriter Create(string path)
        {
            // The shared folder may not exist yet on a fresh machine; creating it when it already
            // exists does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The ASCII encoding only affects Write(string), which emits a 7-bit-encoded length
            // and then ASCII bytes; the metadata XML is written that way.
            return new BinaryWriter(File.Create(path), Encoding.ASCII);
        }

        /// <summary>
        /// The length byte counts characters, so it equals the byte count only for ASCII text of at
        /// most 255 characters.
        /// </summary>
        private static void WriteCString(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// A LIPS .erf file: the 128-byte header, then per frame 16 bytes, the image rows and a row of frame metadata.
        /// </summary>
        public static void WriteErf(string path, string tag, string rangeLabel, string calLabel, int width,
            ushort[][] frames, float emissivity, float ambientC, int frameRateIndex, int t2Min, int t2Max)
        {
            // Every frame must have as many pixels as the first, and the width must divide that
            // count.
            int dataRows = frames[0].Length / width;
            int widthInBytes = width * 2;
            int height = dataRows + 1;                       // the last row holds the frame metadata
            // For example, width 20 gives 40 bytes a row; 3 data rows make height 4, and a frame
            // is 40 * 5 = 200 bytes plus the 16 leading bytes.
            int imageFrameSize = widthInBytes * (height + 1);
            using var writer = Create(path);

            // Writing to a stream over a fixed array cannot grow it, so the fields must fit in 128
            // bytes or the write throws. Bytes left unwritten stay zero.
            var header = new byte[128];
            using (var h = new BinaryWriter(new MemoryStream(header)))
            {
                // The tag has no length prefix, so its byte count must be the one the reader
                // expects.
                h.Write(Encoding.ASCII.GetBytes(tag));
                h.Write(6);                                  // file version
                h.Write(frames.Length);
                h.Write(0);
                h.Write(0);
                h.Write(imageFrameSize);
                h.Write(128);                                // header size
                h.Write(0);
                h.Write((byte)5);                            // header version
                WriteCString(h, rangeLabel);
                WriteCString(h, calLabel);
                h.Write(t2Min);
                h.Write(t2Max);
                h.Write(frameRateIndex);
                h.Write(widthInBytes);
                h.Write(height);
                h.Write(1000);                               // window transmission, %x10
            }
            writer.Write(header);

            foreach (var frame in frames)
            {
                var image = new byte[16 + imageFrameSize];
                // The pixels fill the data rows after the first 16 bytes, which stay zero.
                Buffer.BlockCopy(frame, 0, image, 16, frame.Length * 2);
                using (var m = new BinaryWriter(new MemoryStream(image)))
                {
                    // The frame metadata takes 68 bytes and must end within the last two rows, so
                    // the width must be at least 17 pixels.
                    m.Seek(16 + dataRows * widthInBytes, SeekOrigin.Begin);
                    m.Write((byte)3);                        // frame metadata version: no file name or thermocouple
                    m.Write(new byte[4]);
                    m.Write(12345L);                         // serial number
                    m.Write(new byte[12]);                   // min, spot, max
                    m.Write(emissivity);
                    m.Write(ambientC);
                    m.Write(0);                              // time stamp
                    m.Write((byte)0);                        // is saved
                    // Five entries, each an int and two empty strings (6 bytes each).
                    for (int i = 0; i < 5; ++i)
                    {
                        m.Write(0);
                        WriteCString(m, string.Empty);
                        WriteCString(m, string.Empty);
                    }
                }
                writer.Write(image);
            }
        }

        /// <summary>
        /// A LIPS .img file (one image) of a non-NIR camera, file version 1 and layout, palette and emissivity blocks
        /// of the oldest versions the reader takes.
        /// </summary>
        public static void WriteImg(string path, string tag, string calLabel1, string calLabel2, int width, ushort[] image,
            byte palette, float rangeMinC, float rangeMaxC, float emissivity, float ambientC)
        {
            int height = image.Length / width;
            using var writer = Create(path);
            writer.Write(Encoding.ASCII.GetBytes(tag));
            writer.Write((byte)1);                           // file version
            WriteCString(writer, "name");
            WriteCString(writer, "date");
            writer.Write((byte)0);
            // Width and height are each a ushort followed by a zero ushort.
            writer.Write((ushort)width);
            writer.Write((ushort)0);
            writer.Write((ushort)height);
            writer.Write((ushort)0);
            writer.Write((byte)1);                           // layout version: 4 columns, 2 rows
            // These are 97 zero bytes: 4, then 2 * 4 * 4, then 61.
            writer.Write(new byte[4 + 2 * 4 * 4 + 61]);
            writer.Write((short)0);                          // block width
            writer.Write((short)0);                          // block height
            foreach (var value in image)
            {
                writer.Write(value);
            }
            writer.Write(palette);
            writer.Write(new byte[2]);
            writer.Write((byte)0);                           // no user data
            writer.Write((byte)5);                           // palette version
            writer.Write(new byte[16]);
            // The maximum comes before the minimum; swapping them swaps the palette range.
            writer.Write(rangeMaxC);
            writer.Write(rangeMinC);
            writer.Write(new byte[8]);
            WriteCString(writer, calLabel1);
            WriteCString(writer, calLabel2);
            writer.Write(new byte[24]);
            for (int i = 0; i < 4; ++i)
            {
                WriteCString(writer, string.Empty);
            }
            writer.Write(new byte[8 + 5]);
            for (int i = 0; i < 3; ++i)
            {
                WriteCString(writer, string.Empty);
            }
            writer.Write(new byte[24]);
            WriteCString(writer, string.Empty);
            writer.Write(new byte[8]);
            writer.Write((byte)1);                           // emissivity version
            writer.Write(emissivity);
            writer.Write(new byte[12]);
            writer.Write(ambientC);
        }

        /// <summary>
        /// The time stamp is fixed so the header bytes are the same on every run. ArcLabel2 makes
        /// the Raw constants above convert to exact temperatures.
        /// </summary>
        public static ImageFileHeader ArcHeader(ushort width, ushort height, double frameRate)
        {
            return new ImageFileHeader((ProductCode)0, Cameras.ARC, FrameDataType.Brightness, width, height, 1000,
                frameRate, "0/1000", ArcLabel2, new DateTime(2024, 5, 6, 7, 8, 9).Ticks, 1.0, BackgroundMode.Off, 25.0, "+01:00");
        }

        /// <summary>
        /// This is 44 bytes because emissivity is a double (8) and the rest are 4 bytes each. The
        /// v7 header states that 44, so changing a field's type breaks those files.
        /// </summary>
        public static void WriteFrameMetadata(BinaryWriter writer, float ambientC, double emissivity, float maxC, float meanC, float minC)
        {
            writer.Write(ambientC);
            writer.Write(emissivity);
            writer.Write(20f);                               // background
            writer.Write(0f);                                // thermocouple
            writer.Write(0);                                 // thermocouple status
            writer.Write(maxC);
            writer.Write(meanC);
            writer.Write(minC);
            writer.Write(0);                                 // max index
            writer.Write(0);                                 // min index
        }

        /// <summary>
        /// The header was already written once with no metadata position. This records where the
        /// XML starts and then overwrites that header, so both writes must give the same header
        /// length.
        /// </summary>
        private static void WriteMetaDataXml(BinaryWriter writer, ImageFileHeader header, DeviceConfiguration device)
        {
            // A null device is written as a default configuration.
            var metaData = new ImageFileMetaData(device ?? new DeviceConfiguration(), new PaletteSettings(), new ApplicationMetaData());
            header.MetaDataPos = writer.BaseStream.Position;
            writer.Write(metaData.AsXml().ToString());
            writer.Seek(0, SeekOrigin.Begin);
            writer.Write(header.GetBytes());
        }

        /// <summary>
        /// An .erfx/.imgx file with a version 8 header: uncompressed frames, each followed by its 44 bytes of metadata,
        /// then the metadata XML.
        /// </summary>
        public static void WriteErfxV8(string path, ImageFileHeader header, ushort[][] frames, DeviceConfiguration device = null)
        {
            using var writer = Create(path);
            writer.Write(header.GetBytes());
            // The metadata steps by one per frame: frame 2 has ambient 32, max 102, mean 52 and
            // min 12.
            for (int i = 0; i < frames.Length; ++i)
            {
                foreach (var value in frames[i])
                {
                    writer.Write(value);
                }
                WriteFrameMetadata(writer, 30f + i, 0.95, 100f + i, 50f + i, 10f + i);
            }
            WriteMetaDataXml(writer, header, device);
        }

        /// <summary>Frame storage modes of version 9 files.</summary>
        public const int KeyFrame = 0;
        public const int DeltaFrame = 1;
        public const int SingleFrame = -3;

        /// <summary>
        /// An .erfx file with a version 9 header: per frame its compressed length and mode, the compressed data and
        /// 44 bytes of metadata. Key frames are LZ4; delta frames LZ4 over zig-zag varints of the difference from the
        /// last key frame; single frames LZ4 over Brotli over zig-zag varints of each pixel's difference from the last.
        /// </summary>
        public static void WriteErfxV9(string path, ImageFileHeader header, ushort[][] frames, int[] modes)
        {
            // This changes the caller's header object, which stays version 9 and keeps the
            // metadata position set below.
            header.FileVersion = 9;
            using var writer = Create(path);
            writer.Write(header.GetBytes());
            // This stays null until the first key frame, so a delta frame before any key frame
            // throws. modes needs an entry for every frame.
            ushort[] keyFrame = null;
            for (int i = 0; i < frames.Length; ++i)
            {
                byte[] payload;
                switch (modes[i])
                {
                    case KeyFrame:
                        keyFrame = frames[i];
                        var raw = new byte[frames[i].Length * 2];
                        Buffer.BlockCopy(frames[i], 0, raw, 0, raw.Length);
                        payload = raw;
                        break;
                    case SingleFrame:
                        var varints = new MemoryStream();
                        // Starting from 0 stores the first pixel as itself: 100, 103, 101 become
                        // 100, 3, -2.
                        int previous = 0;
                        foreach (var value in frames[i])
                        {
                            WriteVarint(varints, value - previous);
                            previous = value;
                        }
                        var brotli = new MemoryStream();
                        // The compressor must be disposed before ToArray so the last Brotli block
                        // is flushed. leaveOpen keeps the MemoryStream readable.
                        using (var compressor = new BrotliStream(brotli, CompressionLevel.Optimal, true))
                        {
                            compressor.Write(varints.ToArray());
                        }
                        payload = brotli.ToArray();
                        break;
                    // Any mode other than KeyFrame or SingleFrame is written as a delta frame.
                    default:
                        var deltas = new MemoryStream();
                        for (int j = 0; j < frames[i].Length; ++j)
                        {
                            // Differences lie in -65535..65535 and are often negative, hence
                            // zig-zag.
                            WriteVarint(deltas, frames[i][j] - keyFrame[j]);
                        }
                        payload = deltas.ToArray();
                        break;
                }
                // This buffer is sized for the worst case, where the input does not compress.
                var encoded = new byte[LZ4Codec.MaximumOutputSize(payload.Length)];
                int length = LZ4Codec.Encode(payload, 0, payload.Length, encoded, 0, encoded.Length);
                // The length is in compressed bytes, not pixels. Each record is length, mode,
                // data, then 44 bytes of metadata.
                writer.Write(length);
                writer.Write(modes[i]);
                writer.Write(encoded, 0, length);
                WriteFrameMetadata(writer, 30f + i, 0.95, 100f + i, 50f + i, 10f + i);
            }
            WriteMetaDataXml(writer, header, null);
        }

        private static void WriteVarint(Stream stream, int value)
        {
            // Zig-zag maps 0, -1, 1, -2 to 0, 1, 2, 3; value >> 31 is all ones for a negative
            // value. The values here stay far from where value << 1 overflows.
            uint zigzag = (uint)((value << 1) ^ (value >> 31));
            // Seven bits go out at a time, lowest first, with the top bit set on every byte but
            // the last: 300 becomes 600, written as 0xD8, 0x04.
            while (zigzag >= 0x80)
            {
                stream.WriteByte((byte)(zigzag | 0x80));
                zigzag >>= 7;
            }
            stream.WriteByte((byte)zigzag);
        }

        /// <summary>
        /// An .erfx file with a legacy version 7 header (291 bytes), uncompressed frames with 44 bytes of metadata,
        /// and the metadata XML.
        /// </summary>
        public static void WriteErfxV7(string path, ushort width, ushort height, double frameRate, string calLabel1, string calLabel2, ushort[][] frames)
        {
            // The fields add up to 291 bytes: 12 in ushorts, the 8-byte frame rate, two 120-byte
            // labels, 1 + 2 + 8 + 12, and the 8-byte metadata position.
            using var writer = Create(path);
            writer.Write((ushort)7);
            writer.Write((ushort)0);
            writer.Write((ushort)Cameras.ARC);
            writer.Write(width);
            writer.Write(height);
            writer.Write((ushort)1000);
            writer.Write(frameRate);
            // PadRight does not truncate, so a label over 120 characters would shift every later
            // field.
            writer.Write(Encoding.ASCII.GetBytes(calLabel1.PadRight(120)));
            writer.Write(Encoding.ASCII.GetBytes(calLabel2.PadRight(120)));
            writer.Write(true);                              // raw counts
            // This is the frame metadata size that WriteFrameMetadata writes.
            writer.Write((ushort)44);
            writer.Write(0L);
            writer.Write(Encoding.ASCII.GetBytes("+00:00".PadRight(12)));
            // This is offset 283; the real position is filled in once the frames are written.
            long metaDataPosField = writer.BaseStream.Position;
            writer.Write(0L);
            for (int i = 0; i < frames.Length; ++i)
            {
                foreach (var value in frames[i])
                {
                    writer.Write(value);
                }
                WriteFrameMetadata(writer, 30f + i, 0.95, 100f + i, 50f + i, 10f + i);
            }
            long metaDataPos = writer.BaseStream.Position;
            writer.Write(new ImageFileMetaData(new DeviceConfiguration(), new PaletteSettings(), new ApplicationMetaData()).AsXml().ToString());
            writer.Seek((int)metaDataPosField, SeekOrigin.Begin);
            // A long, so it exactly fills the 8-byte placeholder.
            writer.Write(metaDataPos);
        }
    }
}
