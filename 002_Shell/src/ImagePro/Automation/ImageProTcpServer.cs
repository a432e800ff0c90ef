/*
 * Answers comma-separated text commands that arrive over TCP for the cameras known to
 * DeviceService. The first field is the command code, the second a device name and the third an
 * optional value. VER is answered before any device lookup. Every other command needs a device
 * name, a non-empty device list and a device that resolves to a CameraBase. Most commands read or
 * write per-device tags in _tagStore, keyed by the device name and a CameraBase property name, and
 * convert temperatures from Celsius or deci-Kelvin into the display unit. Each reply goes through
 * Send with the command code and a Success or Fail status.
 */
using CommonServiceLocator;
using DalneTec.Common;
using DalneTec.Common.DeviceInformation;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Imaging;
using DalneTec.Common.Roi;
using DalneTec.Common.TemperatureProcessing;
using DalneTec.Devices.Api;
using DalneTec.Devices.Api.Level2;
using DalneTec.Processors;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace ImagePro;

public partial class ImageProTcpServer : TcpProcessor
{
    protected DeviceService _deviceService;

    public ImageProTcpServer()
    {
        // Resolved before the listener starts, so commands handled by the listener find the
        // service already set.
        _deviceService = ServiceLocator.Current.GetInstance<DeviceService>();
        StartListeningTask();
    }

    protected override void ProcessCommand(string command, Socket handler)
    {
        // Example: "SIE,Cam1,0.95" splits into code "SIE", device "Cam1" and value "0.95". Missing
        // fields leave device and valueSent empty. A value that itself contains commas is split
        // into extra fields, which SIF rejects by requiring exactly three.
        var commandLine = command.Split(',');
        var device = string.Empty;
        var valueSent = string.Empty;

        if (commandLine != null)
        {
            if (commandLine.Length > 1)
            {
                device = commandLine[1];
            }

            if (commandLine.Length > 2)
            {
                valueSent = commandLine[2];
            }
        }

        try
        {
#pragma warning disable S6580
#line hidden

            // VER needs no device and returns the entry assembly's version.
            if (commandLine[0] == "VER")
            {
                Send(handler, Assembly.GetEntryAssembly()!.GetName()!.Version!.ToString(), commandLine[0], TcpStatus.Success);
                return;
            }
            else if (string.IsNullOrEmpty(device))
            {
                // Every command other than VER fails without a device name.
                Send(handler, null, commandLine[0], TcpStatus.Fail);
                return;
            }

            // The command fails when the service reports no devices at all, even before the named
            // device is looked up.
            var deviceList = ServiceLocator.Current.GetInstance<DeviceService>().GetDevicesInformation();

            if (deviceList == null || deviceList.Count == 0)
            {
                Send(handler, null, commandLine[0], TcpStatus.Fail);
                return;
            }

            var deviceById = _deviceService.GetDevice(device);

            // A device that cannot be found by that name fails here, as does one that is not a
            // camera, because an "is not" pattern also matches null.
            if (deviceById is not CameraBase cameraById)
            {
                Send(handler, null, commandLine[0], TcpStatus.Fail);
                return;
            }

            switch (commandLine[0])
            {
                // Reads the camera temperature tag in Celsius and rounds it to two decimals before
                // converting it to the display unit, so the converted reply can carry more
                // decimals. For example, 35.456 °C is rounded to 35.46 and then converted.
                // Invariant culture keeps '.' as the decimal separator.
                case "GCT":
                    if (cameraById.IsConnected)
                    {
                        var settings = ServiceLocator.Current.GetInstance<SettingsBase>();
                        var temperatureUnits = settings.DisplaySettings.TemperatureUnits;
                        var result = TemperatureConverter.ConvertValue(Math.Round(_tagStore.ReadTagValue<double>(new TagId(device, nameof(CameraBase.CameraTemperature))), 2), TemperatureUnits.Celsius, temperatureUnits);
                        Send(handler, result.ToString(CultureInfo.InvariantCulture), commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                // Replies with "min,max" of the camera's temperature range, both converted from
                // Celsius without rounding; a range of -20 to 150 °C in Celsius units gives
                // "-20,150".
                case "GCR":
                    if (cameraById.IsConnected)
                    {
                        var settings = ServiceLocator.Current.GetInstance<SettingsBase>();
                        var temperatureUnits = settings.DisplaySettings.TemperatureUnits;
                        var start = TemperatureConverter.ConvertValue(_tagStore.ReadTagValue<double>(new TagId(device, nameof(CameraBase.TemperatureRangeMin))), TemperatureUnits.Celsius, temperatureUnits);
                        var end = TemperatureConverter.ConvertValue(_tagStore.ReadTagValue<double>(new TagId(device, nameof(CameraBase.TemperatureRangeMax))), TemperatureUnits.Celsius, temperatureUnits);
                        var result = FormattableString.Invariant($"{start}{','}{end}");
                        Send(handler, result, commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                // Reads the IsConnected tag rather than the camera property and succeeds with "1"
                // or "0" whether or not the camera is connected.
                case "GSC":
                    {
                        var temperatureRange = _tagStore.ReadTagValue<bool>(new TagId(device, nameof(CameraBase.IsConnected)));
                        Send(handler, temperatureRange ? "1" : "0", commandLine[0], TcpStatus.Success);
                    }
                    break;
                // The background temperature tag is read as Celsius and converted to the display
                // unit.
                case "GBT":
                    if (cameraById.IsConnected)
                    {
                        var temperature = _tagStore.ReadTagValue<double>(new TagId(device, nameof(CameraBase.BackgroundTemperature)));
                        var settings = ServiceLocator.Current.GetInstance<SettingsBase>();
                        var temperatureUnits = settings.DisplaySettings.TemperatureUnits;                        
                        var result = TemperatureConverter.ConvertValue(temperature, TemperatureUnits.Celsius, temperatureUnits);
                        Send(handler, result.ToString(CultureInfo.InvariantCulture), commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                // Parses the value with invariant culture, so "23.5" is accepted. The number is
                // written to the tag as sent, with no unit conversion, while GBT reads that tag as
                // Celsius.
                case "SBT":
                    if (cameraById.IsConnected && double.TryParse(valueSent, NumberStyles.Float, CultureInfo.InvariantCulture, out var backgroundTemp))
                    {
                        _tagStore.UpdateTag(new TagId(device, nameof(CameraBase.BackgroundTemperature)), backgroundTemp);
                        Send(handler, null, commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;                
                // Emissivity is rounded to two decimals and has no unit, so no conversion is
                // applied.
                case "GIE":
                    if (cameraById.IsConnected)
                    {
                        var emissivity = Math.Round(_tagStore.ReadTagValue<double>(new TagId(device, nameof(CameraBase.Emissivity))), 2);
                        Send(handler, emissivity.ToString(CultureInfo.InvariantCulture), commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                // Any number that parses is written; no range is checked here.
                case "SIE":
                    if (cameraById.IsConnected && double.TryParse(valueSent, NumberStyles.Float, CultureInfo.InvariantCulture, out var emissivityValue))
                    {
                        _tagStore.UpdateTag(new TagId(device, nameof(CameraBase.Emissivity)), emissivityValue);
                        Send(handler, null, commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;

                // FRZ and ACQ only toggle the IsPlaying tag, to false and true respectively.
                case "FRZ":
                    if (cameraById.IsConnected)
                    {
                        _tagStore.UpdateTag(new TagId(device, nameof(CameraBase.IsPlaying)), false);
                        Send(handler, null, commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                case "ACQ":
                    if (cameraById.IsConnected)
                    {
                        _tagStore.UpdateTag(new TagId(device, nameof(CameraBase.IsPlaying)), true);
                        Send(handler, null, commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                case "SRI":
                    if (cameraById.IsConnected)
                    {
                        // Recording starts only when the tag says it is not already recording; a
                        // second SRI while recording fails.
                        if (_tagStore.ReadTagValue<bool>(new TagId(device, nameof(CameraBase.IsVideoRecording))) == false)
                        {
                            _tagStore.UpdateTag(new TagId(device, nameof(CameraBase.IsVideoRecording)), true);
                            Send(handler, null, commandLine[0], TcpStatus.Success);
                        }
                        else
                        {
                            Send(handler, null, commandLine[0], TcpStatus.Fail);
                        }
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                // ERI succeeds on any connected camera, whether or not a recording is running.
                case "ERI":
                    if (cameraById.IsConnected)
                    {
                        _tagStore.UpdateTag(new TagId(device, nameof(CameraBase.IsVideoRecording)), false);
                        Send(handler, null, commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                case "SID":
                    if (cameraById.IsConnected)
                    {
                        // Only raises the IsSaveImage tag; the reply does not wait for an image to
                        // be saved.
                        _tagStore.UpdateTag(new TagId(device, nameof(CameraBase.IsSaveImage)), true);
                        Send(handler, null, commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                case "SIF":
                    // Needs exactly three fields and a value accepted by ValidateSIFCommand; the
                    // value is then stored as a string in the SaveImgx tag.
                    if (cameraById.IsConnected && commandLine.Length == 3 && ValidateSIFCommand(valueSent))
                    {
                        _tagStore.UpdateTag(new TagId(device, nameof(CameraBase.SaveImgx)), valueSent);
                        Send(handler, null, commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                case "GNI":
                    if (cameraById.IsConnected)
                    {
                        // The NUCTime tag holds seconds and the reply is in minutes; for example,
                        // 90 gives "1.5".
                        var minutes = TimeSpan.FromSeconds(_tagStore.ReadTagValue<int>(new TagId(device, nameof(CameraBase.NUCTime)))).TotalMinutes;
                        Send(handler, minutes.ToString(CultureInfo.InvariantCulture), commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                case "SNI":
                    // Only a positive number of minutes is accepted and stored as seconds; for
                    // example, 2.5 becomes 150.
                    if (cameraById.IsConnected && double.TryParse(valueSent, NumberStyles.Float, CultureInfo.InvariantCulture, out var minutes2) && minutes2 > 0)
                    {
                        var timeSpan = TimeSpan.FromMinutes(minutes2);                        
                        _tagStore.UpdateTag(new TagId(device, nameof(CameraBase.NUCTime)), timeSpan.TotalSeconds);
                        Send(handler, null, commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                // GTV does not check IsConnected. It looks the camera up again and fails if it has
                // no ROIs.
                case "GTV":
                    {
                        var cameraByRequestID = ServiceLocator.Current.GetInstance<DeviceService>().GetDevice(device) as CameraBase;
                        var currentUnit = ServiceLocator.Current.GetInstance<SettingsBase>().DisplaySettings.TemperatureUnits;

                        if (cameraByRequestID != null)
                        {
                            // ToArray takes one snapshot, so the count and the values in the reply
                            // come from the same set of ROIs.
                            var areas = cameraByRequestID.DeviceConfiguration.RoiConfiguration.Rois.ToArray();
                            var result = string.Empty;

                            if (areas.Any())
                            {
                                var sb = new StringBuilder();

                                foreach (var roi in areas)
                                {
                                    var temperature = roi.MetaData.MeanTempC;
                                    // The TCPGTVMode setting picks the maximum or minimum
                                    // temperature; any other mode keeps the mean.
                                    if (_settings.CommunicationSettings.TCPGTVMode == AlarmParameter.Max)
                                    {
                                        temperature = roi.MetaData.MaxTempC;
                                    }
                                    else if (_settings.CommunicationSettings.TCPGTVMode == AlarmParameter.Min)
                                    {
                                        temperature = roi.MetaData.MinTempC;
                                    }

                                    // A reading outside the camera range is reported one degree
                                    // Celsius past the limit. For example, with a camera minimum
                                    // of -20, a reading of -25 becomes -21 before conversion.
                                    if (temperature < roi.MetaData.CameraMinTempC)
                                    {
                                        temperature = roi.MetaData.CameraMinTempC - 1;
                                    }
                                    else if (temperature > roi.MetaData.CameraMaxTempC)
                                    {
                                        temperature = roi.MetaData.CameraMaxTempC + 1;
                                    }

                                    sb.Append(',');
                                    sb.Append(TemperatureConverter.ConvertValue(temperature, TemperatureUnits.Celsius, currentUnit).ToString(CultureInfo.InvariantCulture));
                                }

                                // The reply is the ROI count followed by one value per ROI, e.g.
                                // "2,25.1,30.4". The break leaves the switch so the Fail below is
                                // skipped.
                                result = areas.Count() + sb.ToString();
                                Send(handler, result, commandLine[0], TcpStatus.Success);
                                break;
                            }
                        }

                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;                
                case "GPL":
                    if (cameraById.IsConnected)
                    {
                        var currentUnit = ServiceLocator.Current.GetInstance<SettingsBase>().DisplaySettings.TemperatureUnits;
                        // A value that is not an integer, including an empty one, throws here; the
                        // outer catch then replies Fail and logs it.
                        var number = Convert.ToInt32(valueSent);
                        // Takes the first Spot or Point ROI whose Number matches; other ROI types
                        // with that number are ignored.
                        var spotRoi = cameraById.DeviceConfiguration.RoiConfiguration.Rois.FirstOrDefault(x => (x.RoiType == RoiType.Spot || x.RoiType == RoiType.Point) && x.Number == number);
                        if (spotRoi != null)
                        {
                            var result = string.Empty;
                            
                            var frame = cameraById.GetImageFrame();
                            
                            // The frame's buffers stay locked while the pixel values are read and
                            // are released with the same id once the reply text is built.
                            var lockId = frame.LockBuffers();
                            var cameraMinTempDeciK = TemperatureConverter.ConvertCelsiusToDeciKelvin(frame.MetaData.CameraMinTempC);
                            var cameraMaxTempDeciK = TemperatureConverter.ConvertCelsiusToDeciKelvin(frame.MetaData.CameraMaxTempC);

                            var buffer = frame.FrameData.DeciKValues;

                            var pixelsCount = spotRoi.Pixels.Length;

                            var sb = new StringBuilder();

                            for (int i = 0; i < pixelsCount; i++)
                            {
                                var pixel = spotRoi.Pixels[i];
                                // Pixel indexes past the end of the buffer add no value. The
                                // leading count below is still the ROI's full pixel count, so it
                                // can exceed the number of values.
                                if (pixel < buffer.Length)
                                {
                                    var pixelValue = buffer[pixel];

                                    // Clamping works in deci-Kelvin, so an out-of-range pixel is
                                    // reported 0.1 K past the camera limit.
                                    if (pixelValue < cameraMinTempDeciK)
                                    {
                                        pixelValue = (ushort)(cameraMinTempDeciK - 1);
                                    }
                                    else if (pixelValue > cameraMaxTempDeciK)
                                    {
                                        pixelValue = (ushort)(cameraMaxTempDeciK + 1);
                                    }

                                    sb.Append(',');
                                    sb.Append(TemperatureConverter.ConvertValue((double)pixelValue, TemperatureUnits.DeciKelvin, currentUnit).ToString(CultureInfo.InvariantCulture));
                                }
                            }

                            // Format is "count,v1,v2,..." with each value converted from
                            // deci-Kelvin to the display unit.
                            result = pixelsCount + sb.ToString();

                            frame.ReleaseLock(lockId);

                            Send(handler, result, commandLine[0], TcpStatus.Success);
                        }
                        else
                        {
                            Send(handler, null, commandLine[0], TcpStatus.Fail);
                        }
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                case "NUC":
                    if (cameraById.IsConnected)
                    {
                        // The NUCNow tag is written with the string "True", and the reply is "1".
                        _tagStore.UpdateTag(new TagId(device, nameof(CameraBase.NUCNow)), "True");
                        Send(handler, "1", commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                case "DNU":
                    if (cameraById.IsConnected)
                    {
                        // DNU and ENU write "0" or "1" to the NUCState tag and echo that value
                        // back.
                        _tagStore.UpdateTag(new TagId(device, nameof(CameraBase.NUCState)), "0");
                        Send(handler, "0", commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                case "ENU":
                    if (cameraById.IsConnected)
                    {
                        _tagStore.UpdateTag(new TagId(device, nameof(CameraBase.NUCState)), "1");
                        Send(handler, "1", commandLine[0], TcpStatus.Success);
                    }
                    else
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                case "LCF":
                    // Exceptions here are answered with Fail by the inner catch and are not
                    // logged, unlike those reaching the outer catch.
                    try
                    {
                        if (cameraById.IsConnected)
                        {
                            // Only a path to an existing file is passed on through the
                            // LoadROIConfiguration tag.
                            if (File.Exists(valueSent))
                            {
                                _tagStore.UpdateTag(new TagId(device, nameof(CameraBase.LoadROIConfiguration)), valueSent);
                                Send(handler, null, commandLine[0], TcpStatus.Success);
                            }
                            else
                            {
                                Send(handler, null, commandLine[0], TcpStatus.Fail);
                            }
                        }
                        else
                        {
                            Send(handler, null, commandLine[0], TcpStatus.Fail);
                        }
                    }
                    catch (Exception)
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    break;
                case "SCF":
                    try
                    {
                        // The file extension is appended when the lowercased value lacks it:
                        // "C:\rois\line1" becomes "C:\rois\line1.landroi". "C:\rois\A.LANDROI"
                        // gets nothing appended, but its Extension ".LANDROI" fails the exact
                        // comparison below.
                        valueSent = valueSent.Trim();
                        if (!valueSent.ToLower().EndsWith(".landroi"))
                        {
                            valueSent += ".landroi";
                        }

                        var fileInfo = new FileInfo(valueSent);

                        // The path must be absolute, its folder must exist and be writable, its
                        // file name must not be blank, and the device must still resolve to a
                        // camera before the path is handed to the SaveROIConfiguration tag.
                        if (Path.IsPathFullyQualified(valueSent) &&
                            fileInfo.Directory.Exists &&
                            !string.IsNullOrWhiteSpace(fileInfo.Name) &&
                            Helper.HasWriteAccessToFolder(fileInfo.DirectoryName) &&
                            !string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(valueSent)) &&
                            fileInfo.Extension == ".landroi" &&
                            ServiceLocator.Current.GetInstance<DeviceService>().GetDevice(device) is CameraBase)
                        {
                            _tagStore.UpdateTag(new TagId(device, nameof(CameraBase.SaveROIConfiguration)), valueSent);
                            Send(handler, null, commandLine[0], TcpStatus.Success);
                            // Leaves the switch after Success so the Fail reply below is not also
                            // sent.
                            break;
                        }

                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }
                    catch (Exception)
                    {
                        Send(handler, null, commandLine[0], TcpStatus.Fail);
                    }

                    break;
            }

#pragma warning restore S6580
#line default

        }
        catch (Exception ex)
        {
            // Any other exception is answered with Fail and logged together with the exception.
            Send(handler, null, commandLine[0], TcpStatus.Fail);
            ErrorLogService.Error(GetType(), $"Process Command Exception ", ex, "ProcessCommand");
        }
    }

    public override void Dispose()
    {
        base.Dispose();
    }
}
