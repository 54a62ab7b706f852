using System;
using System.IO;
using Launcher.Core.Diag;

namespace Launcher.Core.Game {
    /// <summary>
    /// Elimina las claves de la sección <c>[Channel]</c> de <c>client.ini</c> del cliente — saneo automático al lanzar.
    /// </summary>
    /// <remarks>
    /// Solo se tocan si los cuatro nombres de grupo son exactamente los de retail TW; si alguien los
    /// cambió, se dejan como están. El juego regenera los nombres en el idioma actual.
    /// </remarks>
    public static class ChatTabsFix {
        /// <summary>
        /// Used both to find the keys and to check the fingerprint, so all ten keys are removed
        /// from the same section that was checked.
        /// </summary>
        public const string Section     = "Channel";
        public const string FileName    = "client.ini";

        /// <summary>Claves de <c>[Channel]</c> que se eliminan.</summary>
        public static readonly string[] ChannelKeys = {
            "ChannelGroupName1", "ChannelGroupValue1", "ChannelGroupName2", "ChannelGroupValue2",
            "ChannelGroupName3", "ChannelGroupValue3", "ChannelGroupName4", "ChannelGroupValue4",
            "RightChannelGroup", "ChannelVersion"
        };

        /// <summary>Los cuatro nombres de retail TW, tal como se leen del ini (bytes crudos).</summary>
        public static readonly string[] RetailTwNames = { "ºî¦X", "¶¤¥î", "¤½·|", "¾Ô°«" };

        /// <summary>
        /// Quita las claves de <c>[Channel]</c> cuando llevan los nombres de retail TW.
        /// </summary>
        public static ChatTabsFixState Apply(string clientIniPath, Log log = null) {
            // Any load or save failure is logged and returned as Error, so a bad client.ini never
            // stops the launch.
            try {
                if (!File.Exists(clientIniPath)) {
                    return ChatTabsFixState.NoFile;
                }
                IniDocument doc = IniDocument.Load(clientIniPath);
                // The first group name stands in for the whole section. Without it the file is
                // treated as having no [Channel] keys, and nothing is checked or written.
                if (doc.Get(Section, "ChannelGroupName1") == null) {
                    return ChatTabsFixState.NoSection;
                }
                // Sin la huella las claves se dejan tal cual estaban: ni se reescriben, ni se tocan.
                if (!HasRetailTwNames(doc)) {
                    return ChatTabsFixState.Custom;
                }

                // All ten keys go, not just the four names, so the game rebuilds names, values,
                // right group and version together. RemoveKey is called even for keys that are
                // absent.
                foreach (string key in ChannelKeys) {
                    doc.RemoveKey(Section, key);
                }
                doc.Save(clientIniPath);
                log?.Info("client.ini: claves [Channel] con las pestanas TW de retail eliminadas; el juego regenera los nombres en el idioma actual");
                return ChatTabsFixState.Removed;
            } catch (Exception ex) {
                log?.Warn("client.ini: no se pudo limpiar [Channel]: " + ex.Message);
                return ChatTabsFixState.Error;
            }
        }

        /// <summary>
        /// true si los cuatro <c>ChannelGroupNameN</c> coinciden exactamente con <see cref="RetailTwNames"/>.
        /// </summary>
        public static bool HasRetailTwNames(IniDocument doc) {
            // The loop runs over the four names only. The value keys and the version key are never
            // part of the fingerprint.
            for (int i = 0; i < RetailTwNames.Length; i++) {
                string value = doc.Get(Section, "ChannelGroupName" + (i + 1));
                // Values are trimmed but compared ordinally, byte for byte, so any other spelling
                // leaves the file untouched.
                if (value == null || !string.Equals(value.Trim(), RetailTwNames[i], StringComparison.Ordinal)) {
                    return false;
                }
            }
            return true;
        }
    }
}
