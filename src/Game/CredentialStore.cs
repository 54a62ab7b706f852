using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Launcher.Core.State;

namespace Launcher.Core.Game {
    /// <summary>
    /// Usuario y contraseña guardados.
    /// </summary>
    public sealed class SavedCredentials {
        public SavedCredentials(string user, string password) {
            User = user;
            Password = password;
        }

        public string User { get; }
        public string Password { get; }
    }

    /// <summary>Where the login is stored, encrypted with DPAPI (current user).</summary>
    public sealed class CredentialStore {
        /// <summary>File name of the store.</summary>
        public const string FileName = "creds.bin";

        /// <summary>
        /// These bytes must never change. Any other entropy makes every existing creds.bin
        /// undecryptable, and Load then returns null.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TordaRaLauncher/creds/v1");

        public CredentialStore(string filePath) {
            FilePath = filePath;
        }

        /// <summary>
        /// The default store: <c>creds.bin</c> in the launcher's local data dir.
        /// </summary>
        public static CredentialStore Default {
            get { return new CredentialStore(Path.Combine(LauncherPaths.LocalAppDataDir, FileName)); }
        }

        public string FilePath { get; }

        public bool Exists {
            get { return File.Exists(FilePath); }
        }

        /// <summary>
        /// Encrypts and persists <paramref name="user"/> and <paramref name="password"/>.
        /// </summary>
        public void Save(string user, string password) {
            if (user == null) throw new ArgumentNullException("user");
            if (password == null) throw new ArgumentNullException("password");
            Dictionary<string, object> payload = new Dictionary<string, object> {
                { "user", user }, { "pass", password }, { "v", 1 }
            };
            // The "v" field is written but never checked on load.
            byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
            byte[] cipher;
            try {
                // With CurrentUser scope, only the same Windows user can decrypt the file. Another
                // user or machine gets null from Load.
                cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            } finally {
                // clear the plain buffer so it does not linger in memory
                Array.Clear(plain, 0, plain.Length);
            }

            string dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // replace atomically so the file is never half written.
            string tmp = FilePath + ".tmp";
            // The temp name is fixed, so a leftover .tmp from an earlier save is overwritten.
            File.WriteAllBytes(tmp, cipher);
            AtomicFile.Replace(tmp, FilePath);
        }

        /// <summary>
        /// Decrypts and deserializes. null if the file does not exist, is empty, cannot be
        /// decrypted (other user or machine) or is corrupt. Never throws.
        /// </summary>
        public SavedCredentials Load() {
            try {
                if (!File.Exists(FilePath)) return null;
                byte[] cipher = File.ReadAllBytes(FilePath);
                // An empty file is treated as absent before it reaches Unprotect.
                if (cipher.Length == 0) return null;
                byte[] plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
                try {
                    Dictionary<string, object> data =
                        new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(plain))
                        as Dictionary<string, object>;
                    if (data == null) return null;
                    // A non-string value, such as a number under "user", counts as missing and
                    // yields null.
                    string user = data.TryGetValue("user", out object u) ? u as string : null;
                    string pass = data.TryGetValue("pass", out object p) ? p as string : null;
                    if (user == null || pass == null) return null;
                    return new SavedCredentials(user, pass);
                } finally {
                    Array.Clear(plain, 0, plain.Length);
                }
            } catch (CryptographicException) { return null;
            } catch (System.IO.IOException)  { return null;
            } catch (UnauthorizedAccessException) { return null;
            } catch (ArgumentException) { return null;
            } catch (InvalidOperationException) { return null;
            }
        }

        /// <summary>
        /// Deletes the store. false if it did not exist or could not be deleted.
        /// </summary>
        public bool Clear() {
            try {
                if (!File.Exists(FilePath)) return false;
                File.Delete(FilePath);
                return true;
            } catch {
                return false;
            }
        }
    }
}
