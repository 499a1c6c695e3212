/*
 * Updates onboarding import jobs from import results and recomputes their quality percentage and
 * review status. ApplyResultAsync and RefreshQualityAsync each open a separate context on the
 * caller's connection string, load the job and run three steps in a fixed order: media counts are
 * read from the project's files, a media percentage and status are derived from those counts, and
 * that percentage is averaged with a master-data score that can force review. Both then save and
 * clear the caller's change tracker. RefreshAllQualityAsync runs RefreshQualityAsync for each
 * eligible job.
 */
using Microsoft.EntityFrameworkCore;

using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// Aktualisiert Onboarding-Importe nach wachsenden Dateilisten sowie Fotozuordnungen.
/// </summary>
internal static class OnboardingImportWorkflow
{
    /// <summary>
    /// Wendet ein Importresultat in einem eigenen Datenbankkontext auf den Onboarding-Job an
    /// und berechnet dessen Qualitätswerte neu.
    /// </summary>
    public static async Task<bool> ApplyResultAsync(
        ImmobilienDbContext sourceDatabase,
        Guid jobId,
        Guid? importedProjectId,
        int totalFileCount,
        int importedFileCount,
        int unresolvedFileCount)
    {
        // A second context on the same connection string is used so the job is loaded, changed and
        // saved apart from whatever the caller's context is tracking; it is always configured for
        // SQLite.
        DbContextOptions<ImmobilienDbContext> options = new DbContextOptionsBuilder<ImmobilienDbContext>()
            .UseSqlite(sourceDatabase.Database.GetDbConnection().ConnectionString)
            .Options;
        await using var database = new ImmobilienDbContext(options);

        OnboardingImportJob? job = await database.OnboardingImportJobs.SingleOrDefaultAsync(
            item => item.Id == jobId);
        if (job is null)
        {
            return false;
        }

        // An existing project link is kept; the imported project is only used when the job has
        // none yet.
        job.RealEstateProjectId ??= importedProjectId;
        // The total only grows and negative input counts as zero, so a smaller later batch cannot
        // shrink it.
        job.TotalFileCount = Math.Max(job.TotalFileCount, Math.Max(0, totalFileCount));
        // Counts accumulate across calls, but when a project is linked RefreshMediaQualityAsync
        // replaces them with the numbers found in the database.
        job.ImportedFileCount += Math.Max(0, importedFileCount);
        job.UnresolvedFileCount += Math.Max(0, unresolvedFileCount);
        await RefreshMediaQualityAsync(database, job);
        UpdateCalculatedValues(job);
        await ApplyProjectDataQualityAsync(database, job);
        job.LastReviewedAtUtc = DateTime.UtcNow;
        job.UpdatedAtUtc = DateTime.UtcNow;

        await database.SaveChangesAsync();
        // The caller's context may still hold the old job state; clearing it makes its next query
        // read the saved values.
        sourceDatabase.ChangeTracker.Clear();
        return true;
    }

    /// <summary>
    /// Same pipeline as ApplyResultAsync but leaves the counters as stored, so only the quality
    /// values, status and timestamps change.
    /// </summary>
    public static async Task<bool> RefreshQualityAsync(
        ImmobilienDbContext sourceDatabase,
        Guid jobId)
    {
        DbContextOptions<ImmobilienDbContext> options = new DbContextOptionsBuilder<ImmobilienDbContext>()
            .UseSqlite(sourceDatabase.Database.GetDbConnection().ConnectionString)
            .Options;
        await using var database = new ImmobilienDbContext(options);

        OnboardingImportJob? job = await database.OnboardingImportJobs.SingleOrDefaultAsync(
            item => item.Id == jobId);
        if (job is null)
        {
            return false;
        }

        await RefreshMediaQualityAsync(database, job);
        UpdateCalculatedValues(job);
        await ApplyProjectDataQualityAsync(database, job);
        job.LastReviewedAtUtc = DateTime.UtcNow;
        job.UpdatedAtUtc = DateTime.UtcNow;

        await database.SaveChangesAsync();
        sourceDatabase.ChangeTracker.Clear();
        return true;
    }

    public static async Task RefreshAllQualityAsync(
        ImmobilienDbContext sourceDatabase)
    {
        // Only jobs with a linked project that are not cancelled are refreshed; the list is
        // materialized first because each refresh clears this context's tracker.
        List<OnboardingImportJob> jobs = await sourceDatabase.OnboardingImportJobs
            .Where(job => job.RealEstateProjectId != null
                && job.Status != OnboardingJobStatus.Cancelled)
            .ToListAsync();

        if (jobs.Count == 0)
        {
            return;
        }

        foreach (var job in jobs)
        {
            await RefreshQualityAsync(sourceDatabase, job.Id);
        }
    }

    private static async Task RefreshMediaQualityAsync(
        ImmobilienDbContext database,
        OnboardingImportJob job)
    {
        Guid? projectId = job.RealEstateProjectId;
        if (projectId is null)
        {
            // Without a project the stored counts are only kept consistent: with 5 imported and 7
            // unresolved, unresolved becomes 5.
            job.UnresolvedFileCount = Math.Clamp(
                job.UnresolvedFileCount,
                0,
                job.ImportedFileCount);
            return;
        }

        var files = await database.ProjectMediaFiles
                .AsNoTracking()
                .Where(file => file.RealEstateProjectId == job.RealEstateProjectId!.Value)
                .Select(file => new
                {
                    file.Category,
                    file.PropertyUnitId,
                    file.PropertyType,
                    file.Phase,
                    file.IsAssignmentConfirmed
                })
                .ToListAsync();

        // The project's actual media files are authoritative for imported and unresolved counts.
        job.ImportedFileCount = files.Count;
        job.TotalFileCount = Math.Max(job.TotalFileCount, files.Count);
        job.UnresolvedFileCount = files.Count(file => ProjectMediaQuality.IsUnresolved(
            file.Category,
            file.PropertyUnitId,
            file.PropertyType,
            file.IsAssignmentConfirmed,
            file.Phase));

        job.UnresolvedFileCount = Math.Min(
            job.UnresolvedFileCount,
            job.ImportedFileCount);
    }

    private static void UpdateCalculatedValues(OnboardingImportJob job)
    {
        // With 8 imported and 2 unresolved, 6 are assigned and the media percentage is 75.
        int assigned = Math.Max(0, job.ImportedFileCount - job.UnresolvedFileCount);
        job.DataQualityPercent = job.ImportedFileCount == 0
            ? 0m
            : Math.Clamp(assigned * 100m / job.ImportedFileCount, 0m, 100m);

        // Only these statuses are recomputed, so a Completed job can go back to InReview;
        // Cancelled and any other status stay unchanged.
        if (job.Status is OnboardingJobStatus.Received
            or OnboardingJobStatus.Analyzing
            or OnboardingJobStatus.InReview
            or OnboardingJobStatus.Completed)
        {
            var hasReviewIssues = job.UnresolvedFileCount > 0;
            job.Status = hasReviewIssues
                ? OnboardingJobStatus.InReview
                : OnboardingJobStatus.Completed;
        }
    }

    /// <summary>
    /// Ergänzt Medienqualität um Pflichtdaten der importierten Projekt- und Einheitenstammdaten.
    /// Ein unvollständiger Datenstamm setzt den Job auf Prüfung.
    /// </summary>
    private static async Task ApplyProjectDataQualityAsync(
        ImmobilienDbContext database,
        OnboardingImportJob job)
    {
        if (job.RealEstateProjectId is null)
        {
            return;
        }

        RealEstateProject? project = await database.RealEstateProjects
            .AsNoTracking()
            .Include(item => item.PropertyUnits)
            .SingleOrDefaultAsync(item => item.Id == job.RealEstateProjectId.Value);
        if (project is null)
        {
            return;
        }

        // Project fields give up to 50 points (10 each for name, city and country, 5 for currency,
        // 15 for having units) and the average unit score adds up to 50, so 100 means complete
        // master data.
        decimal metadataScore = 0;
        if (!string.IsNullOrWhiteSpace(project.Name))
        {
            metadataScore += 10m;
        }

        if (!string.IsNullOrWhiteSpace(project.City))
        {
            metadataScore += 10m;
        }

        if (!string.IsNullOrWhiteSpace(project.Country))
        {
            metadataScore += 10m;
        }

        // Only a currency code of exactly three characters scores.
        if (project.CurrencyCode?.Length == 3)
        {
            metadataScore += 5m;
        }

        if (project.PropertyUnits.Count > 0)
        {
            metadataScore += 15m;
        }

        // The guard is required because Average throws on an empty sequence; a project without
        // units simply gets no unit points.
        if (project.PropertyUnits.Count > 0)
        {
            metadataScore += project.PropertyUnits.Average(unit =>
            {
                decimal unitScore = 0m;
                if (!string.IsNullOrWhiteSpace(unit.UnitNumber))
                {
                    unitScore += 10m;
                }

                if (!string.IsNullOrWhiteSpace(unit.Building))
                {
                    unitScore += 5m;
                }

                // Scores only when the stored value is a declared member of the enum.
                if (Enum.IsDefined(unit.PropertyType))
                {
                    unitScore += 5m;
                }

                if (unit.Floor is not null)
                {
                    unitScore += 5m;
                }

                if (unit.LivingAreaSquareMeters > 0m)
                {
                    unitScore += 10m;
                }

                if (unit.Price > 0m)
                {
                    unitScore += 15m;
                }

                return unitScore;
            });
        }

        // The media percentage from UpdateCalculatedValues is averaged with the metadata score: 75
        // and 90 give 82.5, rounded to one decimal.
        decimal averageScore = job.DataQualityPercent;
        job.DataQualityPercent = Math.Round(
            Math.Clamp((averageScore + metadataScore) / 2m, 0m, 100m),
            1);

        // Any gap in master data sends the job to review even when every file is assigned,
        // overriding a Completed result from UpdateCalculatedValues.
        if (metadataScore < 100m &&
            job.Status is OnboardingJobStatus.Received
                or OnboardingJobStatus.Analyzing
                or OnboardingJobStatus.InReview
                or OnboardingJobStatus.Completed)
        {
            job.Status = OnboardingJobStatus.InReview;
        }
    }
}
