/*
 * Turns a headless command line into a set of settings in one left-to-right pass over the
 * arguments. Flags are matched case-insensitively. A flag that takes a value reads the argument
 * after it and skips it, and a boolean flag only sets its property. The first argument that does
 * not start with a dash becomes the lowercased Command, and later ones go to Positional. Unknown
 * dash arguments are dropped without error, and the private setters mean only Parse fills the
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Launcher.Core.Cli
{
    public sealed class CliOptions
    {
        /// <summary>
        /// Starts empty rather than null so Parse can test Length == 0 to tell that no command word
        /// has been seen yet.
        /// </summary>
        public string Command { get; private set; } = string.Empty;
        public string Dir { get; private set; }
        public string Lang { get; private set; }
        public string Channel { get; private set; }
        /// <summary>
        /// Holds each --mirror value in the order given; a trailing --mirror with no value adds
        /// nothing.
        /// </summary>
        public List<string> Mirrors { get; } = new List<string>();
        public bool NoRemoteConfig { get; private set; }
        /// <summary>
        /// Null means the flag was absent or its value was not an integer; otherwise the value is
        /// clamped to at least 1, so "--concurrency 0" or "-5" both give 1.
        /// </summary>
        public int? Concurrency { get; private set; }
        /// <summary>
        /// Stored as parsed with no clamping, so zero or negative numbers pass through unchanged.
        /// </summary>
        public int? LimitKbps { get; private set; }
        public string Account { get; private set; }
        public string Password { get; private set; }
        public string Server { get; private set; }
        public bool NoUpdate { get; private set; }
        public bool DryRun { get; private set; }
        public bool Repair { get; private set; }
        public bool Deep { get; private set; }
        public bool DeepAll { get; private set; }
        public string PkgReport { get; private set; }
        public bool Verbose { get; private set; }
        public bool ClearPin { get; private set; }
        public string Blocks { get; private set; }
        public string ManifestFile { get; private set; }
        public bool BypassMaintenance { get; private set; }
        public List<string> Positional { get; } = new List<string>();

        public static CliOptions Parse(string[] args)
        {
            var o = new CliOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // When a is the last element, next is null; a value flag then stores null, and its
                // i++ moves past the end, which ends the loop.
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (a.ToLowerInvariant())
                {
                    case "--dir": o.Dir = next; i++; continue;
                    case "--lang": o.Lang = next; i++; continue;
                    case "--channel": o.Channel = next; i++; continue;
                    case "--mirror": if (next != null) o.Mirrors.Add(next); i++; continue;
                    case "--no-remote-config": o.NoRemoteConfig = true; continue;
                    // The value is skipped even when it fails to parse, so "--concurrency abc foo"
                    // drops "abc" and reads "foo" as the next argument.
                    case "--concurrency": { int v; if (int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) o.Concurrency = Math.Max(1, v); i++; continue; }
                    case "--limit-kbps": { int v; if (int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) o.LimitKbps = v; i++; continue; }
                    case "--account":
                    case "-a": o.Account = next; i++; continue;
                    case "-p":
                    case "--password": o.Password = next; i++; continue;
                    case "--server":
                    case "-s": o.Server = next; i++; continue;
                    case "--no-update": o.NoUpdate = true; continue;
                    case "--dry-run": o.DryRun = true; continue;
                    case "--repair": o.Repair = true; continue;
                    case "--deep": o.Deep = true; continue;
                    case "--deep-all": o.DeepAll = true; continue;
                    case "--pkg-report": o.PkgReport = next; i++; continue;
                    case "--verbose": o.Verbose = true; continue;
                    case "--clear": o.ClearPin = true; continue;
                    case "--blocks": o.Blocks = next; i++; continue;
                    case "--manifest": o.ManifestFile = next; i++; continue;
                    // Here -g sets BypassMaintenance, while the windowed parser in LaunchOptions
                    // reads -g as AutoPlay.
                    case "-g": o.BypassMaintenance = true; continue;
                    default:
                        // Example: ["Update", "x", "--foo"] gives Command "update" and Positional
                        // ["x"], and "--foo" is ignored.
                        if (o.Command.Length == 0 && !a.StartsWith("-", StringComparison.Ordinal))
                            o.Command = a.ToLowerInvariant();
                        else if (!a.StartsWith("-", StringComparison.Ordinal))
                            o.Positional.Add(a);
                        continue;
                }
            }
            return o;
        }
    }
}
