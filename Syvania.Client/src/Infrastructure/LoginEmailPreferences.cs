/*
 * Stores a single login address as plain text, and both Save and Load pass it through the same
 * check: trim it, then reject anything over 320 characters or containing control characters. Load
 * returns an empty string when the file is missing, larger than 1280 bytes, or unreadable. Save
 * writes to a temporary file beside the target, moves it over the target and ignores any failure.
 */
using System;
using System.IO;
using System.Linq;

namespace Syvania.Client.Infrastructure
{
    /// <summary>
    /// Keeps one login address in a plain text file, by default under
    /// LocalApplicationData\Syvania.
    /// </summary>
    public sealed class LoginEmailPreferences
    {
        private readonly string _path;

        public LoginEmailPreferences(string? path = null)
        {
            // A null path falls back to the current user's local application data folder.
            _path = path ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Syvania",
                "login-email.txt");
        }

        public string Load()
        {
            try
            {
                // The size is checked in bytes before reading, so an oversized file is never read
                // into memory.
                if (!File.Exists(_path) || new FileInfo(_path).Length > 1280) return "";
                return Normalize(File.ReadAllText(_path));
            }
            catch { return ""; }
        }

        public void Save(string email)
        {
            string? temp = null;
            try
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(_path))!;
                Directory.CreateDirectory(dir);
                // A random temporary name in the same folder means a failed write leaves any
                // existing file unchanged until the Move replaces it.
                temp = Path.Combine(dir, $".login-email-{Guid.NewGuid():N}.tmp");
                File.WriteAllText(temp, Normalize(email));
                File.Move(temp, _path, overwrite: true);
            }
            catch { /* non-critical convenience store */ }
            finally
            {
                // After a successful Move the temporary file no longer exists, so this delete
                // matters only when the write or the move failed.
                try { if (temp is not null) File.Delete(temp); }
                catch { }
            }
        }

        private static string Normalize(string? email)
        {
            var value = email?.Trim() ?? "";
            return value.Length > 320 || value.Any(char.IsControl) ? "" : value;
        }
    }
}
