using System;
using System.ComponentModel.Composition;

namespace DalneTec.Devices.Api.Level1
{
    /// <summary>
    /// Describes an exported device; MEF hands these values to the host as the export's metadata.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class DeviceMetaDataAttribute : Attribute
    {
        public string DeviceType { get; set; }
        public DeviceLevel1Enumerations.DeviceCategory Category { get; set; }
        public bool IsTransient { get; set; }
        public bool IsRuntimeCreated { get; set; }
    }
}
