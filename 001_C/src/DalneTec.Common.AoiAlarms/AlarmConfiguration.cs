/*
 * Holds a four-level threshold band for one AlarmParameter and converts it to and from a
 * comma-separated string and an Alarm XML element. The bands run high alarm above high warning
 * above low warning above low alarm. The constructors store thresholds as given, whereas the
 * public setters keep the strict order. Both parsers fall back to the default band, Max with
 * 4000/3999/0/-20, when input is absent, and FromXml also does so when reading fails.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using DalneTec.Common.Enumerations;

namespace DalneTec.Common.AoiAlarms
{
    public class AlarmConfiguration
    {
        private AlarmParameter _parameter;
        private double _highAlarmThreshold;
        private double _highWarningThreshold;
        private double _lowWarningThreshold;
        private double _lowAlarmThreshold;

        public AlarmConfiguration()
            : this(AlarmParameter.Max, 4000, 3999, 0, -20)
        {
        }

        public AlarmConfiguration(
            AlarmParameter alarmparameter,
            double highAlarmThreshold,
            double highWarningThreshold,
            double lowWarningThreshold,
            double lowAlarmThreshold)
        {
            // Writes the backing fields directly and bypasses the setters' ordering checks, so
            // even unordered values are stored as passed.
            Parameter = alarmparameter;
            _highAlarmThreshold = highAlarmThreshold;
            _highWarningThreshold = highWarningThreshold;
            _lowWarningThreshold = lowWarningThreshold;
            _lowAlarmThreshold = lowAlarmThreshold;
        }

        public AlarmParameter Parameter
        {
            get { return _parameter; }
            set { _parameter = value; }
        }

        public double HighAlarmThreshold
        {
            get { return _highAlarmThreshold; }
            set
            {
                // A value that would break HighAlarm > HighWarning > LowWarning > LowAlarm is
                // dropped silently, so the order of assignment matters. From the default band,
                // moving to 5000/4999/100/50 works if you set HighAlarm, then HighWarning, then
                // LowWarning, then LowAlarm. Setting LowAlarm to 50 first is ignored, because 50
                // is not below the current LowWarning of 0.
                if (value > HighWarningThreshold && value > LowWarningThreshold && value > LowAlarmThreshold)
                {
                    _highAlarmThreshold = value;
                }
            }
        }

        public double HighWarningThreshold
        {
            get { return _highWarningThreshold; }
            set
            {
                // Ties are refused: under the default band, 4000 is not stored because it is not
                // below HighAlarm 4000.
                if (value < HighAlarmThreshold && value > LowWarningThreshold && value > LowAlarmThreshold)
                {
                    _highWarningThreshold = value;
                }
            }
        }

        public double LowWarningThreshold
        {
            get { return _lowWarningThreshold; }
            set
            {
                if (value < HighAlarmThreshold && value < HighWarningThreshold && value > LowAlarmThreshold)
                {
                    _lowWarningThreshold = value;
                }
            }
        }

        public double LowAlarmThreshold
        {
            get { return _lowAlarmThreshold; }
            set
            {
                if (value < HighAlarmThreshold && value < HighWarningThreshold && value < LowWarningThreshold)
                {
                    _lowAlarmThreshold = value;
                }
            }
        }

        public override string ToString()
        {
            // Gives, for example, "Max,4000,3999,0,-20", the layout that
            // GetAlarmConfigurationFromString reads back.
            return Parameter.ToString() + "," +
                HighAlarmThreshold.ToString(CultureInfo.InvariantCulture) + "," +
                HighWarningThreshold.ToString(CultureInfo.InvariantCulture) + "," +
                LowWarningThreshold.ToString(CultureInfo.InvariantCulture) + "," +
                LowAlarmThreshold.ToString(CultureInfo.InvariantCulture);
        }

        public static AlarmConfiguration GetAlarmConfigurationFromString(string alarmConfigurationString)
        {
            if (!string.IsNullOrEmpty(alarmConfigurationString))
            {
                string[] parts = alarmConfigurationString.Split(',');
                if (parts.Length >= 5)
                {
                    return new AlarmConfiguration(
                        (AlarmParameter)Enum.Parse(typeof(AlarmParameter), parts[0]),
                        Convert.ToDouble(parts[1], CultureInfo.InvariantCulture),
                        Convert.ToDouble(parts[2], CultureInfo.InvariantCulture),
                        Convert.ToDouble(parts[3], CultureInfo.InvariantCulture),
                        Convert.ToDouble(parts[4], CultureInfo.InvariantCulture));
                }
            }
            return new AlarmConfiguration();
        }

        #region Xml Serializers

        public static AlarmConfiguration FromXml(XElement alarmRoot)
        {
            try
            {
                if (alarmRoot != null)
                {
                    AlarmParameter parameter = AlarmParameter.Max;
                    AlarmParameter parsedParameter;
                    // A missing Parameter element casts to a null string, which TryParse rejects,
                    // so Max is kept.
                    if (Enum.TryParse((string)alarmRoot.Element("Parameter"), out parsedParameter))
                    {
                        parameter = parsedParameter;
                    }
                    // Each double cast throws on a missing child or non-numeric text and sends
                    // control to the catch, which logs and returns the default band.
                    return new AlarmConfiguration(parameter,
                        (double)alarmRoot.Element("HighAlarm"),
                        (double)alarmRoot.Element("HighWarning"),
                        (double)alarmRoot.Element("LowWarning"),
                        (double)alarmRoot.Element("LowAlarm"));
                }
                return new AlarmConfiguration();
            }
            catch (Exception e)
            {
                ErrorLogService.Error(typeof(AlarmConfiguration), "Error in FromXML", e, "FromXml");
                return new AlarmConfiguration();
            }
        }

        public XElement AsXml()
        {
            return new XElement("Alarm",
                new XElement("Parameter", Parameter.ToString()),
                new XElement("HighAlarm", HighAlarmThreshold),
                new XElement("HighWarning", HighWarningThreshold),
                new XElement("LowWarning", LowWarningThreshold),
                new XElement("LowAlarm", LowAlarmThreshold));
        }

        #endregion
    }
}
