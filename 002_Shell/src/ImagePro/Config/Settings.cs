/*
 * Supplies ImagePro's product identity and the defaults that SettingsBase asks for: plain device
 * settings, the number of devices allowed in trial mode, the supported device type names, and
 * data-management settings whose paths come from WPF application resources.
 */
using DalneTec.Common;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Licensing;
using DalneTec.Common.Settings;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ImagePro;

internal class Settings : SettingsBase
{
    public override string SolutionName => "ImageProV2";
    public override ProductCode ProductCode => ProductCode.ImagePro;

    public Settings()
    {
        SolutionName = SolutionName;
    }

    protected override DeviceSettings DefaultDeviceSettings()
    {
        return new DeviceSettings();
    }

    protected override int DefaultNumberOfDevicesOnTrialMode()
    {
        // Trial mode allows one device in basic mode and five otherwise.
        return ApplicationSettings.IsBasicMode ? 1 : 5;
    }

    protected override IEnumerable<string> DefaultSupportedDevices()
    {
        // "SPOT+" comes first, followed by every name in the Cameras enum.
        var list = new List<string>() { "SPOT+" };
        list.AddRange(Enum.GetNames(typeof(Cameras)));
        return list;
    }

    protected override DataManagementSettings DefaultDataManagementSettings()
    {
        var archiveLoggedDataPath = (string)Application.Current.Resources["ArchiveLoggedDataPath"];
        var archiveVideoDataPath = (string)Application.Current.Resources["ArchiveVideoDataPath"];
        var recordingPath = (string)Application.Current.Resources["RecordingPath"];

        // Migrations are marked done, the thermal image is written to a fixed frame, the database
        // server is "(local)\SQLEXPRESS" and mail is disabled with empty sender details.
        return new DataManagementSettings(archiveLoggedDataPath, archiveVideoDataPath, recordingPath, databaseMigrationDone: true,
            databaseSchemaMigrationDone: true, writeThermalImageToFixedFrame: true, "(local)\\SQLEXPRESS", mailEnabled: false,
            mailSenderAddress: "", mailSenderPassword: "");
    }
}
