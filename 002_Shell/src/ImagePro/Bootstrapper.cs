/*
 * Builds the application's dependency container at startup and then shows the main window.
 * RegisterTypes runs first: it captures the container and points the global service locator at it,
 * loads settings, and decodes the licensed features, which also pick the splash image and the
 * basic-mode flag. It then creates services in the order their constructors need them and
 * registers each one as a single shared instance. Some services are registered only when a feature
 * flag or setting turns them on. CreateShell resolves the main window from the filled container,
 * and InitializeShell notifies it and shows it.
 */
using CommonServiceLocator;
using DalneTec.Common;
using DalneTec.Common.Licensing;
using DalneTec.Common.OPC;
using DalneTec.Common.Settings;
using DalneTec.Common.Settings.Glass;
using DalneTec.Communication.Opc;
using DalneTec.Devices.Api;
using DalneTec.Devices.Api.IO;
using DalneTec.Online.Processors;
using DalneTec.Processors;
using DalneTec.Processors.Applications.Glass;
using DalneTec.Processors.CustomTag;
using DalneTec.Processors.Logging;
using DalneTec.Processors.ProcessControl;
using DalneTec.Processors.Recording;
using DalneTec.Processors.ROIFunctions;
using DalneTec.Processors.Triggers;
using DalneTec.Streaming.Processors.Rtsp;
using DalneTec.Tags;
using DalneTec.UI.Wpf;
using DalneTec.UI.Wpf.Services;
using Prism.Events;
using Prism.Ioc;
using Prism.Unity;
using System;
using System.Net.Sockets;
using System.Windows;
using Unity;

namespace ImagePro
{
    internal class Bootstrapper : PrismBootstrapper
    {
        /// <summary>
        /// Splash image resource paths chosen in UpdateSplashScreen by feature flag; if both
        /// products are licensed, the glass image wins.
        /// </summary>
        private const string GlassSplashResource = "resources/ImageProGMMSplash.png";
        private const string SDSSplashResource = "resources/ImageProSDSSplash.png";
        /// <summary>
        /// Fade-out time in milliseconds given to the initial splash's Close before the product
        /// splash appears.
        /// </summary>
        private const int SplashCloseDurationMs = 100;

        /// <summary>
        /// Assigned by ConfigureServiceLocator at the start of RegisterTypes and null before that,
        /// so CreateShell and every helper below rely on RegisterTypes having run first.
        /// </summary>
        public Unity.IUnityContainer Container { get; private set; }

        protected override DependencyObject CreateShell()
        {
            // Resolving through Unity fills MainWindow's constructor dependencies from the
            // instances registered in RegisterTypes.
            return Container.Resolve<ImagePro.Views.MainWindow>();
        }

        protected override void InitializeShell(DependencyObject shell)
        {
            Views.MainWindow window = null;

            try
            {
                // Reads the application's current main window rather than the shell argument; if
                // that is not a Views.MainWindow, the method returns without notifying or showing
                // anything.
                window = Application.Current.MainWindow as Views.MainWindow;
                // ServicesRegistered is called before Show, so the window is notified while it is
                // still hidden.
                window?.ServicesRegistered();

                if (window == null)
                {
                    return;
                }

                window.Show();
            }
            catch (Exception ex)
            {
                // Logged as fatal and rethrown, so startup stops instead of running on without a
                // visible window.
                ErrorLogService.Fatal(this.GetType(), "Error in bootstrapper, unable to initialize shell", ex);
                throw;
            }
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            try
            {
                // Must run first, because every later Container call uses the container captured
                // here, and code that resolves through ServiceLocator then sees these same
                // registrations.
                ConfigureServiceLocator(containerRegistry);

                // One Settings object is shared by almost every service below and is registered
                // under its base type SettingsBase.
                Settings settings = new Settings();
                Container.RegisterInstance<SettingsBase>(settings);

                // Decodes the license before any feature-dependent service is built; the returned
                // flags gate the TCP server type, the glass processors and OPC UA. If decoding
                // fails, the flags stay None.
                var imageProFeatures = UpdateSplashScreen(settings);

                TagStore tagStore = new TagStore();
                Container.RegisterInstance<TagStore>(tagStore);

                TagCreator tagCreator = new TagCreator(tagStore);
                Container.RegisterInstance<TagCreator>(tagCreator);

                DataBaseService databaseService = new DataBaseService();
                Container.RegisterInstance<DataBaseService>(databaseService);

                VideoService videoService = new VideoService();
                Container.RegisterInstance<VideoService>(videoService);

                // The order follows constructor needs: TagStore before TagCreator, VideoService
                // before TriggerService, DataBaseService before the data log and archive delete
                // services.
                DeviceService deviceService = new DeviceService(settings, tagCreator);
                Container.RegisterInstance<DeviceService>(deviceService);

                TriggerService triggerService = new TriggerService(settings, tagStore, videoService);
                Container.RegisterInstance(triggerService);

                DataLogService dataLogService = new DataLogService(settings, databaseService);
                Container.RegisterInstance(dataLogService);

                Container.RegisterInstance(new DataArchiveDeleteService(settings, databaseService));

                VideoRecordingService recordingService = new VideoRecordingService(settings);
                Container.RegisterInstance(recordingService);

                // Registered as one instance, so every resolve of EventAggregator returns the same
                // event hub.
                Container.RegisterInstance(new EventAggregator());

                // Must come after tagStore, tagCreator and videoService exist, since the glass
                // processors take them; any error inside is only logged.
                CheckForLicensesExtension(settings, imageProFeatures, tagStore, tagCreator, videoService);

                EventViewerService eventViewerService = new EventViewerService();
                Container.RegisterInstance<EventViewerService>(eventViewerService);

                // IORunner.Run can return null. In that case no IO server is registered, and null
                // is passed on to BasicModeService and StatusToolbarService.
                var ioServer = IORunner.Run(false, tagStore, settings);
                if (ioServer != null)
                {
                    Container.RegisterInstance(ioServer);
                }
        
                // Registered under both the concrete type and IViewService, so both resolve to
                // this same object.
                ViewService viewService = new ViewService(settings);
                Container.RegisterInstance<ViewService>(viewService);
                Container.RegisterInstance<IViewService>(viewService);
                // The image export service wraps viewService, so it can only be attached to the
                // recording service here, after viewService exists.
                recordingService?.SetImageExportService(new DalneTec.UI.Wpf.HelperClasses.ImageExportService(viewService));

                Container.RegisterInstance<MediaStreamProcessor>(new MediaStreamProcessor(settings, deviceService, videoService, viewService));

                if (settings.CommunicationSettings.IsOnlineEnabled)
                {
                    Container.RegisterInstance(new GrpcService(videoService, deviceService, settings, viewService));
                }

                RegisterRtspServer(settings, videoService, deviceService);
                RegisterTcpService(imageProFeatures);

                CustomTagService customTagService = new CustomTagService();
                Container.RegisterInstance(customTagService);

                ProcessControlService processControlService = new ProcessControlService();
                Container.RegisterInstance(processControlService);

                // Named registrations let two IRoiFunctionFactory implementations coexist; Unity's
                // ResolveAll returns named registrations, so both factories reach
                // ROIFunctionService.
                Container.RegisterType<IRoiFunctionFactory, WedgeFunctionFactory>("Wedge");
                Container.RegisterType<IRoiFunctionFactory, AnchorFunctionFactory>("AnchorBasedRegionTracking");

                ROIFunctionService roiFunctionService = new ROIFunctionService(settings, Container.ResolveAll<IRoiFunctionFactory>());
                Container.RegisterInstance(roiFunctionService);

                // A type mapping rather than an instance, so Unity builds a new
                // LicenseAlertService on each resolve by default.
                Container.RegisterType<ILicenseAlertService, LicenseAlertService>();

                BasicModeService basicModeService = new BasicModeService(settings, deviceService, viewService, dataLogService, recordingService, 
                                                                                        customTagService, processControlService, ioServer, roiFunctionService);
                Container.RegisterInstance(typeof(IBasicModeService), basicModeService);

                Container.RegisterType<INoLicenseWindowFactory, NoLicenseWindowFactory>();

                NestedViewService nestedViewService = new NestedViewService(settings, viewService);
                Container.RegisterInstance(nestedViewService);

                // Returns null when OPC UA is unlicensed or fails to construct;
                // StatusToolbarService receives that value either way.
                var opcuaServer = RegisterIOpcUAServer( settings,  imageProFeatures,  tagStore);

                StatusToolbarService statusToolbarService = new StatusToolbarService(settings, deviceService, tagStore, dataLogService, recordingService, ioServer, opcuaServer);
                Container.RegisterInstance(statusToolbarService);
            }
            catch (Exception ex)
            {
                // Any failure while building services is fatal and rethrown, so the shell is never
                // created over a half-filled container.
                ErrorLogService.Fatal(this.GetType(), "Error in bootstrapper, unable to configure container", ex);
                throw;
            }
        }

        /// <summary>
        /// Set when the RTSP server fails with a socket error; startup continues without an
        /// RtspServer registration, and this flag records the failure.
        /// </summary>
        public bool IsRtspServerFailed { get; private set; }

        private void RegisterRtspServer(Settings settings, VideoService videoService, DeviceService deviceService)
        {
            if(settings.MediaStreamSettings.IsRtspEnabled)
            {
                try
                {
                    // RtspDefaultPort is a boolean: true selects the standard RTSP port 554, and
                    // false uses the user-defined value, for example 8554.
                    int port = settings.MediaStreamSettings.RtspDefaultPort ? 554 : settings.MediaStreamSettings.RtspUserDefinedPort;
                    RtspServer server = new RtspServer(deviceService, videoService, port,settings.MediaStreamSettings.IsHardwareAccelerationDisabled);
                    server.StartRtspServer();
                    // Registered only after StartRtspServer returns, so a failed start leaves no
                    // RtspServer in the container.
                    Container.RegisterInstance<RtspServer>(server);
                }
                catch (SocketException)
                {
                    IsRtspServerFailed = true;
                    return;
                }
                catch (Exception ex)
                {
                    // Other errors are logged as fatal but not rethrown, and IsRtspServerFailed
                    // stays false in this case.
                    ErrorLogService.Fatal(this.GetType(), "Unexpected error while starting RTSP server.", ex);
                }
            }
        }

        private void RegisterTcpService(ImageProFeatures features)
        {
            // Exactly one TCP server type is registered: the SDS server when SafetyDetectionSystem
            // is licensed, otherwise the standard server.
            if (features.HasFlag(ImageProFeatures.SafetyDetectionSystem))
            {
                Container.RegisterInstance<ImageProSDSTcpServer>(new ImageProSDSTcpServer());
            }
            else
            {
                Container.RegisterInstance<ImageProTcpServer>(new ImageProTcpServer());
            }
        }

        private void CheckForLicensesExtension(Settings settings, ImageProFeatures features, TagStore tagStore, TagCreator tagCreator, VideoService videoService)
        {
            try
            {
                if (features.HasFlag(ImageProFeatures.GlassMeltingMonitor))
                {
                    // Glass settings are parsed from a string application setting. If parsing or
                    // either processor throws, the remaining registrations in this block are
                    // skipped and the error is logged.
                    var glassSettings = GlassFurnaceSettings.FromString(settings.ApplicationSettings.GetSetting("GlassFurnaceSettings").Value);
                    Container.RegisterInstance<GlassFurnaceSettings>(glassSettings);

                    GlassFlameProcessor flameProcessor = new GlassFlameProcessor(settings, videoService, tagCreator, tagStore);
                    Container.RegisterInstance<GlassFlameProcessor>(flameProcessor);

                    // The batch processor takes the flame processor, so the flame processor must
                    // be built and registered first.
                    GlassBatchProcessor batchProcessor = new GlassBatchProcessor(settings, tagCreator, videoService, flameProcessor);
                    Container.RegisterInstance<GlassBatchProcessor>(batchProcessor);
                }
            }
            catch(Exception ex)
            {
                ErrorLogService.Error(this.GetType(), "License extension error", ex);
            }
        }

        private IOpcUAServer RegisterIOpcUAServer(Settings settings , ImageProFeatures features , TagStore tagStore)
        {
            IOpcUAServer opcUAServer = null;

            try
            {
                if (features.HasFlag(ImageProFeatures.OpcUaServer))
                {
                    // Both product flags are passed to the server as separate booleans; a license
                    // can set both.
                    bool isImageProGMM = features.HasFlag(ImageProFeatures.GlassMeltingMonitor);
                    bool isImageProSDS = features.HasFlag(ImageProFeatures.SafetyDetectionSystem);
                    OpcUAServer opcuaServer = new OpcUAServer(tagStore, settings , isImageProGMM, isImageProSDS);
                    Container.RegisterInstance<IOpcUAServer>(opcuaServer);
                    opcUAServer = opcuaServer;
                }
            }
            catch (Exception ex)
            {
                ErrorLogService.Error(this.GetType(), "License for  OPCUA Server is not available.", ex);
            }
            // Null when the feature is absent or construction threw.
            return opcUAServer;
        }
        private ImageProFeatures UpdateSplashScreen(Settings settings)
        {
            ImageProFeatures features = ImageProFeatures.None;

            try
            {
                // Unpacks the license from the product code, machine key and license key and casts
                // its Features to the flags enum. An InvalidLicenseException here leaves features
                // as None and moves to the trial check.
                features = (ImageProFeatures)new Unpacker(settings.ProductCode).Unpack(settings.MachineSettings.MachineKey, settings.LicenseSettings.LicenseKey).Features;

                // Glass takes precedence over SDS; an empty result means neither is licensed, and
                // the initial splash is left alone.
                string splashResource = features.HasFlag(ImageProFeatures.GlassMeltingMonitor) ? GlassSplashResource :
                                           (features.HasFlag(ImageProFeatures.SafetyDetectionSystem) ? SDSSplashResource : string.Empty);

                if (!string.IsNullOrEmpty(splashResource))
                {
                    (Application.Current as App).InitialSplash.Close(TimeSpan.FromMilliseconds(SplashCloseDurationMs));
                    // WPF's Show(true) makes this splash close on its own once the application has
                    // finished loading.
                    new SplashScreen(splashResource).Show(true);
                }

                // A valid license always turns basic mode off.
                SetBasicMode(settings, false);
            }
            catch (InvalidLicenseException)
            {
                // License key is invalid (e.g. user is on a trial), so check for trial
                try
                {
                    // A trial that validates also turns basic mode off, but features stay None, so
                    // none of the feature-gated services are registered.
                    TrialStore trialStore = new TrialStore(settings.ProductCode);
                    trialStore.Validate();

                    SetBasicMode(settings, false);
                }
                catch (InvalidLicenseException)
                {
                    // License key is invalid (e.g. user is on a trial that has expired), enable basic/demo mode
                    SetBasicMode(settings, true);
                }
            }
            catch (Exception ex)
            {
                // Any other error is only logged; basic mode is left unchanged, and features keeps
                // whatever was assigned before the failure, such as the decoded flags if only the
                // splash display threw.
                ErrorLogService.Error(this.GetType(), "Error in Splash screen.", ex);
            }

            return features;
        }

        /// <summary>
        /// Writes only when the value actually changes; turning basic mode on also clears
        /// IsBackupCreated.
        /// </summary>
        private static void SetBasicMode(Settings settings, bool enableBasicMode)
        {
            if (settings.ApplicationSettings.IsBasicMode != enableBasicMode)
            {
                settings.ApplicationSettings.IsBasicMode = enableBasicMode;

                if (settings.ApplicationSettings.IsBasicMode)
                {
                    settings.ApplicationSettings.IsBackupCreated = false;
                }

                // Assigns the property to itself so its setter runs after the nested changes,
                // which were made only through the getter.
                settings.ApplicationSettings = settings.ApplicationSettings;
            }
        }

        private void ConfigureServiceLocator(IContainerRegistry containerRegistry)
        {
            Container = containerRegistry.GetContainer();
            // The provider lambda builds a new adapter on every call, and each adapter wraps the
            // same container.
            ServiceLocator.SetLocatorProvider(() => new UnityServiceLocatorAdapter(Container));
        }
    }
}
