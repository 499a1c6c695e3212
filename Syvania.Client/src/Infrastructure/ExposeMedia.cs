/*
 * Gathers a property unit's floor plans and payment plans and turns each file into display pages.
 * SelectSources merges the unit's own floor-plan files with confirmed project media and removes
 * duplicates. LoadAsync then resolves each stored path. It loads images directly and sends PDFs
 * through a PowerShell script that writes one PNG per page into a temporary folder. A file that
 * cannot be read becomes one captioned placeholder page with a warning, so the remaining files
 * still load.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Syvania.Core.Entities;
using Syvania.Core.Enums;

namespace Syvania.Client.Infrastructure;

public sealed record ExposeMediaSource(string StoredPath, string Name, bool IsPaymentPlan);

public sealed record ExposeMediaPage(ImageSource? Image, string Caption, string Warning)
{
    public bool IsPaymentPlan { get; init; }
}

public static class ExposeMediaLoader
{
    /// <summary>
    /// Unit files come before project media, and DistinctBy keeps the first match. So a unit file
    /// "a.pdf" and a media floor plan "A.PDF" give one entry, which is the unit file. If that media
    /// item were a payment plan instead, both entries would stay.
    /// </summary>
    public static IReadOnlyList<ExposeMediaSource> SelectSources(PropertyUnit unit,
        IEnumerable<PropertyFile> files, IEnumerable<ProjectMediaFile> media)
        => files.Where(f => f.PropertyUnitId == unit.Id && f.Category == PropertyFileCategory.FloorPlan)
            .Select(f => new ExposeMediaSource(f.StoredFilePath, f.OriginalFileName, false))
            .Concat(media.Where(f => f.RealEstateProjectId == unit.RealEstateProjectId
                && f.PropertyUnitId == unit.Id && f.IsAssignmentConfirmed
                && f.Category is ProjectMediaCategory.FloorPlan or ProjectMediaCategory.PaymentPlan)
                .Select(f => new ExposeMediaSource(f.StoredFilePath, f.OriginalFileName,
                    f.Category == ProjectMediaCategory.PaymentPlan)))
            .DistinctBy(f => (f.StoredPath.ToUpperInvariant(), f.IsPaymentPlan)).ToArray();

    /// <summary>
    /// Pages follow the order of the sources. A PDF with three pages yields captions ending "·
    /// 1/3", "· 2/3" and "· 3/3".
    /// </summary>
    public static async Task<IReadOnlyList<ExposeMediaPage>> LoadAsync(
        IReadOnlyList<ExposeMediaSource> sources, Func<string, string> translate)
    {
        var pages = new List<ExposeMediaPage>();
        foreach (var source in sources)
        {
            var title = translate(source.IsPaymentPlan ? "Zahlungsplan (Original)" : "Grundriss") + " · " + source.Name;
            try
            {
                var path = ApplicationPaths.ResolveStoredFilePath(source.StoredPath);
                // Throwing here sends a missing file down the same placeholder path as a file that
                // cannot be decoded.
                if (!File.Exists(path))
                    throw new FileNotFoundException();
                // Any extension other than .pdf is decoded as a bitmap. An unsupported format
                // fails in EndInit and is caught below.
                if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    pages.Add(new ExposeMediaPage(LoadImage(path), title, "") { IsPaymentPlan = source.IsPaymentPlan });
                    continue;
                }
                var rendered = await RenderPdfAsync(path);
                for (var i = 0; i < rendered.Count; i++)
                    pages.Add(new ExposeMediaPage(rendered[i], $"{title} · {i + 1}/{rendered.Count}", "") { IsPaymentPlan = source.IsPaymentPlan });
            }
            catch (Exception)
            {
                pages.Add(new ExposeMediaPage(null, title, translate("Datei nicht verfügbar oder nicht lesbar. Vor der Weitergabe prüfen.")) { IsPaymentPlan = source.IsPaymentPlan });
            }
        }
        return pages;
    }

    /// <summary>
    /// OnLoad reads the whole file during EndInit, so the temporary PNGs can be deleted straight
    /// after. DecodePixelWidth scales to 1800 pixels wide and keeps the aspect ratio. Freeze lets
    /// images built on a thread-pool thread be used on the UI thread.
    /// </summary>
    private static ImageSource LoadImage(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 1800;
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static async Task<IReadOnlyList<ImageSource>> RenderPdfAsync(string path)
    {
        // A fresh GUID folder per call keeps concurrent renders from mixing their page files.
        var output = Path.Combine(Path.GetTempPath(), "Syvania-Expose-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(output);
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "System32", "WindowsPowerShell", "v1.0", "powershell.exe"),
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ArgumentList quotes each item on its own, so paths containing spaces arrive intact.
            foreach (var argument in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File",
                Path.Combine(AppContext.BaseDirectory, "ExposePdfRenderer.ps1"), "-InputFile", path, "-OutputDirectory", output })
                startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo) ?? throw new IOException("PDF renderer unavailable.");
            // Both streams are drained before the wait, so a full output pipe cannot stall the
            // script.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            // After 90 seconds the whole process tree is killed and awaited. The rethrown
            // cancellation then becomes a placeholder page in LoadAsync.
            try { await process.WaitForExitAsync(cancellation.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { process.Kill(true); await process.WaitForExitAsync().ConfigureAwait(false); throw; }
            await stdout.ConfigureAwait(false);
            await stderr.ConfigureAwait(false);
            if (process.ExitCode != 0)
                throw new IOException("PDF rendering failed.");
            // Only files named page-*.png count, sorted by ordinal name.
            var images = Directory.GetFiles(output, "page-*.png").Order(StringComparer.Ordinal).Select(LoadImage).ToArray();
            return images.Length == 0 ? throw new IOException("PDF contains no rendered pages.") : images;
        }
        finally { try { Directory.Delete(output, true); } catch (IOException) { } }
    }
}
