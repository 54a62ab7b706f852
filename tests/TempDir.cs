/*
 * Gives each test a unique folder under the system temp path and deletes it with all its contents
 * on Dispose.
 */
using System;
using System.IO;

namespace Launcher.Tests
{
    /// <summary>A scratch folder removed after the test.</summary>
    public sealed class TempDir : IDisposable
    {
        public TempDir()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string File(string relative, string content = null)
        {
            // Backslashes become slashes so manifest-style paths work. With content, parent
            // folders are created and the text is written; without it, only the path is returned.
            string full = System.IO.Path.Combine(Path, relative.Replace('\\', '/'));
            if (content != null)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
                System.IO.File.WriteAllText(full, content);
            }
            return full;
        }

        public void Dispose()
        {
            // Failures to delete are ignored so that cleanup never fails a test.
            try { Directory.Delete(Path, true); } catch { }
        }
    }
}
