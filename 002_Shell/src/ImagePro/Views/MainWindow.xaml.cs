/*
 * Main shell window that hosts the menu, status toolbar, docking panes and a WebView2 help
 * browser, and applies behaviour by user role. The constructor only wires window-level state;
 * ServicesRegistered must be called before the window loads or closes, because those handlers read
 * the settings and menu view model it assigns. The Config role gets a fixed-size window whose
 * panes are disabled and whose close is refused. On load, when there is no saved layout and no
 * devices, the window either imports settings from an old folder and shuts down for a restart, or
 * builds views automatically. The window position, settings sections and docking layout are saved
 * whenever the configuration changes and when the window closes.
 */
using DalneTec.Common;
using DalneTec.Common.Constant;
using DalneTec.Common.Enumerations;
using DalneTec.UI.Wpf;
using DalneTec.UI.Wpf.ViewModels;
using DalneTec.UI.Wpf.Views;
using Microsoft.Web.WebView2.Core;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Globalization;
using Unity;
using System.Windows.Markup;
using Telerik.Windows.Diagrams.Core;

namespace ImagePro.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resolves the settings and view service in ServicesRegistered, and resolves the view
        /// service again in AutoLayout.
        /// </summary>
        private readonly IUnityContainer _container;
        private SettingsBase _settings;
        private ViewService _viewService;
        private readonly MainWindowViewModel _viewModel = new MainWindowViewModel();
        /// <summary>
        /// Settings version written on save when the stored one is lower. For example, a stored 2.3
        /// is raised to 2.4, while a stored 2.4 or 2.5 is left as it is.
        /// </summary>
        private const double xmlVersion = 2.4;

        #region Constructors
        public MainWindow(IUnityContainer container)
        {
            // This is a temporary solution as the Telerik control Diagrams is not scaled correctly when we go to larger user interface.
            DiagramConstants.MinimumAdornerSize = 3;
            DiagramConstants.MinimumShapeSize = 3;

            InitializeComponent();

            _container = container;

            // The hook is added in SourceInitialized because the native window handle exists only
            // from then on.
            SourceInitialized += Win_SourceInitialized;
            DataContext = _viewModel;
            // Makes XAML bindings in this window format numbers and dates with the current culture
            // instead of the default en-US.
            Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.Name);
        }
        #endregion Constructors

        #region Events

        #region ViewModel Events
        private void SettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Only a change of CurrentUser re-applies title, resize mode and pane state; other
            // setting names are ignored.
            if (e.SettingName == nameof(SettingsBase.CurrentUser))
            {
                LoadCurrentUserSettings();
            }
        }

        private void Win_SourceInitialized(object sender, EventArgs e)
        {
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);

            // Every Win32 message sent to this window now passes through
            // MonitorInfForWindow.WindowProc.
            source.AddHook(MonitorInfForWindow.WindowProc);
        }

        private void ViewModel_HelpOpened(object sender, EventArgs e)
        {
            HelpPane.IsHidden = false;
        }

        private void ViewModel_EventViewerOpened(object sender, EventArgs e)
        {
            EventViewerPane.IsHidden = false;
        }
        #endregion ViewModel Events
        #endregion Events

        #region Methods

        #region Public
        /// <summary>
        /// The settings are assigned before any events are wired, because the handlers read them.
        /// The docking layout is loaded before the role state is applied.
        /// </summary>
        internal async Task ServicesRegistered()
        {
            _settings = _container.Resolve<SettingsBase>();
            _viewService = _container.Resolve<ViewService>();
            _viewModel.Settings = _settings;
            MenuControl.ViewModel = new ProMenuControlViewModel();
            // Requests from the menu view model appear as a message box owned by this window.
            MenuControl.ViewModel.MessageBoxRequest += (sender, e) => ShowMessageBox(e);
            MenuControl.ViewModel.HelpOpened += ViewModel_HelpOpened;
            MenuControl.ViewModel.EventViewerOpened += ViewModel_EventViewerOpened;
            MenuControl.ViewModel.ConfigurationChanged += ViewModel_ConfigurationChanged;
            SettingChangedEventManager.AddHandler(_settings, SettingChanged);
            StatusToolbarControl.ViewModel = new StatusToolbarControlViewModel();
            DockingControl.LoadLayout();
            LoadCurrentUserSettings();
            // The returned task completes only after the help browser has been created and pointed
            // at the help path.
            await InitializeHelpBrowser();
        }

        async Task InitializeHelpBrowser()
        {
            // The WebView2 user data folder is a subfolder named after SolutionName under the
            // local application data folder.
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _settings.SolutionName);
            // A null browser folder makes WebView2 use the installed runtime.
            var environment = await CoreWebView2Environment.CreateAsync(null, dataFolder);
            await HelpBrowser.EnsureCoreWebView2Async(environment);
            // HelpPath must be an absolute URI; otherwise the Uri constructor throws
            // UriFormatException.
            HelpBrowser.Source = new Uri(MenuControl.ViewModel.HelpPath);
        }
        #endregion Public

        #region Private
        /// <summary>
        /// This function loads settings based on user type.
        /// </summary>
        private void LoadCurrentUserSettings()
        {
            // The title is the ApplicationName resource followed by the localised role name in
            // parentheses.
            Title = $"{Application.Current.Resources["ApplicationName"]} ({_settings.CurrentUser.ToLocalisedString()})";

            // Config sets CloseWindow on the view model, fixes the window size and disables the
            // docking panes. Every other role reverses all three.
            if (_settings.CurrentUser == UserRole.Config)      // Config user
            {
                _viewModel.CloseWindow = true;
                ResizeMode = ResizeMode.NoResize;
                DockingControl.DisablePanes();
            }
            else        // Normal user
            {
                _viewModel.CloseWindow = false;
                ResizeMode = ResizeMode.CanResize;
                DockingControl.EnablePanes();
            }
        }

        /// <summary>
        /// Saves the current Method configuration settings.
        /// </summary>
        private void ViewModel_ConfigurationChanged()
        {
            // Persists the window placement, display and data sections, the version and the
            // docking layout before touching device settings.
            SaveSystemConfigurationLayout();

            // Assigns the property to itself, so any effect comes from the SettingsBase setter
            // rather than from a new value.
            _settings.DeviceSettings = _settings.DeviceSettings;
            
        }

        /// <summary>
        /// Shuts down the application if not config user.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // A Config user can never close the window this way; the close is cancelled before
            // anything is saved or disposed.
            if (_settings.CurrentUser == UserRole.Config)
            {
                e.Cancel = true;
                return;
            }

            // The layout is saved before the view models are disposed, while the panes and
            // placement still reflect what the user saw.
            SaveSystemConfigurationLayout();
            //close all alerts.
            _viewService?.CloseAllAlerts();
            
            // The null-conditional calls skip view models that were never assigned.
            MenuControl?.ViewModel?.Dispose();
            StatusToolbarControl?.ViewModel?.Dispose();
        }

        private void SaveSystemConfigurationLayout()
        {
            // Captures the window's current placement so Window_Loaded can restore it on the next
            // start.
            _settings.DisplaySettings.WindowPlacement = new WindowPlacement(this);
            if(_settings != null)
            {
                _settings.DisplaySettings = _settings.DisplaySettings;
                _settings.DataManagementSettings = _settings.DataManagementSettings;
                if(VersionXmlHelper.GetVersion() < xmlVersion)
                {
                    _settings.VersionSettings.Version = xmlVersion;
                    _settings.VersionSettings = _settings.VersionSettings;
                }
                // A pending restart request is cleared as part of the save.
                if (VersionXmlHelper.IsRestartRequested())
                {
                    _settings.VersionSettings.RestartRequested = false;
                    _settings.VersionSettings = _settings.VersionSettings;
                }
            }
            // The docking layout is saved after the settings sections.
            DockingControl.SaveLayout();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A folder named ImagePro under the solution root holds settings from an earlier
            // installation, if any exist.
            var oldSettingsFolder = Path.Combine(Constants.SolutionRootPath, "ImagePro");

            _settings.DisplaySettings.WindowPlacement?.SetWindowLocation(this);

            // Treated as a first run only when both the layout configuration is empty and no
            // devices are configured; either one alone skips setup.
            if (string.IsNullOrEmpty(_settings.ViewSettings.LayoutConfiguration) && _settings.DeviceSettings.Devices.Count() == 0)
            {
                // The import is offered only for an existing, non-empty folder. If the folder is
                // missing or empty, or the user declines, AutoLayout runs instead.
                if (Directory.Exists(oldSettingsFolder) && Directory.EnumerateFileSystemEntries(oldSettingsFolder).Any())
                {
                    if (MenuControl.ViewModel.OpenImportOldImageProSettingsWindow())
                    {
                        // Import old settings file, load the returned settings, then shutdown, and restart the application.
                        var settings = new Settings();

                        // Preserve logging settings, because they will be lost on shut down.
                        var logGroupConfiguration = settings.LogGroupConfiguration;

                        // Copies the imported settings into the resolved settings section by
                        // section.
                        _settings.DeviceSettings = settings.DeviceSettings;
                        _settings.ApplicationSettings = settings.ApplicationSettings;
                        _settings.CommunicationSettings = settings.CommunicationSettings;
                        _settings.CurrentUser = settings.CurrentUser;
                        _settings.DataManagementSettings = settings.DataManagementSettings;
                        _settings.DeviceSettings = settings.DeviceSettings;
                        _settings.DisplaySettings = settings.DisplaySettings;
                        _settings.UserDataConfiguration = settings.UserDataConfiguration;
                        _settings.UserSettings = settings.UserSettings;
                        _settings.VideoRecordingConfiguration = settings.VideoRecordingConfiguration;
                        _settings.TriggerConfiguration = settings.TriggerConfiguration;
                        _settings.EmissivitySettings = settings.EmissivitySettings;
                        _settings.IOManagerSettings = settings.IOManagerSettings;
                        _settings.MediaStreamSettings = settings.MediaStreamSettings;
                        _settings.ViewSettings = settings.ViewSettings;
                        _settings.VersionSettings = settings.VersionSettings;
                        DockingControl.LoadLayout();
                        LoadCurrentUserSettings();

                        // Logging configuration is put back after the other sections have been
                        // copied. The automatic restart flag is then set before shutdown, and the
                        // return skips AutoLayout.
                        _settings.LogGroupConfiguration = logGroupConfiguration;
                        _settings.ApplicationSettings.AutoRestartOnExit = true;
                        Application.Current.Shutdown();
                        return;
                    }
                }

                AutoLayout();
            }
        }

        /// <summary>
        /// Shows the busy indicator while SetupManager.RunLayout works, then applies its views on
        /// the dispatcher.
        /// </summary>
        private async void AutoLayout()
        {
            SetupBusyIndicator.IsBusy = true;
            var views = await SetupManager.RunLayout();
            var viewService = _container.Resolve<ViewService>();

            Dispatcher.Invoke(() =>
            {
                try
                {
                    // An empty result opens the layout wizard instead of updating views; the first
                    // pane is shown in both cases.
                    if (views.Any())
                    {
                        viewService.UpdateViews(views);
                    }
                    else
                    {
                        MenuControl.ViewModel.OpenLayoutWizardWindow();
                    }

                    DockingControl.ShowFirstPane();
                }
                catch (Exception exception)
                {
                    // Errors while applying views are logged rather than rethrown.
                    ErrorLogService.Error(GetType(),"Error setting up views", exception, nameof(AutoLayout));
                }
                finally
                {
                    // Clearing the indicator in finally means it never stays busy after a failure.
                    SetupBusyIndicator.IsBusy = false;
                }
            });
        }
        
        private void ShowMessageBox(string message)
        {
            // A Telerik message box centred on this window, with the cancel button hidden, so it
            // only shows information.
            var messageBox = new RadMessageBox();
            messageBox.Owner = this;
            messageBox.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            messageBox.CancelButtonVisibility = Visibility.Collapsed;
            messageBox.DisplayDialog(message);
        }
        #endregion Private
        #endregion Methods
    }
}
