/*
 * Holds a pair of rate-of-change thresholds, rising and falling, classifies a value against them,
 * and converts them to and from a comma-separated string and a RocAlarm XML element. Unlike
 * AlarmConfiguration, the setters accept any value, so the two thresholds need not be ordered.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using DalneTec.Common.Enumerations;

namespace DalneTec.Common.AoiAlarms
{
    public class RocAlarmConfiguration
    {
        private double _risingAlarmThreshold;
        private double _fallingAlarmThreshold;

        public RocAlarmConfiguration()
            : this(2000, -20)
        {
        }

        public RocAlarmConfiguration(double risingAlarmThreshold, double fallingAlarmThreshold)
        {
            RisingAlarmThreshold = risingAlarmThreshold;
            FallingAlarmThreshold = fallingAlarmThreshold;
        }

        public double RisingAlarmThreshold
        {
            get { return _risingAlarmThreshold; }
            set { _risingAlarmThreshold = value; }
        }

        public double FallingAlarmThreshold
        {
            get { return _fallingAlarmThreshold; }
            set { _fallingAlarmThreshold = value; }
        }

        public override string ToString()
        {
            return RisingAlarmThreshold.ToString(CultureInfo.InvariantCulture) + "," +
                FallingAlarmThreshold.ToString(CultureInfo.InvariantCulture);
        }

        public static AlarmStatus GetAlarmStatus(double value, RocAlarmConfiguration rocAlarmConfig)
        {
            AlarmStatus status = AlarmStatus.Normal;
            if (rocAlarmConfig != null)
            {
                // Both tests are inclusive and the rising test runs first. With the defaults 2000
                // and -20, a value of 2000 gives HighAlarm, -20 gives LowAlarm and 100 gives
                // Normal. If rising were set at or below falling, a value meeting both tests would
                // report HighAlarm. A null config always gives Normal.
                if (value >= rocAlarmConfig.RisingAlarmThreshold)
                {
                    status = AlarmStatus.HighAlarm;
                }
                else if (value <= rocAlarmConfig.FallingAlarmThreshold)
                {
                    status = AlarmStatus.LowAlarm;
                }
            }
            return status;
        }

        public static RocAlarmConfiguration GetAlarmConfigurationFromString(string rocAlarmConfigurationString)
        {
            // Reads the first two comma-separated parts as invariant-culture doubles and ignores
            // any further parts; null or empty input gives the defaults 2000 and -20.
            if (!string.IsNullOrEmpty(rocAlarmConfigurationString))
            {
                string[] parts = rocAlarmConfigurationString.Split(',');
                return new RocAlarmConfiguration(
                    Convert.ToDouble(parts[0], CultureInfo.InvariantCulture),
                    Convert.ToDouble(parts[1], CultureInfo.InvariantCulture));
            }
            return new RocAlarmConfiguration();
        }

        #region Xml Serializers

        public static RocAlarmConfiguration FromXml(XElement alarmRoot)
        {
            try
            {
                if (alarmRoot != null)
                {
                    // The XML names HighAlarm and LowAlarm map to the rising and falling
                    // thresholds. A missing or non-numeric child throws and is caught below, which
                    // returns the defaults.
                    return new RocAlarmConfiguration(
                        (double)alarmRoot.Element("HighAlarm"),
                        (double)alarmRoot.Element("LowAlarm"));
                }
                return new RocAlarmConfiguration();
            }
            catch (Exception e)
            {
                ErrorLogService.Error(typeof(RocAlarmConfiguration), "Error in FromXML", e, "FromXml");
                return new RocAlarmConfiguration();
            }
        }

        public XElement AsXml()
        {
            return new XElement("RocAlarm",
                new XElement("HighAlarm", RisingAlarmThreshold),
                new XElement("LowAlarm", FallingAlarmThreshold));
        }

        #endregion
    }
}
