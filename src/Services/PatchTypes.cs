using EternityLauncher.Shared;

namespace EternityLauncher.Services;

/// <summary>Progreso normalizado: el consumidor dibuja, no adivina.</summary>
public readonly record struct PatchProgress(
    PatchPhase Phase,
    long Done,
    long Total,
    int FilesDone,
    int FilesTotal,
    double BytesPerSecond);

/// <summary>
/// Carries a PatchError so callers can branch on the kind of failure; the message reads "error:
/// detail", and detail may be null.
/// </summary>
public sealed class PatchException : Exception
{
    public PatchError Error { get; }
    public string? Detail { get; }

    public PatchException(PatchError error, string? detail = null, Exception? inner = null)
        : base($"{error}: {detail}", inner)
    {
        Error = error;
        Detail = detail;
    }
}

/// <summary>Un plan decide: qué habría que descargar, cuánto, y qué se borraría.</summary>
public sealed class PatchPlan
{
    public required PatchManifest Manifest { get; init; }
    public required List<PatchFile> ToDownload { get; init; }
    public required List<string> ToDelete { get; init; }
    // Verificados en esta pasada: Apply no hashea dos veces lo mismo.
    public required Dictionary<string, InstalledFile> Verified { get; init; }

    /// <summary>Bytes reales a transferir: cada contenido una vez aunque lo comparta
    /// más de un fichero (cabeceras duplicadas entre mapas).</summary>
    public long DownloadBytes => ToDownload.DistinctBy(f => f.Sha256).Sum(f => f.CompressedSize);

    /// <summary>
    /// Counts every file, unlike DownloadBytes, because each path is written to disk even when it
    /// shares its content; ApplyAsync checks free space against this figure.
    /// </summary>
    public long InstallBytes => ToDownload.Sum(f => f.Size);
}
