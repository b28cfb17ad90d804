/*
 * Entry point of the module. The constructor loads ARKConfigStore and keeps the injected services
 * that ARKApplication reaches through this object. Init creates the application and its web
 * methods. PostInit then obtains the steamcmd helper, points it at the server app and install
 * folder, and routes its output into the console. Only after that does it call
 * ARKApplication.PostInit, which relies on steamcmd being set.
 */
#nullable enable
using ModuleShared;
using steamcmdplugin;

namespace ARKModule
{
    [AMPDependency("steamcmdplugin", "RCONPlugin")]
    public class ModuleMain : AppModule
    {
        internal ARKConfigStore ARKConfig;
        internal IFeatureManager features;
        private ARKApplication? ARKApp;

        internal ILogger log;
        internal IRunningTasksManager taskmgr;
        internal IConfigSerializer config;
        internal Steamcmdhelper steamcmd;
        internal SupportedOS os;

        public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo currentPlatform, IRunningTasksManager taskManager, IFeatureManager features)
        {
            ARKConfig = config.Load<ARKConfigStore>();
            this.features = features;
            
            this.log = log;
            this.taskmgr = taskManager;
            this.config = config;
            this.os = currentPlatform.OS;
        }

        public override bool HasFrontendContent { get=>false; }
        public override IEnumerable<SettingStore> SettingStores => [ARKConfig];

        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {
            ARKApp = new ARKApplication(this);
            APIMethods = new WebMethods(ARKApp);
            Application = ARKApp;
        }

        public override void PostInit()
        {
            steamcmd = features.RequestFeature<Steamcmdhelper>()!;
            steamcmd.CurrentApp = steamcmd.GetAppInfo(376030);
            steamcmd.WorkingDirectory = ARKConfig.Server.SteamCMDPath;
            // Each steamcmd console line is injected into the application console with the source
            // "SteamCMD".
            steamcmd.SteamCMDConsoleOutput += (s, e) => ARKApp!.InjectOutput("SteamCMD", e.Data);
            ARKApp!.PostInit();
        }
    }
}
