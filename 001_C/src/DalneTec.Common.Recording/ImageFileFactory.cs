using System;
using System.IO;

namespace DalneTec.Common.Recording
{
    /// <summary>
    /// Provides method for opening IMG and ERF files
    /// </summary>
    public class ImageFileFactory
    {
        private const ushort ErfCompressedVersion = 9;
        private const ushort ErfUncompressedVersion = 8;

        /// <summary>
        /// Open file in read mode
        /// </summary>
        /// <param name="filePath">Path of the file to open</param>
        /// <returns>A reader for the file, or null if it could not be opened</returns>
        public static IImageFileReader OpenRead(string filePath)
        {
            // The extension includes the leading dot and is compared without regard to case, so
            // ".ERFX" also opens.
            var extension = Path.GetExtension(filePath);
            // Every failure, including an unsupported extension, is logged and turned into null.
            // Callers check for null instead of catching.
            try
            {
                if (".erfx".Equals(extension, StringComparison.InvariantCultureIgnoreCase) ||
                    ".imgx".Equals(extension, StringComparison.InvariantCultureIgnoreCase))
                    return new ErfxReader(filePath);
                if (".erf".Equals(extension, StringComparison.InvariantCultureIgnoreCase))
                    return new LipsErfReader(filePath);
                if (".img".Equals(extension, StringComparison.InvariantCultureIgnoreCase))
                    return new LipsImgReader(filePath);
                throw new NotSupportedException("File format with extension " + extension + " not supported.");
            }
            catch (Exception exception)
            {
                ErrorLogService.Error(typeof(ImageFileFactory), "Exception opening recorded file data", exception, nameof(OpenRead));
                return null;
            }
        }
    }
}
