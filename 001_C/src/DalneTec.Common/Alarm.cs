/*
 * Classifies one measured value against the warning and alarm thresholds of a configuration. The
 * first constructor picks the minimum, mean or maximum as the source value according to the
 * configured parameter. Assigning SourceValue recomputes Status, so the configuration must be
 * stored before it.
 */
using System.Linq;

namespace DalneTec.Common
{
    public class Alarm
    {
        private readonly Common.AoiAlarms.AlarmConfiguration _alarmConfig;
        private double _sourceValue;
        private Enumerations.AlarmStatus _alarmStatus;

        public Alarm(Common.AoiAlarms.AlarmConfiguration alarmConfig, double minValue, double meanValue, double maxValue)
        {
            _alarmConfig = alarmConfig;

            // Maximum is the fallback for any parameter other than Mean or Min.
            SourceValue = maxValue;
            if(_alarmConfig.Parameter == DalneTec.Common.Enumerations.AlarmParameter.Mean)
            {
                SourceValue = meanValue;
            }
            else if(_alarmConfig.Parameter == DalneTec.Common.Enumerations.AlarmParameter.Min)
            {
                SourceValue = minValue;
            }
        }

        public Alarm(Common.AoiAlarms.AlarmConfiguration alarmConfig, double sourceValue)
        {
            _alarmConfig = alarmConfig;
            SourceValue = sourceValue;
        }

        public Enumerations.AlarmParameter Parameter
        {
            get
            {
                return _alarmConfig.Parameter;
            }
        }

        public Enumerations.AlarmStatus Status
        {
            get
            {
                return _alarmStatus;
            }
        }

        public double SourceValue
        {
            get 
            { 
                return _sourceValue; 
            } 
            private set 
            { 
                _sourceValue = value;

                // Without a configuration, the status keeps its default value.
                if (_alarmConfig == null)
                    return;

                // Thresholds are checked from the top down: high thresholds are inclusive and low
                // ones exclusive. With alarm 100, warning 80, low warning 20 and low alarm 10, a
                // value of 100 is HighAlarm, 20 is LowWarning and 10 is LowAlarm.
                if (_sourceValue >= _alarmConfig.HighAlarmThreshold)
                {
                    _alarmStatus = Enumerations.AlarmStatus.HighAlarm;
                }
                else if (_sourceValue >= _alarmConfig.HighWarningThreshold)
                {
                    _alarmStatus = Enumerations.AlarmStatus.HighWarning;
                }
                else if (_sourceValue > _alarmConfig.LowWarningThreshold)
                {
                    _alarmStatus = Enumerations.AlarmStatus.Normal;
                }
                else if (_sourceValue > _alarmConfig.LowAlarmThreshold)
                {
                    _alarmStatus = Enumerations.AlarmStatus.LowWarning;
                }
                else
                {
                    _alarmStatus = Enumerations.AlarmStatus.LowAlarm;
                }
            }
        }
    }
}
