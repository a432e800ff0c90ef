/*
 * Backs the main window, holding the shared settings with a change subscription and a CloseWindow
 * flag that raises PropertyChanged when it is set.
 */
using DalneTec.Common;
using DalneTec.Common.Settings;
using DalneTec.UI.Wpf.ViewModels;
using Prism.Commands;
using System.Windows;

namespace ImagePro;

public class MainWindowViewModel : MessageViewModel
{
    private UserSettings _userSettings;
    private bool _closeWindow;

    public MainWindowViewModel() : base(false)
    {
    }

    public SettingsBase Settings
    {
        get => _settings;
        // Each assignment subscribes SettingChanged to the new settings and caches their
        // UserSettings.
        set
        {
            _settings = value;
            _settings.SettingChanged += SettingChanged;
            _userSettings = _settings.UserSettings;
        }
    }

    public bool CloseWindow
    {
        get => _closeWindow;
        set
        {
            _closeWindow = value;
            RaisePropertyChanged(nameof(CloseWindow));
        }
    }
}
