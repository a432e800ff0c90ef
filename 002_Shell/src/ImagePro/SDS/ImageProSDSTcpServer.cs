/*
 * Answers comma-separated text commands that arrive on a socket for slag detection devices. It
 * reads and writes values in the tag store and in the slag settings, which are held serialized in
 * application settings. ProcessCommand splits each command and calls SetParameterValue to fill the
 * three parameter fields with the target device name and up to two arguments, then dispatches on
 * the first token. Commands it does not recognise, and commands for which no camera device is
 * resolved, go unchanged to the base server. For commands handled here, the finally block sends
 * one reply carrying the command token, a result string and a 1 or 0 success flag.
 */
using CommonServiceLocator;
using DalneTec.Common;
using DalneTec.Common.DeviceInformation;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Settings;
using DalneTec.Common.Settings.SlagDetection;
using DalneTec.Common.TemperatureProcessing;
using DalneTec.Devices.Api.Level2;
using DalneTec.Tags;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace ImagePro
{
    public class ImageProSDSTcpServer : ImageProTcpServer
    {
        /// <summary>
        /// Prefix for the five user data tags; SU and GU append a digit from 1 to 5, giving names
        /// such as UserDataTag3.
        /// </summary>
        private const string UserDataTagName = "UserDataTag";

        /// <summary>
        /// Per-command state: the resolved device name and the two arguments after it. All three
        /// are cleared at the start of each ProcessCommand and filled by SetParameterValue before
        /// any command branch reads them.
        /// </summary>
        private string _parameter1; //Device Name
        private string _parameter2; //Parameter2
        private string _parameter3; //Parameter3

        public ImageProSDSTcpServer()
        {
        }

        /// <summary>
        /// Each branch sets result and success, then leaves by break or return. Because the returns
        /// sit inside the try, the finally block still runs and sends the reply, so an early return
        /// with success still false produces a failure reply rather than silence. Only the branches
        /// that hand off to base.ProcessCommand set commandTrapped, which suppresses this method's
        /// own reply.
        /// </summary>
        protected override void ProcessCommand(string command, Socket handler)
        {
            SlagSettings slagSettings = null;
            // Token 0 is the command code. The remaining tokens are either a device name plus
            // arguments or, in the older form, arguments only; SetParameterValue tells the two
            // apart.
            var rawCommand = command.Split(',');
            _parameter1 = string.Empty;
            _parameter2 = string.Empty;
            _parameter3 = string.Empty;
            if (rawCommand is not null)
            {
                SetParameterValue(rawCommand);
            }

            string result = null;
            var success = false;
            var commandTrapped = false;
            try
            {
                // An empty _parameter1 means no SDS device was resolved, which includes the VER
                // command that SetParameterValue skips, so the command goes to the base server.
                if (!string.IsNullOrEmpty(_parameter1))
                {
                    // A device that is missing or is not a CameraBase falls through to the base
                    // server further down.
                    var connectedDevice = _deviceService.GetDevice(_parameter1) as CameraBase;
                    // SDS values are tagged under the device name with a -SDS suffix, for example
                    // Cam1-SDS. The connection status read by GPV uses the plain name instead.
                    var deviceName = $"{_parameter1}" + "-SDS";
                    if (connectedDevice != null)
                    {
                        // User Defined SET AND GET
                        if (rawCommand[0].StartsWith("SU"))
                        {
                            // The third character of the code is read as a digit, so SU3 gives 3.
                            // Any non-digit character gives a value below 0 or above 9, and the
                            // range check below rejects it.
                            var userDataTagNumber = rawCommand[0][2] - '0';
                            if (userDataTagNumber <= 0 || userDataTagNumber > 5)
                            {
                                return;
                            }

                            var userDataTagName = UserDataTagName + $"{userDataTagNumber}";
                            // Example: SU3,Cam1,42 stores 42 in Cam1-SDS/UserDataTag3. A value
                            // that is not a whole number leaves success false, and a failure reply
                            // is sent.
                            if (int.TryParse(_parameter2, out var userValue))
                            {
                                _tagStore.UpdateTag(new TagId(deviceName, userDataTagName), userValue);
                                success = true;
                            }
                            return;
                        }
                        if (rawCommand[0].StartsWith("GU"))
                        {
                            var userDataTagNumber = rawCommand[0][2] - '0';
                            if (userDataTagNumber <= 0 || userDataTagNumber > 5)
                            {
                                return;
                            }

                            var userDataTagName = UserDataTagName + $"{userDataTagNumber}";
                            // The user tag is read back as a double, so the reply is the double's
                            // ToString text.
                            var userValue = _tagStore.ReadTagValue<double>(new TagId(deviceName, userDataTagName));
                            success = true;
                            result = userValue.ToString();
                            return;
                        }

                        switch (rawCommand[0])
                        {
                            // GET TAP TEMPERATURE
                            case "GTT":
                                // When the camera is not connected, success stays false and a
                                // failure reply with no result is sent.
                                if (connectedDevice.IsConnected)
                                {
                                    // Get user defined settings 
                                    var temperatureUnit = ServiceLocator.
                                        Current.GetInstance<SettingsBase>().DisplaySettings.TemperatureUnits;

                                    // The stored tap temperature is treated as Celsius, rounded to
                                    // two decimals (1550.456 becomes 1550.46) and then converted
                                    // to the display unit taken from the settings.
                                    result = TemperatureConverter.ConvertValue(
                                            Math.Round(_tagStore.ReadTagValue<double>(new TagId(deviceName, "TapTemperature")), 2), TemperatureUnits.Celsius,
                                            temperatureUnit, false).ToString();

                                    success = true;
                                }

                                break;

                            // SET TAP TEMPERATURE
                            case "STT":
                                slagSettings =
                                    SlagSettings.FromString(_settings.ApplicationSettings
                                        .GetSetting(SlagSettings.SettingsName).Value);
                                // Only whole numbers parse, so STT,1550.5 stores nothing and gets
                                // a failure reply. A parsed value is stored as a TimedDouble
                                // stamped with the local time.
                                if (int.TryParse(_parameter2, out var tapTemperature))
                                {
                                    _tagStore.UpdateTag(new TagId(deviceName, "TapTemperature"), new TimedDouble(tapTemperature, DateTime.Now, true));
                                    success = true;
                                }

                                break;
                            // GET APPARENT STEEL TEMPERATURE
                            case "GT1":
                                slagSettings =
                                    SlagSettings.FromString(_settings.ApplicationSettings
                                        .GetSetting(SlagSettings.SettingsName).Value);
                                // GT1 and GT2 return configured range start values from the
                                // settings, not live measurements, and they do not require the
                                // camera to be connected.
                                result = slagSettings.DetectionSettings.ApparentSteelTempRangeStart.ToString();
                                success = true;
                                break;
                            // GET APPARENT SLAG TEMPERATURE
                            case "GT2":
                                slagSettings =
                                    SlagSettings.FromString(_settings.ApplicationSettings
                                        .GetSetting(SlagSettings.SettingsName).Value);
                                result = slagSettings.DetectionSettings.ApparentSlagTempRangeStart.ToString();
                                success = true;
                                break;
                            // SET APPARENT STEEL TEMPERATURE
                            case "ST1":
                                slagSettings =
                                    SlagSettings.FromString(_settings.ApplicationSettings
                                        .GetSetting(SlagSettings.SettingsName).Value);
                                // The whole-number argument becomes the range start exactly as
                                // given. A non-integer argument leaves the settings unchanged and
                                // gets a failure reply.
                                if (int.TryParse(_parameter2, out var apparentSteelTemperature))
                                {
                                    var temperatureCorrection = connectedDevice.TemperatureCorrection;
                                    // Every settings write in this method follows the same
                                    // pattern: deserialize SlagSettings, change fields, serialize
                                    // with AsString and store the result under
                                    // SlagSettings.SettingsName.
                                    slagSettings.DetectionSettings.ApparentSteelTempRangeStart = apparentSteelTemperature;
                                    _settings.ApplicationSettings.UpdateSetting(new
                                        SimpleConfiguration(SlagSettings.SettingsName, slagSettings.AsString()));
                                    // Assigning the property to itself runs its setter again with
                                    // the same object, so whatever the setter does on assignment
                                    // happens after the update; the same line follows each
                                    // settings write below.
                                    _settings.ApplicationSettings = _settings.ApplicationSettings;
                                    success = true;
                                }

                                break;
                            // SET APPARENT SLAG TEMPERATURE
                            case "ST2":
                                slagSettings =
                                    SlagSettings.FromString(_settings.ApplicationSettings
                                        .GetSetting(SlagSettings.SettingsName).Value);
                                if (int.TryParse(_parameter2, out var apparentSlagTemperature))
                                {
                                    var temperatureCorrection = connectedDevice.TemperatureCorrection;
                                    slagSettings.DetectionSettings.ApparentSlagTempRangeStart = apparentSlagTemperature;
                                    _settings.ApplicationSettings.UpdateSetting(new
                                        SimpleConfiguration(SlagSettings.SettingsName, slagSettings.AsString()));
                                    _settings.ApplicationSettings = _settings.ApplicationSettings;
                                    success = true;
                                }

                                break;
                            // GET ALARM-THRESHOLD
                            case "GAT":
                                // The side selector is required, so GAT with no argument gets a
                                // failure reply.
                                if (rawCommand.Length < 2)
                                {
                                    return;
                                }

                                slagSettings =
                                    SlagSettings.FromString(_settings.ApplicationSettings
                                        .GetSetting(SlagSettings.SettingsName).Value);
                                // Selector 0 returns AlarmThresholdForSlag when IsSlagAlarm is
                                // set, and otherwise 100 minus AlarmThresholdForSteel; selector 1
                                // returns the mirror values. Example: with IsSlagAlarm false and
                                // AlarmThresholdForSteel 70, selector 0 gives 30% and selector 1
                                // gives 70%.
                                if (_parameter2 == "0")
                                {
                                    result = slagSettings.DetectionSettings.IsSlagAlarm
                                        ? $"{slagSettings.DetectionSettings.AlarmThresholdForSlag}%"
                                        : $"{100 - slagSettings.DetectionSettings.AlarmThresholdForSteel}%";
                                }
                                else if (_parameter2 == "1")
                                {
                                    result = slagSettings.DetectionSettings.IsSlagAlarm
                                        ? $"{100 - slagSettings.DetectionSettings.AlarmThresholdForSlag}%"
                                        : $"{slagSettings.DetectionSettings.AlarmThresholdForSteel}%";
                                }

                                // Any selector other than 0 or 1 leaves result null, which ends in
                                // a failure reply.
                                if (string.IsNullOrEmpty(result))
                                {
                                    return;
                                }

                                success = true;
                                break;
                            // SET ALARM-THRESHOLD
                            case "SAT":
                                slagSettings =
                                    SlagSettings.FromString(_settings.ApplicationSettings
                                        .GetSetting(SlagSettings.SettingsName).Value);
                                // Needs a selector and a whole-number threshold, for example
                                // SAT,1,70 in the older form or SAT,Cam1,1,70 with a device name.
                                if (rawCommand.Length < 3 || !int.TryParse(_parameter3, out var thresholdAlarm))
                                {
                                    return;
                                }

                                // This is the inverse of GAT: the value goes straight into the
                                // field that matches the selector, or is stored as 100 minus the
                                // value on the other field. Example: with IsSlagAlarm false,
                                // SAT,0,30 stores 70 in AlarmThresholdForSteel, and GAT,0 then
                                // reports 30%.
                                if (_parameter2 == "0")
                                {
                                    if (slagSettings.DetectionSettings.IsSlagAlarm)
                                    {
                                        slagSettings.DetectionSettings.AlarmThresholdForSlag = thresholdAlarm;
                                    }
                                    else
                                    {
                                        slagSettings.DetectionSettings.AlarmThresholdForSteel = 100 - thresholdAlarm;
                                    }
                                }
                                else if (_parameter2 == "1")
                                {
                                    if (slagSettings.DetectionSettings.IsSlagAlarm)
                                    {
                                        slagSettings.DetectionSettings.AlarmThresholdForSlag = 100 - thresholdAlarm;
                                    }
                                    else
                                    {
                                        slagSettings.DetectionSettings.AlarmThresholdForSteel = thresholdAlarm;
                                    }
                                }
                                else
                                {
                                    // A selector other than 0 or 1 gets a failure reply, and
                                    // nothing is saved.
                                    return;
                                }

                                _settings.ApplicationSettings.UpdateSetting(new
                                    SimpleConfiguration(SlagSettings.SettingsName, slagSettings.AsString()));
                                _settings.ApplicationSettings = _settings.ApplicationSettings;
                                success = true;
                                break;
                            // GET STEEL / SLAG PERCENTAGE
                            case "GSS":
                                if (!connectedDevice.IsConnected)
                                {
                                    return;
                                }
                                var steelPercentage = _tagStore.ReadTagValue<float>(new TagId(deviceName, "TotalSteelPercentage"));
                                var slagPercentage = _tagStore.ReadTagValue<float>(new TagId(deviceName, "TotalSlagPercentage"));
                                success = true;

                                // Both totals are read as floats and formatted with no decimals in
                                // the invariant culture, so 62.6 and 37.4 give 63,37.
                                result = FormattableString.Invariant($"{steelPercentage:N0}{','}{slagPercentage:N0}");
                                break;
                            // GET ALARM STATUS
                            case "GAS":
                                if (!connectedDevice.IsConnected)
                                {
                                    return;
                                }

                                var alarm = _tagStore.ReadTagValue<bool>(new TagId(deviceName, "AlarmStatus"));
                                result = alarm ? "1" : "0";
                                success = true;

                                break;
                            // GET TAP NUMBER
                            case "GTN":
                                // Unlike GSS and GAS, the tap number is read without checking the
                                // connection.
                                int tapNumber = _tagStore.ReadTagValue<int>(new TagId(deviceName, "TapNumber"));
                                result = tapNumber.ToString();
                                success = true;
                                break;
                            // SET TAP NUMBER
                            case "STN":
                                // A missing or non-integer tap number changes nothing and gets a
                                // failure reply.
                                if (!int.TryParse(_parameter2, out var setTapNumber))
                                {
                                    return;
                                }

                                slagSettings =
                                    SlagSettings.FromString(_settings.ApplicationSettings
                                        .GetSetting(SlagSettings.SettingsName).Value);
                                _tagStore.UpdateTag(new TagId(deviceName, "TapNumber"),setTapNumber);
                                // The new number goes both to the live TapNumber tag and, as
                                // DefaultTapNumber, into the saved recording settings.
                                slagSettings.RecordingSettings.DefaultTapNumber = setTapNumber;
                                _settings.ApplicationSettings.UpdateSetting(new
                                    SimpleConfiguration(SlagSettings.SettingsName, slagSettings.AsString()));
                                _settings.ApplicationSettings = _settings.ApplicationSettings;
                                success = true;
                                break;
                            // ENABLE AUTO TAP
                            case "EAD":
                                slagSettings =
                                    SlagSettings.FromString(_settings.ApplicationSettings
                                        .GetSetting(SlagSettings.SettingsName).Value);
                                // Enabling also switches tap detection back on. A tap end
                                // condition of NoCondition is replaced by Blinker, while any other
                                // existing condition is kept.
                                slagSettings.DetectionSettings.IsAutoTap = true;
                                slagSettings.DetectionSettings.IsTapDetectionOff = false;
                                if (slagSettings.DetectionSettings.TapEndCondition == TapEndConditions.NoCondition)
                                {
                                    slagSettings.DetectionSettings.TapEndCondition = TapEndConditions.Blinker;
                                }

                                _settings.ApplicationSettings.UpdateSetting(new
                                    SimpleConfiguration(SlagSettings.SettingsName, slagSettings.AsString()));
                                _settings.ApplicationSettings = _settings.ApplicationSettings;
                                success = true;
                                break;
                            //DISABLE AUTO TAP
                            case "DAD":
                                slagSettings =
                                    SlagSettings.FromString(_settings.ApplicationSettings
                                        .GetSetting(SlagSettings.SettingsName).Value);
                                // Disabling only sets IsTapDetectionOff; IsAutoTap and
                                // TapEndCondition keep their values.
                                slagSettings.DetectionSettings.IsTapDetectionOff = true;
                                _settings.ApplicationSettings.UpdateSetting(new
                                    SimpleConfiguration(SlagSettings.SettingsName, slagSettings.AsString()));
                                _settings.ApplicationSettings = _settings.ApplicationSettings;
                                success = true;
                                break;
                            // LOAD SETTINGS FROM FLOWSCAN
                            case "LSF":
                                if (string.IsNullOrWhiteSpace(_parameter2))
                                    return;

                                slagSettings = SlagSettings.FromString(_settings.ApplicationSettings.GetSetting(SlagSettings.SettingsName).Value);
                                // The argument names a saved user-defined set. The first entry
                                // whose SettingName matches exactly replaces the whole slag
                                // settings. An empty name or no match gets a failure reply and
                                // changes nothing.
                                var readSlagUserDefinedSettings = _settings.SlagUserDefinedConfiguration.SlagUserDefinedSettingsCollection
                                    .FirstOrDefault(x => x.SettingName == _parameter2);
                                if (readSlagUserDefinedSettings is null)
                                    return;

                                slagSettings = readSlagUserDefinedSettings.SlagSettings;
                                _settings.ApplicationSettings.UpdateSetting(new SimpleConfiguration(SlagSettings.SettingsName, slagSettings.AsString()));
                                _settings.ApplicationSettings = _settings.ApplicationSettings;
                                success = true;
                                break;
                            // GET PERCENTAGE VALUE
                            case "GPV":
                                {
                                    if (!connectedDevice.IsConnected)
                                    {
                                        return;
                                    }

                                    // Only an absent argument or 1 is accepted; GPV,2 or any other
                                    // value gets a failure reply.
                                    if ((rawCommand.Length >= 2 && string.IsNullOrWhiteSpace(_parameter1)) ||
                                        (!string.IsNullOrWhiteSpace(_parameter2) && _parameter2 != "1"))
                                    {
                                        result = null;
                                        success = false;
                                        return;
                                    }

                                    var steelPercent =
                                       _tagStore.ReadTagValue<double>(new TagId(deviceName, "SteelPercentage"));
                                    var slagPercent =
                                        _tagStore.ReadTagValue<double>(new TagId(deviceName, "SlagPercentage"));
                                    var alarmStatus = _tagStore.ReadTagValue<bool>(new TagId(deviceName, "AlarmStatus")) ? "1" : "0";
                                    var steelSlagPercentage = _tagStore.ReadTagValue<float>(new TagId(deviceName, "TotalSlagPercentage"));
                                    var tapNo = _tagStore.ReadTagValue<int>(new TagId(deviceName, "TapNumber"));
                                    var tapStatus = _tagStore.ReadTagValue<bool>(new TagId(deviceName, "IsTapInProgress")) ? "1" : "0";
                                    // Connection status is read from the IsConnected tag under the
                                    // device's own name, not the -SDS name used for the other
                                    // values.
                                    var connectionStatus = _tagStore.ReadTagValue<bool>(new TagId(_parameter1, "IsConnected")) ? "1" : "0";
                                    success = true;

                                    // The reply has seven comma-separated fields: steel and slag
                                    // percentage, alarm flag, total slag percentage with two
                                    // decimals, tap number, tap-in-progress flag and connection
                                    // flag. Example: 62.46, 37.54, no alarm, 37.5, tap 12 in
                                    // progress and connected give 62,38,0,37.50,12,1,1.
                                    result = FormattableString.Invariant($"{steelPercent:N0}{','}{slagPercent:N0}{','}{alarmStatus}{','}{steelSlagPercentage:N2}{','}{tapNo}{','}{tapStatus}{','}{connectionStatus}");

                                    // Argument 1 asks for one decimal on the first two fields, so
                                    // the example above becomes 62.5,37.5,0,37.50,12,1,1.
                                    if (rawCommand.Length >= 2 && _parameter2 == "1")
                                    {
                                        result = FormattableString.Invariant($"{steelPercent:N1}{','}{slagPercent:N1}{','}{alarmStatus}{','}{steelSlagPercentage:N2}{','}{tapNo}{','}{ tapStatus}{','}{connectionStatus}");

                                    }
                                    return;
                                }
                            // Unknown codes go to the base server with the original unsplit
                            // command. commandTrapped stops the finally block from sending a
                            // second reply from here.
                            default:
                                commandTrapped = true;
                                base.ProcessCommand(command, handler);
                                break;
                        }
                    }
                    else
                    {
                        // A name that resolves to no CameraBase device is likewise left to the
                        // base server.
                        commandTrapped = true;
                        base.ProcessCommand(command, handler);
                    }
                }
                else
                {
                    commandTrapped = true;
                    base.ProcessCommand(command, handler);
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown in the branches is logged and turned into a failure reply
                // with no result.
                success = false;
                result = null;
                ErrorLogService.Error(GetType(),
                    "Process Command Exception ", ex, "ProcessCommand");
            }
            finally
            {
                // The reply echoes token 0 as the command code and maps success to 1 or 0.
                if (!commandTrapped)
                {
                    Send(handler, result, rawCommand[0], success ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// Returns true only when the list is non-null, the name is non-empty and some device has
        /// exactly that name.
        /// </summary>
        private bool ValidateDevice(List<DeviceInformation> connectedDevices, string deviceName)
        {
            var isValidDevice = false;
            if (connectedDevices is not null && !string.IsNullOrEmpty(deviceName))
            {
                isValidDevice = connectedDevices.Any(x => x.Name == deviceName);
            }
            return isValidDevice;
        }

        private void SetParameterValue(string[] commandString)
        {
            // VER leaves all parameters empty, so ProcessCommand hands it to the base server.
            if (commandString[0] == "VER")
            {
                return;
            }
            // Only devices whose SubType parses as an SDSSupportedDevices value count as SDS
            // devices; Enum.TryParse also accepts a numeric string here.
            var sdsSubTypes = _deviceService.GetDevicesInformation().Where(x =>
                Enum.TryParse<SDSSupportedDevices>(x.SubType, out var sdsSupport)).ToList();
            //At least two parameters mean first parameter is the device name, read it.
            if (commandString.Length>1 && ValidateDevice(sdsSubTypes, commandString[1]))
            {
                // Device form, for example STT,Cam1,1550: token 1 is the device, and tokens 2 and
                // 3 become the arguments.
                _parameter1 = commandString[1];
            }
            else //This is Deprecated. We're keeping it for the time being to support the old commands.
            {
                // With no SDS devices the name stays empty, and ProcessCommand forwards the
                // command to the base server.
                if (sdsSubTypes.Count == 0)
                {
                    return;
                }

                // Older form, for example STT,1550: when token 1 is not an SDS device name, the
                // first SDS device is used and tokens 1 and 2 become the arguments. A first
                // argument that equals a device name is read as the device instead.
                _parameter1 = sdsSubTypes.Select(x => x.Name).First();
                if (commandString.Length > 1)
                {
                    _parameter2 = commandString[1];
                }

                if (commandString.Length > 2)
                {
                    _parameter3 = commandString[2];
                }
                return;
            }

            // We join the actual command string from the third index. So the offset is just 2.
            if (commandString.Length > 2)
            {
                // In the device form the arguments sit one token further along than in the older
                // form, so tokens 2 and 3 fill the same fields.
                _parameter2 = commandString[2];
            }

            if (commandString.Length > 3)
            {
                _parameter3 = commandString[3];
            }


        }
    }
}
