/*
 * Holds the module's saved settings in three sections (server, game and network), each a
 * SettingSectionStore whose public fields carry attributes that describe how the field is shown
 * and edited in the web settings and, for some fields, how it is provisioned. ARKApplication reads
 * these fields when it builds the launch command line. The output of each section's
 * GetTaggedValues becomes Key=Value pairs on the "?"-separated map URL, while flags such as
 * crossplay and anticheat become separate switches. The network port and IP binding fields also
 * decide where the RCON connection is made after startup.
 */
using ModuleShared;
using System.Net;

#nullable disable

namespace ARKModule
{
public class ARKConfigStore : SettingStore
{
    public ServerSettings Server = new ServerSettings();
    public GameSettings Game = new GameSettings();
    public NetworkSettings Network = new NetworkSettings();

    /// <summary>
    /// Settings read when the server process is built: player limit, passwords, session name, map,
    /// install folder and extra launch flags.
    /// </summary>
    public class ServerSettings : SettingSectionStore
    {
        [WebSetting("Enable Crossplay", "Allow players from different platforms to connect together.")]
        public bool EnableCrossPlay = false;

        [WebSetting("Only allow Epic store players", "Allows connections from users who purchased ARK via the Epic store, and prevents those who purchased on Steam from connecting.")]
        public bool EpicOnly = false;

        [ProvisionSetting("Player Limit", ProvisionBindingType: null, Default: 10)]
        [WebSetting("Player Limit", "The maxmimum number of players that can join the server", AMPConfigName: "MaxPlayers")]
        public int PlayerLimit = 10;

        [WebSetting("Server Password", "A password that users must supply to join the server. Leave blank for none.", AMPConfigName: "ServerPassword")]
        public string ServerPassword = "";

        [WebSetting("Spectator Password", "A password that users must supply to spectate the server. Leave blank for none.", AMPConfigName: "SpectatorPassword")]
        public string SpectatorPassword = "";

        /// <summary>
        /// When left blank, SetupProcess generates a 12-character password for that launch. The
        /// chosen value is passed as ServerAdminPassword on the command line and is also used for
        /// the RCON login and the enablecheats command.
        /// </summary>
        [WebSetting("Server Admin Password", "If required - you can specify a custom password to be used for RCON to administer the server", false, "", "RandomPassword")]
        [StoreEncrypted(false)]
        public string ServerAdminPassword = "";

        [WebSetting("Server Name", "Your servers session name, as it appears in the server list.", AMPConfigName: "SessionName")]
        public string SessionName = "My ARK Server - Powered by AMP";

        /// <summary>
        /// Becomes the first segment of the quoted launch URL, placed before "?listen".
        /// </summary>
        [WebSetting("Map", "Which map the ARK server should start by default")]
        public string MapName = "TheIsland";

        /// <summary>
        /// Base install folder. The server binary is resolved as SteamCMDPath/&lt;app
        /// id&gt;/&lt;platform path&gt;, ModuleMain.PostInit uses it as the steamcmd working
        /// directory, and ARKApplication.BaseDirectory reads and writes it.
        /// </summary>
        public string SteamCMDPath = "./arkSE/";

        [WebSetting("Custom Settings", "Additional settings not specified via the game settings")]
        public Dictionary<string,string> CustomSettings = new Dictionary<string,string>();

        [WebSetting("Custom Flags", "For additional flags to be specified after the main settings in the command line arguments")]
        public string CustomArgs = "";

        [WebSetting("Enable Battleye", "Enable Anticheat")]
        public bool EnableBattlEye = true;

        [WebSetting("Enable Vivox", "Enable Vivox on Steam-only servers")]
        public bool EnableVivox = true;

        /// <summary>
        /// In seconds. SetupRCON multiplies it by 1000 before its first connect, so 30 waits 30000
        /// ms.
        /// </summary>
        [WebSetting("RCON Connection Delay", "How many seconds to wait before attempting to connect to RCON.")]
        public int RCONConnectDelay = 30;
    }

    /// <summary>
    /// Gameplay toggles and the ban list source. They reach the server only through the tagged
    /// values that are joined into the launch URL.
    /// </summary>
    public class GameSettings : SettingSectionStore
    {
        [WebSetting("PvE Only", "Switch to PvE play, disabling PvP combat.", AMPConfigName: "serverPVE")]
        public bool EnablePVE = false;

        [WebSetting("Enable Hardcore Mode", "Reverts players to level 1 upon death", AMPConfigName: "serverHardcore")]
        public bool EnableHardcore = false;

        [WebSetting("PvP structure decay" ,"Decay structures over time in PvP mode", AMPConfigName:"PvPStructureDecay")]
        public bool PvPStructureDecat = false;

        [WebSetting("Force no HUD","Disables the HUD for connected clients", AMPConfigName:"serverForceNoHud")]
        public bool ForceNoHUD = false;

        [WebSetting("Allow 3rd Person View","Letting players use 3rd person gives them a visibility advantage.", AMPConfigName:"allowThirdPersonPlayer")]
        public bool AllowThirdPerson = false;

        [WebSetting("Proximity Voice Chat", "Only allow players to chat with those who are nearby", AMPConfigName: "proximityChat")]
        public bool ProximityVoice = false;

        [WebSetting("Show player map location","Allow players to see exactly where they are on the map", AMPConfigName: "ShowMapPlayerLocation")]
        public bool ShowMapPlayerLocation = false;

        [WebSetting("Ban list URL", "Where to obtain a global banlist from for banned players.", AMPConfigName: "BanListURL")]
        public string BanListURL = "http://playark.com/banlist.txt";
    }

    /// <summary>
    /// Ports and address that are provisioned for the instance. RCON uses RCONPort and IPBinding.
    /// </summary>
    public class NetworkSettings : SettingSectionStore
    {
        [WebSetting("Game Port", "", true, "Port", "UDPPort", "", false, "", "UDP")]
        [ProvisionSetting("Game Port", ProvisionBindingType: "UDPPort", Default: 7777)]
        [RelatedSetting(nameof(IPBinding))]
        public int GamePort = 7777;

        [WebSetting("Query Port", "", true, "QueryPort", "UDPPort", "", false, "", "UDP")]
        [ProvisionSetting("Query Port", ProvisionBindingType: "UDPPort", Default: 27015)]
        public int QueryPort = 27015;

        /// <summary>
        /// Port that SetupRCON connects to.
        /// </summary>
        [WebSetting("RCON Port", "", true, "RCONPort", "TCPPort", "", false, "", "TCP")]
        [ProvisionSetting("RCON Port", ProvisionBindingType: "TCPPort", Default: 32330)]
        public int RCONPort = 32330;

        [WebSetting("IP Binding", "", true, "MultiHome", "IPAddress")]
        [ProvisionSetting("IP Binding",ProvisionBindingType: "IPAddress", Default: "0.0.0.0", URIWeb: "ARK Server Address", URIQuery: "steam://connect/{ARKModule.Network.QueryPort}")]
        [StringSelectionSource(typeof(SelectionSources), "IPSelectionSource")]
        public string IPBinding = IPAddress.Any.ToString();
    }
}
}
