using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Launcher.Core.Diag
{
    /// <summary>
    /// Log en fichero con rotación y últimas N líneas en memoria (para "Copiar diagnóstico").
    /// Cada escritura tolera un fichero bloqueado (AV, OneDrive…) y la línea queda registrada
    /// también en memoria.
    /// </summary>
    public sealed class Log
    {
        public const long DefaultMaxBytes = 1024 * 1024;
        public const int DefaultKeep = 3;
        private const int MemoryLines = 400;

        private readonly string _path;
        private readonly long _maxBytes;
        private readonly int _keep;
        private readonly object _gate = new object();
        private readonly Queue<string> _recent = new Queue<string>();

        /// <summary>
        /// A null directory makes the log memory-only: _path stays null and nothing touches the
        /// disk.
        /// </summary>
        public Log(string directory, string baseName = "launcher", long maxBytes = DefaultMaxBytes, int keep = DefaultKeep)
        {
            Directory = directory;
            _maxBytes = maxBytes;
            _keep = keep;
            if (directory != null)
            {
                _path = Path.Combine(directory, baseName + ".log");
            }
        }

        /// <summary>Log solo en memoria (tests y modo degradado sin escritura en disco).</summary>
        public static Log Memory()
        {
            return new Log(null);
        }

        public string Directory { get; }

        /// <summary>Ruta del log en disco, o null si solo vive en memoria (tests / sin escritura).</summary>
        public string FilePath
        {
            get { return _path; }
        }

        public string LastError { get; private set; }

        /// <summary>Eco de cada línea escrita.</summary>
        public event Action<string> LineWritten;

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Warn(string message)
        {
            Write("WARN", message);
        }

        public void Error(string message, Exception ex = null)
        {
            string full = ex == null ? message : message + " :: " + Describe(ex);
            // Set before writing, so it holds the full message and exception chain even if the
            // file write fails.
            LastError = full;
            Write("ERROR", full);
        }

        /// <summary>Últimas líneas: de la memoria si bastan; si no, del fichero si es legible.</summary>
        public IReadOnlyList<string> Tail(int count)
        {
            lock (_gate)
            {
                // The in-memory ring already holds the launcher session's own history at near-zero
                // cost. Only fall back to reading the file for a short-lived launcher that emitted
                // fewer lines than requested, so the common path does no file I/O and no UTF-8 decode.
                if (_recent.Count >= count || _path == null)
                {
                    return TailFromMemory(count);
                }
                // Reached only when memory holds fewer than count lines. The ring keeps at most
                // 400, so any larger count always reads the file. The file may also hold earlier
                // sessions' lines.
                List<string> fromFile = new List<string>();
                try
                {
                    if (File.Exists(_path))
                    {
                        string[] all = File.ReadAllLines(_path, Encoding.UTF8);
                        for (int i = Math.Max(0, all.Length - count); i < all.Length; i++)
                        {
                            fromFile.Add(all[i]);
                        }
                    }
                }
                catch
                {
                    // log bloqueado por un proceso externo — devolvemos lo que hay en memoria
                }
                // An empty, missing or locked file falls back to memory.
                if (fromFile.Count == 0)
                {
                    return TailFromMemory(count);
                }
                return fromFile;
            }
        }

        private IReadOnlyList<string> TailFromMemory(int count)
        {
            string[] arr = _recent.ToArray();
            int start = Math.Max(0, arr.Length - count);
            List<string> tail = new List<string>(arr.Length - start);
            for (int i = start; i < arr.Length; i++)
            {
                tail.Add(arr[i]);
            }
            return tail;
        }

        private void Write(string level, string message)
        {
            // Line breaks inside a message are flattened, so each entry is exactly one line in the
            // file: "a\r\nb" becomes "a  | b".
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] "
                          + (message ?? string.Empty).Replace("\r", " ").Replace("\n", " | ");
            // One lock covers the ring and the file append, so lines from different threads never
            // interleave and rotation never runs twice at once.
            lock (_gate)
            {
                _recent.Enqueue(line);
                while (_recent.Count > MemoryLines)
                {
                    _recent.Dequeue();
                }
                if (_path != null)
                {
                    TryAppend(line);
                }
            }
            try
            {
                // Raised outside the lock, so a slow subscriber does not hold up other writers.
                LineWritten?.Invoke(line);
            }
            catch
            {
                // un suscriptor que falla no debe tumbar el hilo que escribe el log
            }
        }

        private void TryAppend(string line)
        {
            try
            {
                // Recreating the folder on each write means a deleted log folder comes back with
                // the next line.
                System.IO.Directory.CreateDirectory(Directory);
                // Rotation runs before the append, so the active file can exceed _maxBytes by at
                // most one line.
                RotateIfNeeded();
                // Other processes may read, write, rename or delete the file while this handle is
                // open.
                using (FileStream fs = new FileStream(_path, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete))
                using (StreamWriter writer = new StreamWriter(fs, new UTF8Encoding(false)))
                {
                    writer.WriteLine(line);
                }
            }
            catch
            {
                // fichero bloqueado o disco lleno: el log nunca puede matar el lanzador
            }
        }

        private void RotateIfNeeded()
        {
            FileInfo fi = new FileInfo(_path);
            if (!fi.Exists || fi.Length < _maxBytes)
            {
                return;
            }
            string dir = fi.DirectoryName;
            string stem = Path.GetFileNameWithoutExtension(fi.Name);
            string ext = fi.Extension;
            // Example with keep 3: launcher.2.log moves to launcher.3.log, launcher.1.log to
            // launcher.2.log, and launcher.log to launcher.1.log. The old launcher.3.log is
            // deleted first. Starting from the oldest means nothing is overwritten before it
            // moves. With keep 0 or less, the loop never runs and the file never rotates.
            for (int i = _keep; i >= 1; i--)
            {
                string src = i == 1 ? _path : Path.Combine(dir, stem + "." + (i - 1) + ext);
                string dst = Path.Combine(dir, stem + "." + i + ext);
                if (File.Exists(src))
                {
                    try
                    {
                        if (File.Exists(dst))
                        {
                            File.Delete(dst);
                        }
                        File.Move(src, dst);
                    }
                    catch
                    {
                        // AV/indexador con el fichero abierto: seguimos escribiendo en el actual
                    }
                }
            }
        }

        public static string Describe(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            Exception cur = ex;
            // Lists at most five exceptions, outermost first, as in "IOException: a <-
            // UnauthorizedAccessException: b". Only type names and messages are included, no stack
            // traces.
            for (int depth = 0; cur != null && depth < 5; cur = cur.InnerException, depth++)
            {
                if (depth > 0)
                {
                    sb.Append(" <- ");
                }
                sb.Append(cur.GetType().Name).Append(": ").Append(cur.Message);
            }
            return sb.ToString();
        }
    }
}
