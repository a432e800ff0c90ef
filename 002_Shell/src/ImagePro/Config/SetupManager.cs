/*
 * Builds the start-up list of live views. It reads the license to cap the number of devices,
 * discovers devices, and names the first ones from their type plus a 1-based index. It then passes
 * the capped list to DeviceService.ChangeDevices and creates one Live view for each picked device
 * that resolves to a camera. Any exception is logged and yields an empty list.
 */
using CommonServiceLocator;
using DalneTec.Common;
using DalneTec.Common.DeviceInformation;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Licensing;
using DalneTec.Common.Settings;
using DalneTec.Devices.Api;
using DalneTec.Devices.Api.Level2;
using DalneTec.UI.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ImagePro;

internal class SetupManager
{
    public static async Task<List<ViewConfiguration>> RunLayout()
    {
        try
        {
            var settings = ServiceLocator.Current.GetInstance<SettingsBase>();
            var deviceService = ServiceLocator.Current.GetInstance<DeviceService>();
            var viewService = ServiceLocator.Current.GetInstance<ViewService>();

            var license = ReadLicense(settings);
            // Without a readable license the cap is four devices.
            var deviceCount = license == null ? 4 : license.DeviceCount; 

            var result = await deviceService.DiscoverDevices();
            int i = 1;
            foreach (var device in result)
            {
                if (i > deviceCount)
                {
                    break;
                }

                // For example, two discovered "EberCamera" devices become "NIR1" and "NIR2";
                // devices past the cap keep their names.
                device.Name = $"{FriendlyName(device.Type)}{i}";
                ++i;
            }

            // With nothing discovered, ChangeDevices is not called and no views are created.
            if (!result.Any())
            {
                return new List<ViewConfiguration>();
            }

            // Take uses the same cap as the naming loop, so exactly the renamed devices are
            // picked.
            var pickedDevices = deviceService.ChangeDevices(result.Take(deviceCount).ToList());
            var list = new List<ViewConfiguration>();
            foreach (var viewModel in pickedDevices)
            {
                // Devices that are not cameras get no Live view.
                if (deviceService.GetDevice(viewModel.Name) is not CameraBase)
                {
                    continue;
                }

                list.Add(ViewConfiguration.CreateSystem(DisplayView.Live, viewModel.Name));
            }

            return list;
        }
        catch (Exception ex)
        {
            ErrorLogService.Error(typeof(SetupManager), "Error initialising auto layout", ex, nameof(RunLayout));
            return new List<ViewConfiguration>();
        }
    }

    private static LicenseInfo ReadLicense(SettingsBase settings)
    {
        try
        {
            var unpacker = new Unpacker(settings.ProductCode);
            return unpacker.Unpack(settings.MachineSettings.MachineKey, settings.LicenseSettings.LicenseKey);
        }
        catch (InvalidLicenseException)
        {
            return null;
        }
    }

    private static string FriendlyName(string type)
    {
        // Maps a device type to its display prefix. ARC and DanuCamera both map to "ARC", and any
        // unlisted type is used unchanged.
        switch (type)
        {
            case "ARC":
                return "ARC";
            case "EberCamera":
                return "NIR";
            case "ARCBorescope":
                return "NIRB3XR";
            case "FTIEA":
                return "FTIE";
            case "BelCamera":
                return "SDS640";
            case "DanuCamera":
                return "ARC";
            case "CameraSimulator":
                return "Camera Simulator";
        }

        return type;
    }
}
