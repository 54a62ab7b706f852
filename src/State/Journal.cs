using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Launcher.Core.Diag;

namespace Launcher.Core.State
{
    /// <summary>
    /// Resultado de la recuperación trifásica.
    /// </summary>
    public sealed class JournalRecovery
    {
        public List<string> Incomplete { get; } = new List<string>();

        public int TmpFilesRemoved { get; set; }

        public bool HadEntries { get; set; }
    }

    /// <summary>
    /// **Journal trifásico** (`state/journal.log`): `BEGIN path CRC` → escritura
    /// atómica → `COMMIT path`.
    ///
    /// Recuperación al arrancar: hay un `BEGIN` sin `COMMIT` coincidente ⇒ la ronda se
    /// interrumpió ⇒ se limpia tempDir y se descarta el journal. Disciplina del repositorio:
    /// flush en cada línea; acceso serializado bajo el gate.
    /// </summary>
    public sealed class Journal : IDisposable
    {
        private readonly Log _log;

        private FileStream _stream;

        private StreamWriter _writer;

        private readonly object _gate = new object();

        public Journal(string filePath, Log log = null)
        {
            FilePath = filePath;
            _log = log;
        }

        public string FilePath { get; }

        /// <summary>
        /// Fase de recuperación: si quedó un journal con entradas sin cerrar, se limpia
        /// <paramref name="tmpDir"/>; el journal se descarta siempre que exista.
        /// </summary>
        public JournalRecovery Recover(string tmpDir)
        {
            var result = new JournalRecovery();
            lock (_gate)
            {
                CloseWriter();

                if (File.Exists(FilePath))
                {
                    // Paths match without regard to case, because of how Windows resolves file
                    // names.
                    var open = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string[] lines;
                    // An unreadable journal is treated as empty, so no recovery is done, but the
                    // file is still deleted below.
                    try { lines = System.IO.File.ReadAllLines(FilePath, System.Text.Encoding.UTF8); }
                    catch (Exception e) { _log?.Warn("journal ilegible: " + e.Message); lines = new string[0]; }

                    foreach (string raw in lines)
                    {
                        string line = raw.Trim();
                        if (line.Length == 0) continue;
                        result.HadEntries = true;

                        if (line.StartsWith("BEGIN ", StringComparison.Ordinal))
                        {
                            // A BEGIN line holds "path crc"; the path is cut at the last space so
                            // paths with spaces survive. For example, "a b.dat 123" gives the path
                            // "a b.dat".
                            string rest = line.Substring(6).Trim();
                            int lastSpace = rest.LastIndexOf(' ');
                            string path = lastSpace > 0 ? rest.Substring(0, lastSpace).Trim() : rest;
                            // A repeated BEGIN for the same path overwrites the earlier one, so a
                            // single COMMIT closes it.
                            open[path] = rest;
                        }
                        else if (line.StartsWith("COMMIT ", StringComparison.Ordinal))
                        {
                            open.Remove(line.Substring(7).Trim());
                        }
                        // DELETE no deja estado abierto
                    }

                    foreach (var kv in open) result.Incomplete.Add(kv.Key);

                    if (result.Incomplete.Count > 0)
                    {
                        _log?.Warn("journal: " + result.Incomplete.Count +
                                  " entrada(s) BEGIN sin COMMIT (cierre a mitad): se limpia " + tmpDir);
                        // The temp directory is cleaned only when some BEGIN has no COMMIT; a
                        // journal with every entry committed leaves the temp files alone.
                        result.TmpFilesRemoved = CleanTmp(tmpDir);
                    }

                    // The journal is always deleted after reading, so the same interruption is
                    // never recovered twice.
                    try { File.Delete(FilePath); }
                    catch (Exception e) { _log?.Warn("journal: no se pudo truncar: " + e.Message); }
                }
            }
            return result;
        }

        /// <summary>Borra los ficheros de tempDir (recursivo) y devuelve cuántos se eliminaron.</summary>
        private int CleanTmp(string tmpDir)
        {
            int removed = 0;
            try
            {
                if (!Directory.Exists(tmpDir)) return 0;
                foreach (string file in Directory.GetFiles(tmpDir, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // Read-only files could not be deleted otherwise.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                        removed++;
                    }
                    catch
                    {
                        // mejor esfuerzo
                    }
                }
            }
            catch (Exception e)
            {
                _log?.Warn("journal: limpieza de tmp: " + e.Message);
            }
            return removed;
        }

        public void Begin(string manifestPath, uint crc)
        {
            // The CRC is written in invariant culture so that Recover can split it off the path as
            // a single trailing token.
            Append("BEGIN " + manifestPath + " " + crc.ToString(CultureInfo.InvariantCulture));
        }

        public void Commit(string manifestPath)
        {
            Append("COMMIT " + manifestPath);
        }

        public void Delete(string manifestPath)
        {
            Append("DELETE " + manifestPath);
        }

        /// <summary>
        /// Cierre limpio de la ronda: se cierra el escritor y se borra el fichero del journal.
        /// </summary>
        public void Reset()
        {
            lock (_gate)
            {
                CloseWriter();
                try { if (File.Exists(FilePath)) File.Delete(FilePath); }
                catch { /* mejor esfuerzo */ }
            }
        }

        private void Append(string line)
        {
            lock (_gate)
            {
                try
                {
                    if (_writer == null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(FilePath) ?? ".");
                        _stream = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                        _writer = new StreamWriter(_stream, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
                    }
                    _writer.WriteLine(line);
                    // Flush(true) pushes the data to disk, not just to the OS cache, so a BEGIN is
                    // durable before the atomic write it guards.
                    _stream.Flush(true);
                }
                catch (Exception e)
                {
                    // El journal no debe abortar la ronda: la consecuencia es degradación (no se podría
                    // recuperar un cierre a mitad). Se reporta y se sigue.
                    _log?.Warn("journal: no se pudo escribir '" + line + "': " + e.Message);
                }
            }
        }

        private void CloseWriter()
        {
            try { _writer?.Dispose(); } catch { }
            try { _stream?.Dispose(); } catch { }
            _writer = null;
            _stream = null;
        }

        public void Dispose()
        {
            lock (_gate) CloseWriter();
        }
    }
}
