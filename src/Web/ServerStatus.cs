/*
 * Snapshot of a server check. A Source of "none" marks the status as unknown, and the factory
 * methods build such results carrying an error.
 */
using System;
using System.Collections.Generic;
using Launcher.Core.Lang;

namespace Launcher.Core.Web
{
    public sealed class ServerStatus
    {
        public string Source { get; set; } = "none";
        /// <summary>
        /// Nullable fields stay null when the check did not report them, and IsOnline simply
        /// mirrors Login.
        /// </summary>
        public bool? Login { get; set; }
        public int? Online { get; set; }
        public IReadOnlyList<bool> Zones { get; set; } = new bool[0];
        public DateTime CheckedAt { get; set; } = DateTime.Now;
        public string UpdatedAt { get; set; }
        public string Error { get; set; }
        public UiText ErrorText { get; set; }
        public bool Known => Source != "none";
        public bool? IsOnline => Login;

        public static ServerStatus Unknown(string error)
        {
            return new ServerStatus { Source = "none", Error = error };
        }

        public static ServerStatus UnknownText(UiText error)
        {
            // Error is copied from the localized text so callers reading either field see the same
            // message.
            return new ServerStatus { Source = "none", Error = error.Text, ErrorText = error };
        }
    }
}
