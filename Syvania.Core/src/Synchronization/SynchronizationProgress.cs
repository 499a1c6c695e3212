namespace Syvania.Core.Synchronization;

/// <summary>
/// Progresso de execução da sincronização em andamento.
/// </summary>
public sealed record SynchronizationProgress(
    SynchronizationStage Stage,
    int? Processed = null,
    int? Total = null,
    SynchronizationProgressUnit Unit = SynchronizationProgressUnit.Projects);

/// <summary>
/// Guarda o progresso já publicado e o tempo decorrido desde a sua última atualização,
/// detectando alterações pela igualdade do progresso.
/// </summary>
public sealed class SynchronizationProgressState
{
    /// <summary>
    /// Starts at CatalogDownload with no counts, so a first report equal to that leaves
    /// LastProgressAt at zero.
    /// </summary>
    public SynchronizationProgress Current { get; private set; } =
        new(SynchronizationStage.CatalogDownload);
    public TimeSpan LastProgressAt { get; private set; }
    public int? CatalogProjects { get; private set; }
    public int? CatalogUnits { get; private set; }

    /// <summary>Registra o estado quando ele difere do progresso atual.</summary>
    public void Report(SynchronizationProgress progress, TimeSpan elapsed)
    {
        // Record equality compares stage, counts and unit, so an identical report leaves
        // LastProgressAt unchanged and lets IsQuiet become true.
        if (progress == Current)
        {
            return;
        }

        Current = progress;
        LastProgressAt = elapsed;
    }

    public void CatalogLoaded(int projects, int units, TimeSpan elapsed)
    {
        CatalogProjects = projects;
        CatalogUnits = units;
        // Loading the catalog counts as activity even when Current stays the same.
        LastProgressAt = elapsed;
    }

    /// <summary>
    /// Example: last progress at 10s and elapsed 40s gives a 30s gap, which counts as quiet.
    /// </summary>
    public bool IsQuiet(TimeSpan elapsed) => elapsed - LastProgressAt >= QuietInterval;

    private static readonly TimeSpan QuietInterval = TimeSpan.FromSeconds(30);
}
