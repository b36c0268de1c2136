/*
 * Appends timestamped, level-tagged lines to a UTF-8 log file and rotates the file to a single
 * ".1" archive once a write would push it past 1 MiB. Audit and Warn always write, while Info and
 * Debug are filtered by the level given to the constructor. One lock covers the size check, the
 * rotation and the append, so two threads cannot interleave lines or both rotate the file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ValvoDex.Supermarket
{
    internal sealed class EventLog
    {
        private const int MaxBytes = 1 << 20;
        /// <summary>
        /// false turns off the byte-order mark, so appending to an existing file never puts a mark
        /// in the middle of it.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly string path;
        private readonly bool showInfo, showDebug;
        private readonly object gate = new object();
        public EventLog(string path, string level)
        {
            this.path = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(this.path));
            // "Debug" turns on both Info and Debug. "Warn" turns Info off. Any other value,
            // including null, shows Info but not Debug.
            showDebug = string.Equals(level, "Debug", StringComparison.OrdinalIgnoreCase);
            showInfo = !string.Equals(level, "Warn", StringComparison.OrdinalIgnoreCase);
        }
        public void Audit(string message) { Write("AUDIT", message); }
        public void Warn(string message) { Write("WARN", message); }
        public void Info(string message) { if (showInfo) Write("INFO", message); }
        public void Debug(string message) { if (showDebug) Write("DEBUG", message); }
        private void Write(string level, string message)
        {
            StringBuilder line = new StringBuilder();
            line.Append(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture)).Append(" [").Append(level).Append("] ");
            if (message != null)
            {
                // Only the first 2048 characters are kept, and "..." marks a cut. Control
                // characters and the two Unicode line and paragraph separators become spaces, so
                // each message stays on one physical line.
                int visible = Math.Min(message.Length, 2048);
                for (int i = 0; i < visible; i++)
                {
                    char c = message[i];
                    line.Append(char.IsControl(c) || c == 0x2028 || c == 0x2029 ? ' ' : c);
                }
                if (visible < message.Length) line.Append("...");
            }
            // The message is encoded before the lock is taken, so the lock covers only the file
            // work.
            byte[] bytes = Utf8.GetBytes(line.AppendLine().ToString());
            lock (gate)
            {
                // IO and access errors are swallowed, so logging never throws to its caller and
                // the line is simply lost.
                try
                {
                    FileInfo current = new FileInfo(path);
                    // With a 1,048,000-byte file and a 600-byte line, the total is 1,048,600,
                    // which exceeds 1,048,576. The file becomes ".1", the old archive is deleted,
                    // and the line starts a new file. A single line larger than the limit is still
                    // written.
                    if (current.Exists && current.Length + bytes.Length > MaxBytes)
                    {
                        string archive = path + ".1";
                        File.Delete(archive);
                        File.Move(path, archive);
                    }
                    using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                        stream.Write(bytes, 0, bytes.Length);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
