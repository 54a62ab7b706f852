using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Launcher.Core.Crypto;
using Launcher.Core.Diag;
using Launcher.Core.Lang;

namespace Launcher.Core.Game {
    public sealed class GameLaunchRequest {
        public GameLaunchRequest(string gameDir, string exeName) {
            GameDir = gameDir;
            ExeName = exeName;
            // Taken from the running OS by default. It is settable so VerbFor can be driven with
            // other values.
            OsMajor = Environment.OSVersion.Version.Major;
        }

        /// <summary>Where the game is; used as working dir.</summary>
        public string GameDir { get; }
        public string ExeName { get; }

        /// <summary>Full path to the EXE.</summary>
        public string ExePath { get { return Path.Combine(GameDir, ExeName); } }

        /// <summary>Login account. If it is null or empty, the game starts without login.</summary>
        public string Account { get; set; }

        /// <summary>
        /// Clear-text password. It only goes to the game as its MD5 in <c>-p</c>
        /// (see <see cref="GameLauncher.BuildArguments(string, string, string)"/>).
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Language of the launcher at launch time. Selects the code page used for the MD5 of <c>-p</c>
        /// (<see cref="PasswordDigest"/>).
        /// </summary>
        public string Lang { get; set; }
        public bool HasLogin {
            get { return !string.IsNullOrEmpty(Account) && !string.IsNullOrEmpty(Password); }
        }

        /// <summary>
        /// Major version of the operating system, used by <see cref="GameLauncher.VerbFor"/>.
        /// </summary>
        public int OsMajor { get; set; }
    }

    /// <summary>
    /// What the launch left, for the UI and the log.
    /// </summary>
    public sealed class GameLaunchResult {
        /// <summary>PID of the started process.</summary>
        public int Pid { get; set; }
        /// <summary>Absolute path of the EXE that was opened, for the log.</summary>
        public string ExePath { get; set; } = string.Empty;
        /// <summary>
        /// Shell verb used: <c>open</c> or <c>runas</c>.
        /// </summary>
        public string Verb { get; set; } = string.Empty;
        /// <summary>Command line as it was executed, with the MD5 masked.</summary>
        public string ArgumentsMasked { get; set; } = string.Empty;
        /// <summary>
        /// PIDs of the client that were already running from the same dir when the launch was requested.
        /// </summary>
        public IReadOnlyList<int> AlreadyRunning { get; set; } = new int[0];
        /// <summary>
        /// Whether the game was started with account and password.
        /// </summary>
        public bool WithLogin { get; set; }
        /// <summary>
        /// Whether the <c>client.ini</c> cleanup removed the retail TW chat tab names.
        /// </summary>
        public bool ChatTabsFixed { get; set; }
    }

    /// <summary>
    /// A failed launch, with its category.
    /// </summary>
    public sealed class GameLaunchException : Exception {
        public GameLaunchException(GameLaunchErrorKind kind, string message, Exception inner = null)
            : base(message, inner) {
            Kind = kind;
        }

        /// <summary>
        /// Variant with localised text: the message is taken from it as a fallback, and
        /// the UI prints it in the current language via <see cref="Text"/>.
        /// </summary>
        public GameLaunchException(GameLaunchErrorKind kind, UiText text, Exception inner = null)
            : base(text.Text, inner) {
            Kind = kind;
            Text = text;
        }

        public GameLaunchErrorKind Kind { get; }

        /// <summary>
        /// Localised text of the error; null when built from a plain message.
        /// </summary>
        public UiText Text { get; }
    }

    public sealed class RunningClients {
        public RunningClients(int count, bool anyUnresponsive) {
            Count = count;
            AnyUnresponsive = anyUnresponsive;
        }

        public int Count { get; }

        public bool AnyUnresponsive { get; }
    }

    /// <summary>
    /// Launch of the real game: runs the EXE with its dir as working dir and with the
    /// arguments <c>EasyFun -a {account} -p {MD5(password)}</c>.
    /// </summary>
    public static class GameLauncher {
        /// <summary>First argument the game expects.</summary>
        public const string Marker = "EasyFun";

        static readonly object LaunchTokenGate = new object();

        // ------------------------------------------------- pure functions (tested) --
        /// <summary>
        /// Shell verb for the launch: <c>runas</c> when <c>OS.Major == 6</c>, <c>open</c> otherwise.
        /// </summary>
        public static string VerbFor(int osMajor) {
            // Only major version 6 gets runas. Majors 5 and 10 get open.
            return osMajor == 6 ? "runas" : "open";
        }

        /// <summary>
        /// Builds the command tail: <c>EasyFun -a {account} -p {MD5(password)}</c>. Without
        /// login appends only the marker.
        /// </summary>
        public static string BuildArguments(string account, string password) {
            return BuildArguments(account, password, null);
        }

        /// <summary>
        /// Like <see cref="BuildArguments(string, string)"/>, but the MD5 of <c>-p</c> uses the
        /// code page of <paramref name="lang"/>.
        /// </summary>
        public static string BuildArguments(string account, string password, string lang) {
            // If either value is empty, only the marker is passed and the game starts without
            // login.
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(password)) return Marker;
            // The account is quoted only when needed. The MD5 hex never needs quoting. The code
            // page chosen from lang changes the digest for non-ASCII passwords, so the same
            // password can hash differently per language.
            return Marker + " -a " + Quote(account) + " -p " + PasswordDigest.Md5Hex(password, PasswordDigest.CodePageFor(lang));
        }

        /// <summary>
        /// Validates account/password: not empty, at most 64 chars and no control characters.
        /// </summary>
        public static bool IsValidCredentialValue(string value, out string error) {
            error = null;
            if (string.IsNullOrEmpty(value)) { error = "vacío"; return false; }
            if (value.Length > 64) { error = "demasiado largo"; return false; }
            foreach (char c in value) {
                if (char.IsControl(c)) { error = "caracteres de control"; return false; }
            }
            return true;
        }

        static string Quote(string v) {
            // only values with spaces, tabs or quotes get quoted
            if (v.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return v;
            // For example, my name becomes "my name", and a"b becomes "a\"b".
            return "\"" + v.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Hides the MD5 of the password in the argument string for log and UI.
        /// </summary>
        public static string MaskArguments(string args) {
            if (string.IsNullOrEmpty(args)) return args;
            // the token after -p is the MD5; tokens respect quotes so a quoted -a value
            // does not shift the position.
            StringBuilder sb = new StringBuilder();
            List<string> tokens = Tokenize(args);
            for (int i = 0; i < tokens.Count; i++) {
                if (i > 0) sb.Append(' ');
                // The token right after "-p" is masked, in any case. "EasyFun -a "a b" -p 1f2e"
                // becomes "EasyFun -a "a b" -p ***".
                if (i > 0 && string.Equals(tokens[i - 1], "-p", StringComparison.OrdinalIgnoreCase)) {
                    sb.Append("***");
                } else {
                    sb.Append(tokens[i]);
                }
            }
            return sb.ToString();
        }

        // Splits on spaces outside quotes; quotes stay in the token.
        static List<string> Tokenize(string args) {
            List<string> tokens = new List<string>();
            StringBuilder current = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < args.Length; i++) {
                char c = args[i];
                // Quotes toggle the state and stay in the token. An unbalanced quote keeps the
                // rest of the string as one token.
                if (c == '"') { inQuotes = !inQuotes; current.Append(c); continue; }
                if (c == ' ' && !inQuotes) {
                    if (current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); }
                    continue;
                }
                current.Append(c);
            }
            if (current.Length > 0) tokens.Add(current.ToString());
            return tokens;
        }

        /// <summary>Builds the <see cref="ProcessStartInfo"/> without launching anything.</summary>
        public static ProcessStartInfo BuildStartInfo(GameLaunchRequest request) {
            string arguments = BuildArguments(request.Account, request.Password, request.Lang);
            return new ProcessStartInfo(request.ExePath, arguments) {
                WorkingDirectory = request.GameDir,
                UseShellExecute = true,
                Verb = VerbFor(request.OsMajor)
            };
        }

        // --------------------------------------------------------- side effect --------
        /// <summary>
        /// Launches the game. Throws <c>ExeNotFound</c> if the EXE is not in the dir,
        /// <c>InvalidLogin</c> for a bad account or password, <c>ElevationCancelled</c> if UAC
        /// is declined and <c>StartFailed</c> for the rest of faults.
        /// </summary>
        /// <remarks>
        /// <c>UseShellExecute = true</c> is needed for the <c>runas</c> verb.
        /// </remarks>
        public static GameLaunchResult Launch(GameLaunchRequest request, Log log = null) {
            if (!File.Exists(request.ExePath)) {
                throw new GameLaunchException(GameLaunchErrorKind.ExeNotFound,
                    Msg.LaunchNotFound(request.ExePath));
            }

            // If either account or password is given, both must be valid;
            // with neither the game starts without login.
            if (!string.IsNullOrEmpty(request.Account) || !string.IsNullOrEmpty(request.Password)) {
                string reason;
                if (!IsValidCredentialValue(request.Account, out reason)) {
                    throw new GameLaunchException(GameLaunchErrorKind.InvalidLogin,
                        Msg.BadUser(reason ?? string.Empty));
                }
                if (!IsValidCredentialValue(request.Password, out reason)) {
                    throw new GameLaunchException(GameLaunchErrorKind.InvalidLogin,
                        Msg.BadPassword(reason ?? string.Empty));
                }
            }

            ProcessStartInfo info = BuildStartInfo(request);
            GameLaunchResult result = new GameLaunchResult {
                ExePath = request.ExePath,
                Verb = info.Verb,
                ArgumentsMasked = MaskArguments(info.Arguments),
                AlreadyRunning = FindRunning(request.GameDir, request.ExeName),
                WithLogin = request.HasLogin
            };
            if (result.AlreadyRunning.Count > 0) {
                if (log != null) log.Warn("ya hay " + result.AlreadyRunning.Count + " proceso(s) " + request.ExeName
                    + " corriendo desde " + request.GameDir + " (pid " + string.Join(",", result.AlreadyRunning)
                    + ")");
            } else {
                // No client is running, so client.ini can be cleaned before the game reads it.
                result.ChatTabsFixed =
                    ChatTabsFix.Apply(Path.Combine(request.GameDir, ChatTabsFix.FileName), log) == ChatTabsFixState.Removed;
            }
            try {
                // The launch token is handed to the child through the environment: it is set
                // just before Start and restored right after, under a lock so that two launches
                // do not mix their tokens.
                lock (LaunchTokenGate) {
                    // The previous value may be null. Restoring null removes the variable again.
                    string savedToken = Environment.GetEnvironmentVariable("TORDARA_LAUNCH_TOKEN");
                    Environment.SetEnvironmentVariable("TORDARA_LAUNCH_TOKEN", Crypto.LaunchToken.Make());
                    try {
                        using (Process process = Process.Start(info)) {
                            if (process == null) {
                                // With UseShellExecute Process.Start can return null.
                                throw new GameLaunchException(GameLaunchErrorKind.StartFailed,
                                    Msg.LaunchFailed("Process.Start devolvió null", "Process.Start devolvió null"));
                            }
                            // Only the PID is kept. The Process object is disposed right away and
                            // the game is not waited on.
                            result.Pid = process.Id;
                        }
                    } finally {
                        Environment.SetEnvironmentVariable("TORDARA_LAUNCH_TOKEN", savedToken);
                    }
                }
            } catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) {
                // Declining UAC gives Win32Exception(1223).
                if (log != null) log.Warn("lanzamiento cancelado por el usuario (UAC)");
                throw new GameLaunchException(GameLaunchErrorKind.ElevationCancelled,
                    Msg.LaunchUacCancelled(), ex);
            } catch (GameLaunchException) {
                throw;
            } catch (Exception ex) {
                // Every other failure is reported as StartFailed, with the original exception
                // attached.
                if (log != null) log.Error("no se pudo lanzar " + request.ExePath, ex);
                throw new GameLaunchException(GameLaunchErrorKind.StartFailed,
                    Msg.LaunchFailed("no se pudo lanzar el juego: " + ex.Message, ex.Message), ex);
            }
            if (log != null) log.Info("juego lanzado pid=" + result.Pid + " verb=" + result.Verb
                + " cwd=" + request.GameDir + " args=" + result.ArgumentsMasked);
            return result;
        }

        /// <summary>
        /// Limited query access is enough to read the image path.
        /// </summary>
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr hProcess, uint flags,
            System.Text.StringBuilder exeName, ref int size);

        /// <summary>
        /// PIDs of processes named like the EXE whose image lies inside <paramref name="gameDir"/>.
        /// A process whose image path cannot be read is counted too.
        /// </summary>
        public static IReadOnlyList<int> FindRunning(string gameDir, string exeName) {
            List<int> pids = new List<int>();
            string baseName = Path.GetFileNameWithoutExtension(exeName);
            // A trailing backslash is forced so that "C:\Game2" does not match the prefix of
            // "C:\Game".
            string prefix = Path.GetFullPath(gameDir).TrimEnd('\\') + "\\";
            Process[] all;
            try {
                all = Process.GetProcessesByName(baseName); // Not sensitive to uppercase/lowercase
            } catch {
                return pids;
            }
            foreach (Process p in all) {
                try {
                    string path = TryGetImagePath(p.Id);
                    // If the path cannot be read the process still counts as a client.
                    if (path == null || path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) pids.Add(p.Id);
                } catch {
                    // the process went away meanwhile.
                } finally {
                    p.Dispose();
                }
            }
            return pids;
        }

        public static RunningClients DescribeRunning(string gameDir, string exeName) {
            IReadOnlyList<int> pids = FindRunning(gameDir, exeName);
            // A client without main window or not responding counts as unresponsive.
            bool anyUnresponsive = false;
            foreach (int pid in pids) {
                try {
                    using (Process p = Process.GetProcessById(pid)) {
                        // A process without a main window counts as unresponsive, including one
                        // that is still starting up.
                        if (p.MainWindowHandle == IntPtr.Zero || !p.Responding) anyUnresponsive = true;
                    }
                } catch {
                    // the process went away meanwhile.
                }
            }
            return new RunningClients(pids.Count, anyUnresponsive);
        }

        static string TryGetImagePath(int pid) {
            // Failure to open the process returns null, which FindRunning counts as a client.
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try {
                var sb = new System.Text.StringBuilder(1024);
                int size = sb.Capacity;
                // Size goes in as the buffer capacity and comes back as the characters written.
                // Paths longer than 1024 characters fail and return null.
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
            } finally {
                // The handle is closed on every path, including when the query fails.
                CloseHandle(h);
            }
        }
    }
}
