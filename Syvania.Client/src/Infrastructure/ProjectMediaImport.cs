/*
 * Copies selected files into a per-project storage folder and records them as media rows, all or
 * nothing. Sources are validated for size and a signature-checked type before any copy is made.
 * Each copy is re-checked, hashed with SHA-256 and skipped if that hash already exists in the
 * batch or for the project. One SaveChanges commits the batch, and on failure the pending entities
 * are detached and every copy is deleted.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

public static class ProjectMediaImport
{
    /// <summary>
    /// 40 MiB, or 41,943,040 bytes; a file of exactly this size is accepted and one byte more is
    /// rejected.
    /// </summary>
    public const long MaximumBytes = 40L * 1024 * 1024;

    public static async Task<int> AddAsync(ImmobilienDbContext db, Guid projectId, IEnumerable<string> paths, ProjectMediaCategory category, string storageRoot)
    {
        // De-duplication ignores case, so "A.pdf" and "a.pdf" count once toward the 1–50 limit.
        var requested = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (requested.Length is 0 or > 50 || !Enum.IsDefined(category))
            throw new InvalidOperationException("Select 1–50 files and a valid category.");
        if (!await db.RealEstateProjects.AnyAsync(p => p.Id == projectId))
            throw new InvalidOperationException("Project no longer available.");

        // All sources are validated first, so one bad file aborts the import before anything is
        // written.
        var detected = new List<(string Path, string ContentType)>();
        foreach (var path in requested)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length is <= 0 or > MaximumBytes)
                throw new InvalidOperationException($"{info.Name}: 1 byte – 40 MB.");
            var contentType = await ContentTypeAsync(path) ?? throw new InvalidOperationException($"{info.Name}: unsupported file format.");
            detected.Add((path, contentType));
        }

        var folder = Path.Combine(storageRoot, "Projects", projectId.ToString("N"));
        Directory.CreateDirectory(folder);
        var entries = new List<ProjectMediaFile>();
        var storedPaths = new List<string>();
        var saved = false;
        try
        {
            foreach (var source in detected)
            {
                // A fresh GUID name with the lower-cased source extension avoids collisions, and
                // CreateNew throws rather than overwriting an existing file.
                var destination = Path.Combine(folder, Guid.NewGuid().ToString("N") + Path.GetExtension(source.Path).ToLowerInvariant());
                // Recorded before copying, so a partly written file is still deleted by the
                // cleanup.
                storedPaths.Add(destination);
                await using (var input = File.OpenRead(source.Path))
                await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    await input.CopyToAsync(output);

                var info = new FileInfo(destination);
                // The source may have changed since validation, so the copy itself is re-checked
                // for size and for the same detected type.
                if (info.Length is <= 0 or > MaximumBytes || await ContentTypeAsync(destination) != source.ContentType)
                    throw new InvalidOperationException("File changed while importing.");
                string hash;
                await using (var input = File.OpenRead(destination))
                    hash = Convert.ToHexString(await SHA256.HashDataAsync(input));

                // Duplicate content, whether earlier in this batch or already stored for the
                // project, is deleted and silently skipped.
                if (entries.Any(m => m.ContentHash == hash) ||
                    await db.ProjectMediaFiles.AnyAsync(m => m.RealEstateProjectId == projectId && m.ContentHash == hash))
                {
                    File.Delete(destination);
                    storedPaths.Remove(destination);
                    continue;
                }

                entries.Add(new ProjectMediaFile
                {
                    RealEstateProjectId = projectId,
                    Category = category,
                    IsAssignmentConfirmed = true,
                    OriginalFileName = Path.GetFileName(source.Path),
                    SourceRelativePath = Path.GetFileName(source.Path),
                    StoredFilePath = destination,
                    FileSizeBytes = info.Length,
                    ContentType = source.ContentType,
                    ContentHash = hash
                });
            }
            db.ProjectMediaFiles.AddRange(entries);
            await db.SaveChangesAsync();
            // Set only after the commit succeeds; otherwise the finally block rolls everything
            // back.
            saved = true;
            return entries.Count;
        }
        finally
        {
            if (!saved)
            {
                // Detaching keeps the failed entities from being inserted by a later SaveChanges
                // on the same context, and ignored IOExceptions let the cleanup continue.
                foreach (var entry in entries) db.Entry(entry).State = EntityState.Detached;
                foreach (var path in storedPaths)
                    try { File.Delete(path); } catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// Returns a MIME type only when the extension and the leading bytes agree, otherwise null. It
    /// reads at most 16 bytes, so a shorter file can match only signatures that fit in what was
    /// read.
    /// </summary>
    public static async Task<string?> ContentTypeAsync(string path)
    {
        var bytes = new byte[16];
        await using var stream = File.OpenRead(path);
        var count = await stream.ReadAsync(bytes);
        bool Is(byte[] prefix) => count >= prefix.Length && bytes.AsSpan(0, prefix.Length).SequenceEqual(prefix);
        var zip = Is([0x50, 0x4B, 0x03, 0x04]);
        var ole = Is([0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1]);
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".pdf" when Is("%PDF-"u8.ToArray()) => "application/pdf",
            ".jpg" or ".jpeg" when Is([0xFF, 0xD8, 0xFF]) => "image/jpeg",
            ".png" when Is([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]) => "image/png",
            ".gif" when Is("GIF87a"u8.ToArray()) || Is("GIF89a"u8.ToArray()) => "image/gif",
            ".bmp" when Is("BM"u8.ToArray()) => "image/bmp",
            ".webp" when count >= 12 && Is("RIFF"u8.ToArray()) && bytes.AsSpan(8, 4).SequenceEqual("WEBP"u8) => "image/webp",
            ".docx" when zip => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".xlsx" when zip => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".doc" when ole => "application/msword",
            ".xls" when ole => "application/vnd.ms-excel",
            _ => null
        };
    }
}
