/*
 * Stages a whole-file replacement. The constructor snapshots the current bytes, and Apply first
 * checks that the snapshot still matches, then backs up and writes through a temporary file.
 * Rollback restores the snapshot, or deletes a file that did not exist, and it only acts after a
 * successful Apply.
 */
using System;
using System.IO;
using System.Linq;

namespace StarDlc
{
    /// <summary>
    /// One planned file write: it remembers what the file held when planned, refuses to write when
    /// that has changed since, and can put it back.
    /// </summary>
    public sealed class FileChange
    {
        private readonly string path;
        private readonly byte[] content;
        private readonly string backupFolder;
        // Null when the file did not exist.
        private readonly byte[] original;
        private bool applied;

        public FileChange(string path, byte[] content, string backupFolder = null)
        {
            this.path = path;
            this.content = content;
            this.backupFolder = backupFolder;
            original = Read();
        }

        /// <summary>
        /// Plans and applies in one call, so the snapshot is taken just before the write and no
        /// handle for Rollback is kept.
        /// </summary>
        public static void AtomicWrite(string path, byte[] content, string backupFolder) { new FileChange(path, content, backupFolder).Apply(); }

        public void Apply()
        {
            byte[] current = Read();
            if (!Same(current, original)) throw new IOException("Файл изменён другой программой во время установки: " + path);
            // The file already holds the target bytes, so there is no backup and no write, and
            // applied stays false so Rollback leaves the file alone.
            if (Same(current, content)) return;
            if (current != null && backupFolder != null)
            {
                Directory.CreateDirectory(backupFolder);
                // Eight hex characters of a fresh GUID after the second-resolution timestamp keep
                // two backups of the same file taken within one second from colliding, since
                // File.Copy without overwrite throws on an existing name.
                File.Copy(path, Path.Combine(backupFolder, Path.GetFileName(path) + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bak"));
            }
            Write(content);
            applied = true;
        }

        public void Rollback()
        {
            if (!applied) return;
            if (original == null) File.Delete(path);
            else Write(original);
            applied = false;
        }

        private byte[] Read() { return File.Exists(path) ? File.ReadAllBytes(path) : null; }

        private static bool Same(byte[] a, byte[] b) { return a == null ? b == null : b != null && a.SequenceEqual(b); }

        private void Write(byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The new bytes go to a sibling temporary file first, so the target is never left
            // half-written.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, bytes);
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }
}
