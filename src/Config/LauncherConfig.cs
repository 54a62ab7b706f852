using System;
using System.Collections.Generic;

namespace Launcher.Core.Config
{
    /// <summary>
    /// The shape of the config that comes from the server (launcher.json).
    /// Kept as a plain data class so it is easy to parse / validate.
    /// </summary>
    public sealed class LauncherConfig
    {
        /// <summary>Schema version of this config.</summary>
        public int Schema { get; set; } = 1;

        /// <summary>Launcher-self-update policy.</summary>
        public LauncherSection Launcher { get; set; } = new LauncherSection();

        /// <summary>Game-patching policy.</summary>
        public PatchSection Patch { get; set; } = new PatchSection();

        /// <summary>Game files / how to start it.</summary>
        public GameSection Game { get; set; } = new GameSection();

        /// <summary>Where to point the news / status / website links.</summary>
        public UrlsSection Urls { get; set; } = new UrlsSection();

        /// <summary>UI / skinning policy.</summary>
        public UiSection Ui { get; set; } = new UiSection();

        /// <summary>Maintenance banner.</summary>
        public MaintenanceSection Maintenance { get; set; } = new MaintenanceSection();

        /// <summary>
        /// Picks the patch channel for one language.
        /// </summary>
        /// <param name="lang">gfj / gfr / gfk / ...</param>
        /// <param name="pinnedChannel">
        /// The pinned channel value from the launcher's on-disk
        /// <see cref="State.LauncherPrefs"/>. Null / empty means
        /// "follow the global channel for this language".
        /// </param>
        /// <returns>Null if <paramref name="lang"/> isn't a supported translation.</returns>
        public string ChannelFor(string lang, string pinnedChannel = null)
        {
            if (string.IsNullOrEmpty(lang)) return null;
            string channel;
            // Lower-casing still finds lower-case keys if a parser replaces Channels with a
            // case-sensitive dictionary. An unknown language returns null even when a valid pin
            // exists, so a pin can never add a translation.
            if (!Patch.Channels.TryGetValue(lang.ToLowerInvariant(), out channel)) return null;

            // Kill switch: the config can force everyone back to the global channel,
            // overriding any pin.
            if (Patch.IgnorePin) return channel;

            // No (or an invalid) pin → the global channel for this language.
            if (!IsValidChannelRoot(pinnedChannel)) return channel;

            // Return the trimmed form, because validation ran on the trimmed value: " live " gives
            // "live".
            return pinnedChannel.Trim();
        }

        /// <summary>
        /// Guards a pinned channel.
        /// <para/>
        /// The value is appended to the channel path the launcher fetches files from, so this
        /// rejects anything that could change the URL authority (`evil.com`, `@host`, a scheme,
        /// a query string) or traverse out of the channel prefix. Accepted names are
        /// `/`-separated segments made only of letters, digits, '.', '_' and '-'
        /// (`live`, `ETACO`, `build_2026_05_29/build_2026_05_29`), at most 128 characters,
        /// with no empty, "." or ".." segment and no backslash.
        /// </summary>
        public static bool IsValidChannelRoot(string root)
        {
            // Null, empty and whitespace-only pins all count as "no pin", so ChannelFor falls back
            // to the global channel.
            if (string.IsNullOrWhiteSpace(root)) return false;
            string trimmed = root.Trim();
            // The 128-character limit applies after trimming, so surrounding spaces do not count
            // toward it.
            if (trimmed.Length > 128) return false;
            if (trimmed.IndexOf('\\') >= 0) return false;
            // Split keeps empty entries, so "/live", "live/" and "a//b" each yield an empty
            // segment and are rejected below.
            foreach (string segment in trimmed.Split('/'))
            {
                if (segment.Length == 0) return false;      // leading/trailing/double '/'
                // Only exact "." and ".." are path steps. Names such as "v1.2" or "..." contain
                // only allowed characters and pass.
                if (segment == "." || segment == "..") return false;
                foreach (char c in segment)
                {
                    // Explicit ASCII ranges are used because char.IsLetterOrDigit would also
                    // accept non-ASCII letters and digits. Every other character is refused,
                    // including ':', '@', '?', '#', '%' and spaces.
                    bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                              (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-';
                    if (!ok) return false;
                }
            }
            return true;
        }

        /// <summary>Convert to a plain dictionary so a copy of it can be serialised via System.Web.Script.Serialization.</summary>
        public Dictionary<string, object> ToJsonObject()
        {
            // Mirrors, Channels and Message are copied, so changes to the returned dictionary do
            // not reach this config. A null collection makes the copy constructor throw
            // ArgumentNullException. The copied dictionaries use the default case-sensitive
            // comparer.
            return new Dictionary<string, object>
            {
                ["schema"] = Schema,
                ["launcher"] = new Dictionary<string, object>
                {
                    ["minVersion"]    = Launcher.MinVersion,
                    ["latestVersion"] = Launcher.LatestVersion,
                    ["mandatory"]     = Launcher.Mandatory
                },
                ["patch"] = new Dictionary<string, object>
                {
                    ["mirrors"]     = new List<string>(Patch.Mirrors),
                    ["channels"]    = new Dictionary<string, string>(Patch.Channels),
                    ["manifestSig"] = Patch.ManifestSig,
                    ["ignorePin"]   = Patch.IgnorePin
                },
                ["game"] = new Dictionary<string, object>
                {
                    ["exe"]               = Game.Exe,
                    ["server"]            = Game.Server,
                    ["langIni"]           = Game.LangIni,
                    ["translateEnabled"]  = Game.TranslateEnabled
                },
                ["urls"] = new Dictionary<string, object>
                {
                    ["news"]    = Urls.News,
                    ["status"]  = Urls.Status,
                    ["web"]     = Urls.Web,
                    ["discord"] = Urls.Discord,
                    ["guide"]   = Urls.Guide,
                    ["donate"]  = Urls.Donate
                },
                ["ui"] = new Dictionary<string, object>
                {
                    ["theme"]          = Ui.Theme,
                    ["remoteThemeUrl"] = Ui.RemoteThemeUrl
                },
                ["maintenance"] = new Dictionary<string, object>
                {
                    ["active"]  = Maintenance.Active,
                    ["message"] = new Dictionary<string, string>(Maintenance.Message)
                }
            };
        }
    }

    public sealed class LauncherSection
    {
        /// <summary>
        /// Versions are kept as strings exactly as the server sends them. "0.0.0" is the value used
        /// when the server omits them.
        /// </summary>
        public string MinVersion { get; set; } = "0.0.0";
        public string LatestVersion { get; set; } = "0.0.0";
        public bool Mandatory { get; set; } = false;
    }

    public sealed class PatchSection
    {
        public List<string> Mirrors { get; set; } = new List<string>();
        /// <summary>
        /// Keys are compared case-insensitively only while this default instance is kept. Replacing
        /// it through the setter may change that.
        /// </summary>
        public Dictionary<string, string> Channels { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Whether the manifest signature is to be verified.</summary>
        public bool ManifestSig { get; set; } = false;
        /// <summary>
        /// Emergency rollback: when true the launcher patches the global channel no matter
        /// what the player has pinned
        /// (see <see cref="LauncherConfig.ChannelFor"/>).
        /// </summary>
        public bool IgnorePin { get; set; } = false;
    }

    public sealed class GameSection
    {
        public string Exe { get; set; } = "GrandFantasia.exe";
        /// <summary>
        /// An empty Server is exported as an empty string, not null.
        /// </summary>
        public string Server { get; set; } = "";
        public string LangIni { get; set; } = "GFFeatures.ini";
        public bool TranslateEnabled { get; set; } = true;
    }

    public sealed class UrlsSection
    {
        /// <summary>
        /// Empty URLs are exported as empty strings rather than left out.
        /// </summary>
        public string News { get; set; } = "";
        public string Status { get; set; } = "";
        public string Web { get; set; } = "";
        public string Discord { get; set; } = "";
        public string Guide { get; set; } = "";
        public string Donate { get; set; } = "";
    }

    public sealed class UiSection
    {
        /// <summary>Folder name inside the app's themes/ folder.</summary>
        public string Theme { get; set; } = "default";
        /// <summary>Optional URL of a remote theme.</summary>
        public string RemoteThemeUrl { get; set; } = null;
    }

    public sealed class MaintenanceSection
    {
        public bool Active { get; set; } = false;
        /// <summary>
        /// Message is keyed the same way as Channels, and the same comparer caveat applies when it
        /// is replaced.
        /// </summary>
        public Dictionary<string, string> Message { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
