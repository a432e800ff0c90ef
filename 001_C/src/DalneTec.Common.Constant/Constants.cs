using System;
using System.Drawing;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Roi;

namespace DalneTec.Common.Constant  //aka Top Level shared artifacts
{
    /// <summary>
    /// Shared names, file-name formats and default values; other code compares against or builds
    /// paths from these exact strings, so changing a value changes what is written and what is
    /// recognised.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Tags used for streaming supporting image acquisition, movies, and event only assets  
        /// </summary>
        public const string Underscore = "_";
        /// <summary>
        /// Separators used when building tag and file names; SDSTagPostfix below also starts with a
        /// hyphen.
        /// </summary>
        public const string Hyphen = "-";
        /// <summary>
        /// No colons or slashes, so the result is valid in a Windows file name. Zero-padded,
        /// year-first fields make such names sort in time order.
        /// </summary>
        public const string DateTimeFileFormat = "yyyy-MM-dd_HH-mm-ss";
        /// <summary>
        /// Six 'f' digits give microseconds. Date and time are joined by a hyphen here but by an
        /// underscore in DateTimeFileFormat, so a name written with one format will not parse with
        /// the other.
        /// </summary>
        public const string DateMilliSecFileFormat = "yyyy-MM-dd-HH-mm-ss-ffffff";
        /// <summary>
        /// Folder or tag name matched as literal text, including case.
        /// </summary>
        public const string Archive = "Archive";


        /// <summary>
        /// Date format used for exported file names
        /// </summary>
        public const string DateTimeExportFileFormat = "yyyy-MM-dd";

        /// <summary>
        /// Number of entries in a brightness to temperature look up table
        /// </summary>
        public const int B2TLUT_SIZE = 65536;

        /// <summary>
        /// Root path for our common data
        /// </summary>
        public static readonly string SolutionRootPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\DalneTec\\";

        /// <summary>
        /// Default File name for locally stored reference images (imgx format)
        /// </summary>
        public const string DefaultReferenceImageFileName = "CurrentReferenceImage";

        /// <summary>
        /// Standard Extensions used to identify compressed LIPS image compatible file construction.
        /// "Image" used here to refer to all supporting types acceptable in the Solutions Player at
        /// at the time of publication.
        /// </summary>
        public static readonly string[] Extensions = { ".erfx", ".erf", ".imgx", ".img" };


        /// <summary>
        /// The size of Slag Info received from Reactive
        /// </summary>
        public const int SLAG_INFO_BYTE_SIZE = 55;

        /// <summary>
        /// The tag used for Imgx file format retresentation by extension. Note that this simply 
        /// describes albeit an old methodology, the imgx image file format used by LIPS applicatoins
        /// to represent LIPS image formats. 
        /// </summary>
        public const string ImgxExt = ".imgx";

        /// <summary>
        /// The legacy Lips image file extension used during the last epoch of LIPS LL and GLS camera/EUT 
        /// </summary>
        public const string LipsImgExt = ".img";
        /// <summary>
        /// The legacy LIpsr or Lips Reader extension for the actual Lips App and Lips image files for Large Layer and Glass
        /// Layer LIPS EUT.  
        /// </summary>
        public const string LipsErfExt = ".erf";

        /// <summary>
        /// Full Original Compressed image file format holding data mosaic of a LIPS Image
        /// </summary>
        public const string ErfxExt = ".erfx";


        /// <summary>
        ///  Roi Configuration file. The RoiConfiguration Object including RoiSets and UI Configurations such as layout
        /// and Colorsets are saved. This fills in for its earlier Schema Memory File owing to it incompatability with
        /// WPF in 64 bit OS.
        /// </summary>
        public const string RoiConfigExt = ".landroi";

        /// <summary>
        /// Tags used for streaming supporting image acquisition, movies, and event only assets (prefix support) used during a session.
        /// </summary>
        public const string TagPrefixApplication = "Application";
        /// <summary>
        /// Prefixes that group session tags; TagPrefixUserData and SDSUserDataTagName hold the same
        /// text but are separate constants, so editing one does not update the other.
        /// </summary>
        public const string TagPrefixTriggers = "Triggers";
        public const string TagPrefixUserData = "UserData";
        public const string TagPrefixProcessControl = "Process";    
        public const string SDSUserDataTagName = "UserData";
        public const string SDSTapNumberTagName = "TapNumber";
        /// <summary>
        /// Differs from DefaultPlayerDeviceName ("Player"), which is used only before the solution
        /// has started up.
        /// </summary>
        public const string SDS_PLAYER_NAME = "SDSPlayer";
        public const string SDSTagPostfix = "-SDS";
        public const string SDSLiveViewPrefix = "SDS";

        /// <summary>
        /// Default Glass Layer Ski Values stored for LIFO convenience. [Definitions are found in LIPS Cam SignalProcessor.hpp]
        /// </summary>
        public const double DEF_STEEL_EMIS_ON_SLAG = 0.35;          
        /// <summary>
        /// Emissivity defaults depend only on the material (steel 0.35, slag 0.85), whatever
        /// surface it sits on.
        /// </summary>
        public const double DEF_SLAG_EMIS_ON_SLAG = 0.85;            
        public const double DEF_STEEL_EMIS_ON_STEEL = 0.35;
        public const double DEF_SLAG_EMIS_ON_STEEL = 0.85;
        /// <summary>
        /// Non-emissivity defaults: 0.89 for every pairing except slag on steel, which is 0.87.
        /// </summary>
        public const double DEF_STEEL_ON_SLAG = 0.89;
        public const double DEF_SLAG_ON_SLAG = 0.89;
        public const double DEF_STEEL_ON_STEEL = 0.89;
        public const double DEF_SLAG_ON_STEEL = 0.87;

        /// <summary>
        /// History Imaging For Glass
        /// </summary>
        public const string GlassHistoryImagesSubFolderName = "Glass";
        /// <summary>
        /// Exact text, including the upper case and the space, so any comparison against it must
        /// match both.
        /// </summary>
        public const string GlassSegmentationTraditionalModel = "TRADITIONAL MODEL";


        /// <summary>
        /// Radius in pixels of ellipse around sampling point
        /// </summary>
        public const float ELLIPSE_RADIUS = 6.0f;

        /// <summary>
        /// Used to identify the current running Shell/Application/Camera Operating environment.
        /// </summary>
        public const string VirtualDeviceIdentity = "FileBasedDevice";


        /// <summary>
        /// Max number of views in a player canvas
        /// </summary>
        public const int MAX_PLAYER_VIEWS = 4;

        /// <summary>
        /// Max number of devices in the player
        /// </summary>
        public const int MAX_PLAYER_DEVICES = 5;


        /// <summary>
        /// The default Sds player name if the SDS initialization has been asked for before the solution has started up.
        /// </summary>
        public const string DefaultPlayerDeviceName = "Player";
    }
}
