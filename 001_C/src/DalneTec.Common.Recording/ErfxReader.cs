using System;
using System.IO;
using DalneTec.Common.Imaging;


namespace DalneTec.Common.Recording
{
    /// <summary>
    /// Provides a mechanism for reading Erfx files.
    /// </summary>
    public class ErfxReader : IImageFileReader, IDisposable
    {
        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="ErfxReader"/> class.
        /// </summary>
        /// <param name="path">The path.</param>
        public ErfxReader(string path)
            : this(new FastFileStream(path, FileMode.Open, FileAccess.Read)) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ErfxReader"/> class.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="loadMetadata">Whether to load the metadata into the reader</param>
        public ErfxReader(Stream stream, bool loadMetadata = true)
        {
            // Dispose closes this reader and with it the stream, so the stream belongs to this
            // instance from here on.
            _reader = new BinaryReader(stream);

            // Any failure after the BinaryReader exists disposes it before rethrowing, so a failed
            // construction does not leave the stream open.
            try
            {
                _landFrameReader = new LandFrameReader();

                // Read Header
                Header = ReadHeader() ?? throw new Exception("Bad Header");

                // Setup File info
                if (Header.FileVersion < 9)
                {
                    // Version 1.0 of fIle format does not have a Metadata Tag location in the header,
                    // However, most of the version 1.0 files will have the Tag data at the end of the Data table
                    // therefore, the position of the Metadata is used to determine the number of frames if available
                    if (Header.FileVersion < 3 || Header.MetaDataPos == 0)
                    {
                        // For Version 1 File use file size to determine number of frame
                        FrameCount = (int)((stream.Length - Header.HeaderSize) / (Header.ImageHeight * Header.ImageWidth * 2));
                    }
                    else
                    {
                        // For Version 2 File use the metadata tag position
                        FrameCount = (int)((Header.MetaDataPos - Header.HeaderSize) / (Header.ImageHeight * Header.ImageWidth * 2 + Header.FrameMetaDataSize));
                    }
                }
                else
                {
                    // For version 9 and above, the compressed reader walks the whole stream to
                    // build its frame table. Its count replaces the size-based calculation, and it
                    // replaces the plain reader for all later reads.
                    var compressedReader = new LandFrameReaderCompressed(_reader);
                    FrameCount = compressedReader.FrameCount;
                    _landFrameReader = compressedReader;
                }

                // Read additional meta data
                if (loadMetadata)
                {
                    // This goes through whichever frame reader was chosen above, so it must stay
                    // after that choice.
                    MetaData = ReadMetaData();
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the number of frames in the file
        /// </summary>
        public int FrameCount { get; }

        /// <summary>
        /// Gets the metadata.
        /// </summary>
        public ImageFileMetaData MetaData { get; }

        /// <summary>
        /// Gets the image file header.
        /// </summary>
        public ImageFileHeader Header { get; }
		#endregion

		#region Public Methods
		/// <summary>
		/// Read the next frame in the data stream
		/// </summary>
		/// <returns>The next frame, or null if there is none</returns>
		public ImageFrame ReadNextFrame()
        {
            ImageFrame frame = null;
            // The index advances even when no frame comes back, so calls past the end keep
            // returning null.
            ReadFrame(_currentFrame++, ref frame);
            return frame;
        }

        /// <summary>
        /// Reads a frame from the Erf.
        /// </summary>
        /// <param name="frameIndex">The index of the frame to read</param>
        /// <param name="frame">The frame to update</param>
        public void ReadFrame(int frameIndex, ref ImageFrame frame)
        {
            // The frame reference is replaced with a new object, not filled in place.
            frame = _landFrameReader.ReadFrame(frameIndex, _reader, Header);
        }

        private ImageFileHeader ReadHeader()
        {
            return _landFrameReader.ReadHeader(_reader);
        }

        private ImageFileMetaData ReadMetaData()
        {
            return _landFrameReader.ReadMetaData(_reader, Header);
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            // The reader is set to null so that a second Dispose does nothing. Reads after
            // disposal have no reader to use.
            if (_reader != null)
            {
                _reader.Close();
                _reader.Dispose();
                _reader = null;
            }
        }
        #endregion

        // Frame location stuff
        private BinaryReader _reader;
        // Important for non seekable streams
        private int _currentFrame;
        private readonly LandFrameReader _landFrameReader;
    }

    /// <summary>
    /// File stream that caches its position and length.
    /// </summary>
    class FastFileStream : FileStream
    {
        /// <summary>
        /// Position and length are cached. The length is captured once at open, so growth of the
        /// file afterwards is not seen.
        /// </summary>
        private long _position;
        private long _length;

        public FastFileStream(string path, FileMode fileMode, FileAccess fileAccess)
            : base(path, fileMode, fileAccess)
        {
            _position = base.Position;
            _length = base.Length;
        }

        public override long Length => _length;
        public override long Position
        {
            get => _position;
            set
            {
                base.Position = value;
                _position = value;
            }
        }

        /// <summary>
        /// The cached position is computed from the arguments. End-relative seeks use the length
        /// captured at open.
        /// </summary>
        public override long Seek(long offset, SeekOrigin seekOrigin)
        {
            switch (seekOrigin)
            {
                case SeekOrigin.Begin:
                    _position = offset;
                    break;
                case SeekOrigin.Current:
                    _position += offset;
                    break;
                case SeekOrigin.End:
                    _position = _length + offset;
                    break;
            }
            return base.Seek(offset, seekOrigin);
        }

        public override int Read(byte[] array, int offset, int count)
        {
            // Only the bytes actually returned advance the cache, so a short read at end of file
            // keeps it accurate.
            int bytesRead = base.Read(array, offset, count);
            _position += bytesRead;
            return bytesRead;
        }

        public override int ReadByte()
        {
            int value = base.ReadByte();
            // At end of stream ReadByte returns -1, and the position is left unchanged.
            if (value >= 0)
            {
                _position++;
            }
            return value;
        }
    }

}
