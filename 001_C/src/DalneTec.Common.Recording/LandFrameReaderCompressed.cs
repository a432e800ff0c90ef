/*
 * Indexes and decodes compressed frame records, where each record is a length and mode prefix, a
 * payload, then FrameMetaDataSize metadata bytes. The constructor scans the records once into a
 * table, and ReadFrame then seeks to any frame by index. Mode 0 payloads are LZ4 raw pixels and
 * become the cached key frame. Mode -3 payloads are LZ4 around Brotli data holding varint
 * differences between neighbouring pixels. Any other mode holds LZ4 varint differences against the
 * key frame, which ReadFrame loads first if another one is cached. All reads share the same
 * buffers and cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using K4os.Compression.LZ4;
using DalneTec.Common.Imaging;

namespace DalneTec.Common.Recording
{
    internal sealed class LandFrameReaderCompressed : LandFrameReader
    {
        #region Private Fields
        private ushort[] _keyFrameData = Array.Empty<ushort>();
        private byte[] _readBuffer = Array.Empty<byte>();
        private byte[] _varintBuffer = Array.Empty<byte>();
        /// <summary>
        /// Table index of the frame held in _keyFrameData. The value -1 matches no index, so the
        /// first delta frame always forces a key frame read.
        /// </summary>
        private int _loadedKeyFramePosition = -1;

        private const int SingleFrameCompressModeFlag = -3;

        private readonly FrameFileInfo[] _frameTable;
        #endregion

        #region Properties

        public int FrameCount { get; private set; }
        #endregion

        #region Construction
        /// <summary>
        /// Rereads the header from offset 0. If it is null, the table stays null and FrameCount
        /// stays 0, so ReadFrame returns null for every index.
        /// </summary>
        public LandFrameReaderCompressed(BinaryReader reader)
        {
            reader.BaseStream.Position = 0;
            var header = ReadHeader(reader);
            if (header == null)
            {
                return;
            }

            _frameTable = BuildFrameTable(reader, header);
            FrameCount = _frameTable.Length;
            InitBuffers(header);
        }

        private void InitBuffers(ImageFileHeader header)
        {
            // For 640 × 480 this gives 307,200 key values, a 1,228,800-byte read buffer and a
            // 921,600-byte varint buffer. A zigzag-coded difference between two 16-bit values is
            // at most 131,070, so it fits in three 7-bit varint bytes.
            var size = header.ImageHeight * header.ImageWidth;
            _keyFrameData = new ushort[size];
            _readBuffer = new byte[size * 4];
            _varintBuffer = new byte[size * 3];
        }

        /// <summary>
        /// KeyFrameLocation is the table index of the latest mode 0 record. Modes 0, 1, 1, 0, 1
        /// give 0, 0, 0, 3, 3, and records before any key frame get 0. The scan stops at
        /// MetaDataPos, or at the end of the stream when that is 0.
        /// </summary>
        private static FrameFileInfo[] BuildFrameTable(BinaryReader reader, ImageFileHeader header)
        {
            var stream = reader.BaseStream;
            // Move into position of first frame
            stream.Position = header.HeaderSize;

            var frameFileInfos = new List<FrameFileInfo>();
            var lastKeyFrameLocation = 0;
            long metaDataPos = header.MetaDataPos == 0 ? stream.Length : header.MetaDataPos;
            while (stream.Position < stream.Length)
            {
                // Do not attempt to read Metadata frames as camera frames
                if (stream.Position >= metaDataPos)
                {
                    break;
                }

                var frameFileInfo = new FrameFileInfo();
                var decompressedSize = reader.ReadInt32();
                var operationMode = reader.ReadInt32();

                frameFileInfo.FrameNumber = frameFileInfos.Count;
                // Points just past the two int32 prefix fields.
                frameFileInfo.FrameFileLocation = stream.Position;
                if (operationMode == 0)
                {
                    lastKeyFrameLocation = frameFileInfos.Count;
                }
                frameFileInfo.FrameDeltaType = operationMode;
                frameFileInfo.KeyFrameLocation = lastKeyFrameLocation;
                frameFileInfo.FrameDataLength = decompressedSize;
                // The skip below is clamped to the bytes that remain, so a truncated last record
                // ends the loop at the end of the stream.
                frameFileInfos.Add(frameFileInfo);

                // Skip to the next frame
                stream.Position += Math.Min(decompressedSize + header.FrameMetaDataSize, stream.Length - stream.Position);
            }
            return frameFileInfos.ToArray();
        }

        #endregion

        #region Public Methods

        public override ImageFrame ReadFrame(int frameIndex, BinaryReader reader, ImageFileHeader header)
        {
            if (frameIndex < 0)
            {
                return null;
            }

            if (frameIndex >= FrameCount)
            {
                return null;
            }

            var frameFileInfo = _frameTable[frameIndex];

            // Delta frames need a reference frame to decompress
            // force read the keyframe into the buffer if its not loaded
            if (frameFileInfo.FrameDeltaType != 0 && frameFileInfo.FrameDeltaType != SingleFrameCompressModeFlag && _loadedKeyFramePosition != frameFileInfo.KeyFrameLocation)
            {
                // Does a full key frame read only to refill _keyFrameData, and throws its image
                // away. A key frame never recurses further. This must run before the seek below,
                // because it moves the stream and overwrites _readBuffer.
                ReadFrame(frameFileInfo.KeyFrameLocation, reader, header);
            }

            reader.BaseStream.Position = frameFileInfo.FrameFileLocation;
            var imageFrame = new ImageFrame();
            // After this read the stream sits at the record's metadata block, which is what
            // ReadFrameMetadata reads from next.
            reader.BaseStream.Read(_readBuffer, 0, frameFileInfo.FrameDataLength);

            ReadFrameMetadata(imageFrame, reader, header);
            imageFrame.FrameData = new FrameData(header.ImageWidth * header.ImageHeight);

            switch (frameFileInfo.FrameDeltaType)
            {
                case SingleFrameCompressModeFlag:
                {
                    var decompressedSize = LZ4Codec.Decode(_readBuffer.AsSpan(0, frameFileInfo.FrameDataLength), _varintBuffer);
                    SingleFrameDecompress(imageFrame, _varintBuffer.AsSpan(0, decompressedSize));
                    break;
                }
                case 0:
                {
                    // Key Frame
                    LZ4Codec.Decode(_readBuffer.AsSpan(0, frameFileInfo.FrameDataLength), MemoryMarshal.Cast<ushort, byte>(imageFrame.FrameData.RawValues));
                    // The key frame was decoded straight into the frame's pixels viewed as bytes.
                    // Those pixels are then copied into the cache, which is resized if the frame
                    // size changed.
                    if (_keyFrameData.Length != imageFrame.FrameData.Length)
                    {
                        _keyFrameData = new ushort[imageFrame.FrameData.Length];
                    }
                    Buffer.BlockCopy(imageFrame.FrameData.RawValues, 0, _keyFrameData, 0, sizeof(ushort) * imageFrame.FrameData.Length);
                    _loadedKeyFramePosition = frameIndex;
                    break;
                }
                default:
                {
                    // Delta Frame Encoding
                    // Decompress the Packed Delta Frame
                    var decompressedSize = LZ4Codec.Decode(_readBuffer.AsSpan(0, frameFileInfo.FrameDataLength), _varintBuffer);
                    // Each varint stores 7 bits per byte, low group first, and a set high bit
                    // means another byte follows. Zigzag then maps 3 to -2 and 150 (bytes 0x96
                    // 0x01) to 75, so a key value of 1000 with 3 gives 998.
                    var pixelCount = imageFrame.FrameData.Length;
                    ref var refKeyFrame = ref MemoryMarshal.GetReference(_keyFrameData.AsSpan());
                    ref var refFrameData = ref MemoryMarshal.GetReference(imageFrame.FrameData.RawValues.AsSpan());
                    ref var refEncoded = ref MemoryMarshal.GetReference(_varintBuffer.AsSpan());
                    var encodedIndex = 0;
                    for (var j = 0; j < pixelCount; ++j)
                    {
                        // Varint decode
                        var b = Unsafe.Add(ref refEncoded, encodedIndex++);
                        var value = b & 127;
                        var shift = 7;
                        while ((b & 128) != 0)
                        {
                            b = Unsafe.Add(ref refEncoded, encodedIndex++);
                            value |= (b & 127) << shift;
                            shift += 7;
                        }

                        // Decode the sign bit
                        value = -(value & 1) ^ (value >> 1);
                        // The ushort cast wraps modulo 65,536 instead of clamping.
                        Unsafe.Add(ref refFrameData, j) = (ushort)(Unsafe.Add(ref refKeyFrame, j) + value);
                    }
                    break;
                }
            }
            return imageFrame;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Takes only the length from compressedData and reads the bytes from _varintBuffer. Each
        /// value is a difference from the previous pixel, starting from 0, so values 100, 2, -1
        /// give pixels 100, 102, 101.
        /// </summary>
        private void SingleFrameDecompress(ImageFrame frame, Span<byte> compressedData)
        {
            using (var ms = new MemoryStream(_varintBuffer, 0, compressedData.Length))
            using (var bs = new BrotliStream(ms, CompressionMode.Decompress))
            {
                int sval = 0;
                var frameData = frame.FrameData.RawValues.AsSpan();
                for (var i = 0; i < frameData.Length; ++i)
                {
                    var b = (byte)bs.ReadByte();
                    var value = b & 127;
                    var shift = 7;
                    while ((b & 128) != 0)
                    {
                        b = (byte)bs.ReadByte();
                        value |= (b & 127) << shift;
                        shift += 7;
                    }

                    // Decode the sign bit
                    value = -(value & 1) ^ (value >> 1);
                    var cval = sval + value;
                    frameData[i] = (ushort)cval;
                    sval = cval;

                }
            }
        }
        #endregion

        #region Nested types
        struct FrameFileInfo
        {
            public int FrameNumber { get; set; }
            public int FrameDeltaType { get; set; }
            /// <summary>
            /// Table index of the key frame, not a byte offset.
            /// </summary>
            public int KeyFrameLocation { get; set; }
            public int FrameDataLength { get; set; }
            public long FrameFileLocation { get; set; }
        }
        #endregion
    }
}
