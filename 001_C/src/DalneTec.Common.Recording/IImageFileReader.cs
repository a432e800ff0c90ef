using System;
using DalneTec.Common.Imaging;

namespace DalneTec.Common.Recording
{
    /// <summary>
    /// The surface shared by the recording readers that <see cref="ImageFileFactory"/> opens.
    /// </summary>
    public interface IImageFileReader : IDisposable
    {
        ImageFileHeader Header { get; }

        ImageFileMetaData MetaData { get; }

        int FrameCount { get; }

        ImageFrame ReadNextFrame();

        void ReadFrame(int frameIndex, ref ImageFrame frame);
    }
}
