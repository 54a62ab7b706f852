/*
 * Holds an ini file as a list of raw lines, plus the byte order mark, newline style and
 * final-newline flag found at parse time, so ToString reproduces untouched text exactly. Load
 * decodes the bytes as Latin-1 and Parse splits them into lines. Get, Set, RemoveSection and
 * RemoveKey locate sections and keys by case-insensitive name through FindSection, IsSectionHeader
 * and TryParseKey, and edit lines in place. Save writes the result back as Latin-1 through a
 * temporary file. Lookups use the first matching section and the first matching key within it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Launcher.Core.State;

namespace Launcher.Core.Game
{
    /// <summary>
    /// Editor de archivos .ini que preserva los comentarios, las claves y el formato del archivo
    /// (leer-modificar-guardar, sin plantilla ni reordenación).
    /// </summary>
    public sealed class IniDocument
    {
        /// <summary>
        /// Load decodes with Latin-1, so a UTF-8 byte order mark arrives as these three characters;
        /// Parse moves them into _bom and ToString writes them back first.
        /// </summary>
        private const string BomChars = "ï»¿";

        /// <summary>
        /// Lines are stored without terminators; ToString adds the newline back.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Chosen once by Parse and never changed by edits, so added lines follow the file's
        /// existing style.
        /// </summary>
        private string _newLine = "\r\n";
        private string _bom = string.Empty;

        /// <summary>Si el texto original acababa con salto de línea (para no añadir ni quitar uno).</summary>
        public bool EndsWithNewLine { get; private set; } = true;

        public IReadOnlyList<string> Lines
        {
            get { return _lines; }
        }

        public string NewLine
        {
            get { return _newLine; }
        }

        /// <summary>
        /// text must not be null.
        /// </summary>
        public static IniDocument Parse(string text)
        {
            IniDocument doc = new IniDocument();
            if (text.StartsWith(BomChars, StringComparison.Ordinal))
            {
                doc._bom = BomChars;
                text = text.Substring(BomChars.Length);
            }
            else if (text.Length > 0 && text[0] == '\uFEFF')
            {
                doc._bom = "\uFEFF";
                text = text.Substring(1);
            }
            // Any CRLF selects CRLF; otherwise any LF selects LF; text with no newline defaults to
            // CRLF. A mixed file such as "a\nb\r\nc" is written back with CRLF everywhere.
            doc._newLine = text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n"
                : text.IndexOf('\n') >= 0 ? "\n"
                : "\r\n";
            // Empty text yields no lines, and ToString then returns only the BOM, if any.
            if (text.Length == 0)
            {
                return doc;
            }
            // A lone CR is not treated as a line break here and stays inside its line.
            string[] raw = text.Replace("\r\n", "\n").Split('\n');
            int count = raw.Length;
            // A final empty element means the text ended with a newline: "a=1\r\n" splits into
            // "a=1" and "", so one line is kept and EndsWithNewLine is true.
            bool trailingNewLine = count > 0 && raw[count - 1].Length == 0;
            if (trailingNewLine)
            {
                count--;
            }
            for (int i = 0; i < count; i++)
            {
                doc._lines.Add(raw[i]);
            }
            doc.EndsWithNewLine = trailingNewLine || count == 0;
            return doc;
        }

        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// A missing file gives an empty document; Set then builds content and Save creates the
        /// file.
        /// </summary>
        public static IniDocument Load(string path)
        {
            if (!File.Exists(path))
            {
                return new IniDocument();
            }
            // LATIN-1 1:1 preserva cada byte.
            return Parse(Latin1.GetString(File.ReadAllBytes(path)));
        }

        /// <summary>
        /// Returns the text after the first '=' untrimmed, comment included: "Lang= es ; x" gives "
        /// es ; x". The scan stops at the next section header, and the result is null when the
        /// section or key is absent.
        /// </summary>
        public string Get(string section, string key)
        {
            int start = FindSection(section);
            if (start < 0)
            {
                return null;
            }
            for (int i = start + 1; i < _lines.Count && !IsSectionHeader(_lines[i]); i++)
            {
                string k, v;
                if (TryParseKey(_lines[i], out k, out v) && string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                {
                    return v;
                }
            }
            return null;
        }

        /// <summary>
        /// Pone <paramref name="section"/>.<paramref name="key"/>=<paramref name="value"/>.
        /// Si ya estaba, cambia solo el valor (llave preservada). Si no estaba, la añade al final
        /// de la sección (creándola si hace falta). Devuelve true si cambió el resultado.
        /// </summary>
        public bool Set(string section, string key, string value)
        {
            int start = FindSection(section);
            if (start < 0)
            {
                // A blank line separates the new section from existing content, unless the file
                // already ends with a blank line.
                if (_lines.Count > 0 && _lines[_lines.Count - 1].Trim().Length > 0)
                {
                    _lines.Add(string.Empty);
                }
                _lines.Add("[" + section + "]");
                _lines.Add(key + "=" + value);
                // The new section ends the file, so the output gets a trailing newline.
                EndsWithNewLine = true;
                return true;
            }
            int end = start + 1;
            // insertAt follows the last non-blank line of the section, so a new key lands after
            // the last content and before any blank lines that precede the next header. In an
            // empty section it goes right after the header.
            int insertAt = start;
            while (end < _lines.Count && !IsSectionHeader(_lines[end]))
            {
                if (_lines[end].Trim().Length > 0)
                {
                    insertAt = end;
                }
                string k, v;
                if (TryParseKey(_lines[end], out k, out v) && string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                {
                    // Ordinal comparison against the untrimmed stored value: "Lang= ES" set to
                    // "ES" counts as a change and is rewritten as "Lang=ES".
                    if (v == value)
                    {
                        return false;
                    }
                    string orig = _lines[end];
                    int eq = orig.IndexOf('=');
                    // Keeps the original text up to and including the first '=', so key casing and
                    // spacing survive while the old value and any trailing comment are replaced.
                    _lines[end] = orig.Substring(0, eq + 1) + value;
                    return true;
                }
                end++;
            }
            _lines.Insert(insertAt + 1, key + "=" + value);
            return true;
        }

        /// <summary>Elimina la sección entera (cabecera + claves).</summary>
        public bool RemoveSection(string section)
        {
            // Only the first matching section is removed.
            int start = FindSection(section);
            if (start < 0)
            {
                return false;
            }
            int end = start + 1;
            while (end < _lines.Count && !IsSectionHeader(_lines[end]))
            {
                end++;
            }
            // Removes the header and every line up to the next header, including the section's
            // blank lines and comments.
            _lines.RemoveRange(start, end - start);
            // If blank lines now meet across the gap, one of them is dropped.
            if (start > 0 && start < _lines.Count && _lines[start - 1].Trim().Length == 0
                && _lines[start].Trim().Length == 0)
            {
                _lines.RemoveAt(start);
            }
            // When the removed section was last, trailing blank lines are stripped and the file
            // ends with a newline.
            if (start >= _lines.Count)
            {
                while (_lines.Count > 0 && _lines[_lines.Count - 1].Trim().Length == 0)
                {
                    _lines.RemoveAt(_lines.Count - 1);
                }
                EndsWithNewLine = true;
            }
            return true;
        }

        /// <summary>Elimina <paramref name="key"/> de la sección. True si existía.</summary>
        public bool RemoveKey(string section, string key)
        {
            int start = FindSection(section);
            if (start < 0)
            {
                return false;
            }
            for (int i = start + 1; i < _lines.Count && !IsSectionHeader(_lines[i]); i++)
            {
                string k, v;
                if (TryParseKey(_lines[i], out k, out v) && string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first matching key line is removed; comment lines next to it stay.
                    _lines.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(_bom);
            for (int i = 0; i < _lines.Count; i++)
            {
                sb.Append(_lines[i]);
                // The last line gets a newline only when EndsWithNewLine is true.
                if (i < _lines.Count - 1 || EndsWithNewLine)
                {
                    sb.Append(_newLine);
                }
            }
            return sb.ToString();
        }

        /// <summary>Guarda como latin-1 (round-trip con <see cref="Load"/>) a través de un archivo temporal.</summary>
        public void Save(string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // The full text goes to a sibling .tmp file first, which is then passed to
            // AtomicFile.Replace to take the place of path.
            string tmp = path + ".tmp";
            // Latin-1 maps each char back to a single byte, so text read by Load is written back
            // byte for byte.
            File.WriteAllBytes(tmp, Latin1.GetBytes(ToString()));
            AtomicFile.Replace(tmp, path);
        }

        private int FindSection(string section)
        {
            for (int i = 0; i < _lines.Count; i++)
            {
                // Section names are compared case-insensitively after trimming, so "[ language ]"
                // matches "Language".
                if (IsSectionHeader(_lines[i]) && string.Equals(SectionName(_lines[i]), section,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool IsSectionHeader(string line)
        {
            string t = line.TrimStart();
            // Leading whitespace is allowed, and the ']' may be followed by anything, for example
            // "[Lang] ; note".
            return t.Length > 0 && t[0] == '[' && t.IndexOf(']') > 0;
        }

        private static string SectionName(string line)
        {
            string t = line.Trim();
            int close = t.IndexOf(']');
            // Takes the text between '[' and the first ']', trimmed.
            return t.Substring(1, close - 1).Trim();
        }

        private static bool TryParseKey(string line, out string key, out string value)
        {
            key = string.Empty;
            value = string.Empty;
            string t = line.TrimStart();
            // Blank lines and lines starting with ';', '#', '[' or "//" are never keys.
            if (t.Length == 0 || t[0] == ';' || t[0] == '#' || t[0] == '[' || t.StartsWith("//", StringComparison.Ordinal))
            {
                return false;
            }
            int eq = t.IndexOf('=');
            // An eq of 0 means the line starts with '='; such lines, and lines without '=', are
            // not keys.
            if (eq <= 0)
            {
                return false;
            }
            key = t.Substring(0, eq).Trim();
            // The key is trimmed but the value is not.
            value = t.Substring(eq + 1);
            return key.Length > 0;
        }
    }
}
