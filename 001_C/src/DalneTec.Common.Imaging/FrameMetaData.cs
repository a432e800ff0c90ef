/*
 * Carries the values that go with one frame's pixels: frame size and data type, the temperature
 * look-up table, frame min, max and mean with their pixel indexes, alarm and rate-of-change state,
 * palette range and the camera's own emissivity and background settings. A new instance gets a
 * freshly built Alarm. The copy constructor takes every value from another instance instead.
 */
using DalneTec.Common.AoiAlarms;
using DalneTec.Common.Enumerations;

namespace DalneTec.Common.Imaging
{
    public class FrameMetaData
    {
        /// <summary>
        /// Sets a value indicating what this frame contains brightness or temperature data
        /// </summary>
        public FrameDataType FrameDataType { get; set; } = FrameDataType.Brightness;

        public FrameMetaData()
        {
            this.Alarm = new Alarm(new AlarmConfiguration(), 2000);
        }

        /// <summary>
        /// Copies field by field and does not chain to the parameterless constructor, so Alarm
        /// comes from the source instead of being built anew. FrameLUT is a class, so source and
        /// copy share one TemperatureLUT.
        /// </summary>
        public FrameMetaData(FrameMetaData other)
        {
            this.CameraMaxTempC = other.CameraMaxTempC;
            this.CameraMinTempC = other.CameraMinTempC;
            this.FrameHeight = other.FrameHeight;
            this.FrameWidth = other.FrameWidth;
            this.FrameDataType = other.FrameDataType;
            this.FrameLUT = other.FrameLUT;
            Emissivity = other.Emissivity;
            BgTempC = other.BgTempC;
            this.MaxTempC = other.MaxTempC;
            this.MaxIndex = other.MaxIndex;
            this.MinTempC = other.MinTempC;
            this.MinIndex = other.MinIndex;
            this.MeanTempC = other.MeanTempC;
            this.Alarm = other.Alarm;
            this.RocTemperatureCpS = other.RocTemperatureCpS;
            this.RocAlarmStatus = other.RocAlarmStatus;
            this.AutoPaletteMinC = other.AutoPaletteMinC;
            this.AutoPaletteMaxC = other.AutoPaletteMaxC;
            this.ROILevelTemperatureAbove = other.ROILevelTemperatureAbove;
            this.ROILevelTemperatureBelow = other.ROILevelTemperatureBelow;
            // Blk Radiation Correcion properties
            this.OnCameraBgMode = other.OnCameraBgMode;
            this.OnCameraEmissivity = other.OnCameraEmissivity;
            this.OnCameraBgTemperatureC = other.OnCameraBgTemperatureC;
        }

        public float CameraMaxTempC { get; set; }
        public float CameraMinTempC { get; set; }

        public int FrameHeight { get; set; }

        public int FrameWidth { get; set; }

        /// <summary>
        /// Every frame copied from this one holds the same table, so a cache update through one is
        /// seen by all of them.
        /// </summary>
        public TemperatureLUT FrameLUT { get; set; }

        public float MaxTempC { get; set; }

        public int MaxIndex { get; set; }

        public float MinTempC { get; set; }

        public int MinIndex { get; set; }

        public float MeanTempC { get; set; }

        public Alarm Alarm { get; set; }

        public double Emissivity { get; set; }
        public float BgTempC { get; set; }

        public float RocTemperatureCpS { get; set; }
        public AlarmStatus RocAlarmStatus { get; set; }
        public float AutoPaletteMinC { get; set; }
        public float AutoPaletteMaxC { get; set; }

        public float ROILevelTemperatureAbove { get; set; }
        public float ROILevelTemperatureBelow { get; set; }

        public double OnCameraEmissivity { get; set; }

        public double OnCameraBgTemperatureC { get; set; }

        public BackgroundMode OnCameraBgMode { get; set; }

    }
}
