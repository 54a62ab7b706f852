using System;
using System.IO;
using Launcher.Core.Config;
using Launcher.Core.State;

namespace Launcher.Core.Cli
{
    /// <summary>
    /// Modo sin ventana: el primer argumento es un comando; escribe en la consola y devuelve
    /// el código de salida (0 = bien, 1 = fallo, 2 = uso incorrecto).
    /// </summary>
    public static class CliRunner
    {
        public static readonly string[] Commands = { "update", "selfupdate", "verify", "blocks", "play", "pin" };

        public static bool IsCliInvocation(string[] args, out string[] cliArgs)
        {
            cliArgs = args ?? new string[0];
            if (cliArgs.Length == 0) return false;
            foreach (string c in Commands)
            {
                if (string.Equals(cliArgs[0], c, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static int Run(string[] cliArgs)
        {
            return Run(cliArgs, Console.Out);
        }

        public static int Run(string[] cliArgs, TextWriter output)
        {
            CliOptions o = CliOptions.Parse(cliArgs);
            ClientPaths paths = o.Dir != null ? new ClientPaths(o.Dir) : LauncherPaths.Default;
            try
            {
                switch (o.Command)
                {
                    case "pin": return Pin(o, paths, output);
                    default:
                        output.WriteLine("comando desconocido: " + o.Command + " (" + string.Join(", ", Commands) + ")");
                        return 2;
                }
            }
            catch (Exception e)
            {
                output.WriteLine("error: " + e.Message);
                return 1;
            }
        }

        /// <summary>Fija (o quita con --clear) el canal en las preferencias de la carpeta del juego.</summary>
        private static int Pin(CliOptions o, ClientPaths paths, TextWriter output)
        {
            LauncherPrefs prefs = LauncherPrefs.Load(paths.PrefsFile);
            if (o.ClearPin)
            {
                prefs.Channel = null;
                prefs.Save(paths.PrefsFile);
                output.WriteLine("canal fijado quitado (" + paths.PrefsFile + ")");
                return 0;
            }
            string channel = o.Channel ?? (o.Positional.Count > 0 ? o.Positional[0] : null);
            if (!LauncherConfig.IsValidChannelRoot(channel))
            {
                output.WriteLine("canal inválido: " + (channel ?? "(ninguno)") + " — uso: pin <canal> | pin --clear");
                return 2;
            }
            prefs.Channel = channel.Trim();
            prefs.Save(paths.PrefsFile);
            output.WriteLine("canal fijado: " + prefs.Channel + " (" + paths.PrefsFile + ")");
            return 0;
        }
    }
}
