/*
 * Parses the windowed launcher's arguments into read-only settings and can render them back as a
 * summary for the log. Parse reads the arguments once, matching flags case-insensitively. A value
 * flag reads the next argument and skips it, and unknown arguments are ignored. Some flags imply
 * others: --screenshot turns on Demo, and --selftest-play turns on SelfTest. Describe rebuilds a
 * flag string from the parsed state with credentials masked, and App writes it to the startup log.
 */
using System;
using System.Collections.Generic;

namespace Launcher.UI
{
    public sealed class LaunchOptions
    {
        public bool NoReborn { get; private set; }
        /// <summary>
        /// Stays 0 unless a positive integer follows the flag; Describe only shows it when it is
        /// above 0.
        /// </summary>
        public int RebornParentPid { get; private set; }                // --reborn-parent <pid>
        public string Account { get; private set; }
        public string Password { get; private set; }
        public string Server { get; private set; }
        public bool AutoPlay { get; private set; }
        public string Lang { get; private set; }       // --lang
        public string UiLang { get; private set; }     // --ui-lang (idioma de la UI del launcher; por defecto el del SO)
        public bool Verify { get; private set; }
        public bool SelfTest { get; private set; }
        public bool SelfTestPlay { get; private set; }      // --selftest-play
        public bool NoRemoteConfig { get; private set; }
        public bool NoUpdate { get; private set; }
        public bool KeepOpen { get; private set; }
        public bool ForceFallback { get; private set; }
        public bool Demo { get; private set; }               // --demo
        public string Screenshot { get; private set; }       // --screenshot <png> / --screenshot-live <png>: captura y sale
        /// <summary>Milisegundos de espera antes de la captura: 3000 en --demo, 8000 en vivo.</summary>
        public int ScreenshotDelayMs { get { return Demo ? 3000 : 8000; } }
        /// <summary>
        /// Starts as an empty array so it is never null; Parse stores a clone, so later edits to
        /// the caller's array do not reach it.
        /// </summary>
        public string[] RawArgs { get; private set; } = Array.Empty<string>();
        public List<string> Mirrors { get; } = new List<string>();       // --mirror <url> (repetible)

        /// <summary>
        /// Flags are emitted in this fixed order, not the order given; for example "--demo -p x -a
        /// bob" is described as "-a *** -p *** --demo".
        /// </summary>
        public string Describe()
        {
            var p = new List<string>();
            if (NoReborn) p.Add("-noreborn");
            if (RebornParentPid > 0) p.Add("--reborn-parent " + RebornParentPid);
            if (Account != null) p.Add("-a ***");
            if (Password != null) p.Add("-p ***");
            if (Server != null) p.Add("-s " + Server);
            if (AutoPlay) p.Add("-g");
            if (Lang != null) p.Add("--lang " + Lang);
            if (UiLang != null) p.Add("--ui-lang " + UiLang);
            if (Verify) p.Add("--verify");
            // Because --selftest-play also sets SelfTest, the plain --selftest token is written
            // only when SelfTestPlay is off, so the output holds one of the two.
            if (SelfTest && !SelfTestPlay) p.Add("--selftest");
            if (SelfTestPlay) p.Add("--selftest-play");
            foreach (var m in Mirrors) p.Add("--mirror " + m);
            if (NoRemoteConfig) p.Add("--no-remote-config");
            if (NoUpdate) p.Add("--no-update");
            if (KeepOpen) p.Add("--keep-open");
            if (ForceFallback) p.Add("--force-fallback");
            if (Demo) p.Add("--demo");
            // The form is chosen from Demo, so "--screenshot-live x --demo" is described as
            // "--demo --screenshot x".
            if (Screenshot != null) p.Add((Demo ? "--screenshot " : "--screenshot-live ") + Screenshot);
            return string.Join(" ", p);
        }

        public static LaunchOptions Parse(string[] args)
        {
            var o = new LaunchOptions { RawArgs = (string[])args.Clone() };
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string next = i + 1 < args.Length ? args[i + 1] : null;
                // Arguments matching no case fall through with no effect; unlike CliOptions, there
                // is no positional list.
                switch (a.ToLowerInvariant())
                {
                    case "-noreborn": o.NoReborn = true; break;
                    // The following argument is skipped even when it is not a positive integer,
                    // which leaves RebornParentPid at 0.
                    case "--reborn-parent": { int pv; if (int.TryParse(next, out pv) && pv > 0) o.RebornParentPid = pv; i++; break; }
                    case "-a": o.Account = next; i++; break;
                    case "-p": o.Password = next; i++; break;
                    case "-s": o.Server = next; i++; break;
                    case "-g": o.AutoPlay = true; break;
                    // Whatever follows -l is taken as its value and is never parsed as a flag.
                    case "-l": i++; break;                      // se acepta y descarta
                    case "--lang": o.Lang = next; i++; break;
                    case "--ui-lang": o.UiLang = next; i++; break;
                    case "--verify": o.Verify = true; break;
                    case "--selftest": o.SelfTest = true; break;
                    case "--selftest-play": o.SelfTest = true; o.SelfTestPlay = true; break;
                    // Blank or missing values are skipped but still consumed, and kept values are
                    // trimmed.
                    case "--mirror": if (!string.IsNullOrWhiteSpace(next)) o.Mirrors.Add(next.Trim()); i++; break;
                    case "--no-remote-config": o.NoRemoteConfig = true; break;
                    case "--no-update": o.NoUpdate = true; break;
                    case "--keep-open": o.KeepOpen = true; break;
                    case "--force-fallback": o.ForceFallback = true; break;
                    case "--demo": o.Demo = true; break;
                    // Both screenshot flags write the same property, so the last one given wins,
                    // but Demo stays on once any --screenshot has set it.
                    case "--screenshot":      o.Screenshot = next; o.Demo = true; i++; break;   // fuerza --demo
                    case "--screenshot-live": o.Screenshot = next; i++; break;
                }
            }
            return o;
        }
    }
}
