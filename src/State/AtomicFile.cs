using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Launcher.Core.State
{
    /// <summary>
    /// Escritura **temporal + <c>MoveFileEx</c>**: nunca se escribe sobre el destino; se
    /// sustituye siempre con el fichero completo ya escrito. Antes del reemplazo se
    /// normalizan los atributos del destino.
    /// </summary>
    public static class AtomicFile
    {
        private const uint MOVEFILE_REPLACE_EXISTING = 0x00000001;

        private const uint MOVEFILE_COPY_ALLOWED = 0x00000002;

        private const uint MOVEFILE_WRITE_THROUGH = 0x00000008;

        public const int ERROR_ACCESS_DENIED = 5;

        /// <summary>Error win32 "compartido en uso por otro proceso" (ERROR_SHARING_VIOLATION).</summary>
        public const int ERROR_SHARING_VIOLATION = 32;

        public const int ERROR_LOCK_VIOLATION = 33;

        public const int ERROR_USER_MAPPED_FILE = 1224;

        /// <summary>Fallo del reemplazo; <see cref="IsInUse"/> marca el destino en uso por otro proceso.</summary>
        public sealed class ReplaceException : IOException
        {
            public ReplaceException(int win32Error, bool inUse, string message) : base(message)
            {
                Win32Error = win32Error;
                IsInUse = inUse;
            }

            public int Win32Error { get; }

            public bool IsInUse { get; }
        }

        [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, uint dwFlags);

        /// <summary>¿El destino está tomado por otro proceso AHORA? Se intenta abrirlo en
        /// exclusiva: un error 32/33/1224 indica que otro proceso lo retiene.
        /// </summary>
        public static bool IsLockedByOtherProcess(string path)
        {
            try
            {
                // A missing file counts as not locked, so callers can create it.
                if (!File.Exists(path)) return false; // inexistente ≠ bloqueado
                // Opening with FileShare.None fails if any other handle is open, which is how the
                // check detects a lock.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException e)
            {
                // The low 16 bits of the HRESULT hold the Win32 code, for example 0x80070020 &
                // 0xFFFF = 32, a sharing violation.
                int code = Marshal.GetHRForException(e) & 0xFFFF;
                return code == ERROR_SHARING_VIOLATION || code == ERROR_LOCK_VIOLATION
                    || code == ERROR_USER_MAPPED_FILE;
            }
            catch (UnauthorizedAccessException)
            {
                // falta de permisos: no es señal de que otro proceso lo retenga
                return false;
            }
        }

        /// <summary>
        /// Reemplaza <paramref name="destPath"/> por <paramref name="tempPath"/> de forma atómica.
        /// Normaliza los atributos (quita readonly/oculto/sistema) del destino. Si el destino está
        /// en uso, la excepción lo indica para que el llamador pueda reintentar.
        /// </summary>
        public static void Replace(string tempPath, string destPath)
        {
            string dir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // If the destination is read-only, MoveFileEx with replace fails with access denied,
            // so its attributes are reset first.
            if (File.Exists(destPath))
            {
                try
                {
                    FileAttributes attrs = File.GetAttributes(destPath);
                    if ((attrs & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                        File.SetAttributes(destPath, FileAttributes.Normal);
                }
                catch
                {
                    // si no se pueden normalizar los atributos, el move lo reportará
                }
            }

            // Within one volume this is a rename, so readers see either the old file or the new
            // one, never a partial one.
            if (MoveFileEx(tempPath, destPath,
                MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH))
            {
                return;
            }

            int err = Marshal.GetLastWin32Error();
            // When the source and destination are on different volumes, the call is retried with
            // COPY_ALLOWED; that path is a copy plus delete, not a rename.
            if (err == 17) // ERROR_NOT_SAME_DEVICE
            {
                if (MoveFileEx(tempPath, destPath,
                    MOVEFILE_REPLACE_EXISTING | MOVEFILE_COPY_ALLOWED | MOVEFILE_WRITE_THROUGH))
                {
                    return;
                }
                err = Marshal.GetLastWin32Error();
            }

            // Etiqueta los errores de fichero en uso para que el llamador pueda reintentar.
            string msg = new Win32Exception(err).Message;
            // Access denied is also returned for locked files, so it is marked as in use only when
            // an exclusive open actually fails.
            bool inUse = err == ERROR_SHARING_VIOLATION || err == ERROR_LOCK_VIOLATION
                || err == ERROR_USER_MAPPED_FILE || (err == ERROR_ACCESS_DENIED && IsLockedByOtherProcess(destPath));
            throw new ReplaceException(err, inUse,
                "no se pudo reemplazar " + destPath + ": " + msg + " (win32 " + err + ")");
        }

        /// <summary>Escritura completa atómica (temporal + replace).</summary>
        public static void WriteAllText(string path, string text)
        {
            // The temp file sits next to the destination, so the move is normally on the same
            // volume; any earlier ".tmp" left there is overwritten.
            string tempPath = path + ".tmp";
            File.WriteAllText(tempPath, text, new System.Text.UTF8Encoding(false));
            Replace(tempPath, path);
        }
    }
}
