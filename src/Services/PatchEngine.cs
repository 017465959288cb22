/*
 * Downloads a manifest, decodes it with the configured public key, and compares its files against
 * the game directory and the saved install state to build a PatchPlan. ApplyAsync takes that plan
 * and downloads each distinct content hash in parallel into a staging folder, where files are
 * named by hash. It then moves or copies those files into place, deletes paths the manifest no
 * longer lists, and saves a new InstallState. Staged files outlive an interrupted run and are
 * reused by the next one. One IProgress receives reports across the checking, verifying,
 * downloading and applying phases.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using EternityLauncher.Shared;

namespace EternityLauncher.Services;

public sealed class PatchEngine
{
    private const int ParallelDownloads = 4;
    /// <summary>
    /// Only a content mismatch is retried. With 3 attempts, the waits are 2 s after the first
    /// mismatch and 4 s after the second, and the third mismatch throws DownloadFailed.
    /// </summary>
    private const int DownloadAttempts = 3;
    /// <summary>
    /// Extra headroom of 64 MiB, added to InstallBytes before comparing with free space.
    /// </summary>
    private const long DiskMarginBytes = 64 * 1024 * 1024;

    private readonly PatchClient _client;
    private readonly string _publicKey;

    public string GameDirectory { get; }
    /// <summary>
    /// Recomputed from GameDirectory on each access, so every run uses the same folder and finds
    /// earlier leftovers.
    /// </summary>
    private string StagingDirectory => Path.Combine(InstallState.DataDirectory(GameDirectory), "staging");

    public PatchEngine(PatchClient client, string gameDirectory, string publicKey)
    {
        _client = client;
        GameDirectory = gameDirectory;
        _publicKey = publicKey;
    }

    public InstallState LoadState() => InstallState.Load(GameDirectory);

    /// <param name="fullVerify">rehashea también lo intacto por tamaño.</param>
    public async Task<PatchPlan> CheckAsync(bool fullVerify, IProgress<PatchProgress> progress, CancellationToken ct)
    {
        // Reported before the network call, so a consumer can show the phase while the manifest is
        // being fetched.
        progress.Report(new PatchProgress(PatchPhase.Checking, 0, 0, 0, 0, 0));
        string manifestJson;
        try
        {
            manifestJson = await _client.GetManifestJsonAsync(ct);
        }
        catch (Exception ex) when (IsNetworkFailure(ex, ct))
        {
            // Network failures become ServerUnreachable, but a cancellation requested through ct
            // fails the filter and propagates unchanged.
            throw new PatchException(PatchError.ServerUnreachable, ex.Message, ex);
        }

        PatchManifest manifest;
        try
        {
            manifest = ManifestCodec.Decode(manifestJson, _publicKey);
        }
        catch (ManifestException ex)
        {
            throw new PatchException(PatchError.InvalidManifest, ex.Message, ex);
        }

        var state = LoadState();
        // An equal sequence is accepted, so re-verifying the currently installed version still
        // produces a plan.
        if (manifest.Sequence < state.Sequence)
        {
            throw new PatchException(PatchError.OlderThanInstalled,
                $"servidor {manifest.Sequence} < instalado {state.Sequence}");
        }

        // Compare hashes files synchronously, so it runs on the thread pool.
        return await Task.Run(() => Compare(manifest, state, fullVerify, progress, ct), ct);
    }

    private PatchPlan Compare(
        PatchManifest manifest, InstallState state, bool fullVerify,
        IProgress<PatchProgress> progress, CancellationToken ct)
    {
        var toDownload = new List<PatchFile>();
        // Keys are compared case-insensitively, so paths that differ only in case count as one
        // entry here and in the deletion set below.
        var verified = new Dictionary<string, InstalledFile>(StringComparer.OrdinalIgnoreCase);
        // Progress counts uncompressed sizes, so a file accepted by the fast path still advances
        // the bar by its full size.
        long totalBytes = manifest.Files.Sum(f => f.Size);
        long doneBytes = 0;

        for (var i = 0; i < manifest.Files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = manifest.Files[i];
            var path = PatchPaths.ResolveInside(GameDirectory, file.Path);
            var info = new FileInfo(path);

            // A missing file or a wrong length goes straight to download without being hashed;
            // only files of the right size reach the checks below.
            if (!info.Exists || info.Length != file.Size)
            {
                toDownload.Add(file);
            }
            else if (!fullVerify
                     && state.Files.TryGetValue(file.Path, out var recorded)
                     && recorded.Matches(info, file.Sha256))
            {
                // Intacto y ya comprobado en la pasada rápida: no se vuelve a leer.
                verified[file.Path] = recorded;
            }
            else if (string.Equals(HashFile(path), file.Sha256, StringComparison.Ordinal))
            {
                verified[file.Path] = InstalledFile.From(info, file.Sha256);
            }
            else
            {
                toDownload.Add(file);
            }

            // Added whatever the outcome, so Done reaches Total exactly when every entry has been
            // examined.
            doneBytes += file.Size;
            progress.Report(new PatchProgress(PatchPhase.Verifying, doneBytes, totalBytes,
                i + 1, manifest.Files.Count, 0));
        }

        // Solo lo que este parche dejó de listar: con fullVerify las entradas
        // rehasheadas están en 'verified', no se pierden.
        var listed = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        // Deletion candidates come only from the previous state's records. A file the state never
        // recorded is not touched, and unsafe paths are filtered out.
        var toDelete = state.Files.Keys
            .Where(p => !listed.Contains(p) && PatchPaths.IsSafeRelativePath(p))
            .ToList();

        return new PatchPlan
        {
            Manifest = manifest,
            ToDownload = toDownload,
            ToDelete = toDelete,
            Verified = verified,
        };
    }

    public async Task ApplyAsync(PatchPlan plan, IProgress<PatchProgress> progress, CancellationToken ct)
    {
        // Staging is keyed by hash, so two paths with the same content download once; the first
        // such entry is kept.
        var pending = plan.ToDownload.DistinctBy(f => f.Sha256).ToList();
        if (pending.Count > 0)
        {
            // Space is checked only when something will be downloaded, and against InstallBytes
            // because every path is written even when content is shared.
            EnsureDiskSpace(plan.InstallBytes);
            await DownloadAllAsync(pending, plan.DownloadBytes, progress, ct);
        }

        progress.Report(new PatchProgress(PatchPhase.Applying, 0, 0, 0, 0, 0));
        // This check comes after downloading, so a running game blocks only the writing step, and
        // only when the plan changes something.
        if ((plan.ToDownload.Count > 0 || plan.ToDelete.Count > 0)
            && GameInstall.IsGameRunning(GameDirectory, plan.Manifest.Executable))
        {
            throw new PatchException(PatchError.GameRunning);
        }

        // ct only stops Install from starting; once it runs, it does not observe cancellation.
        await Task.Run(() => Install(plan), ct);
    }

    private async Task DownloadAllAsync(
        List<PatchFile> files, long totalBytes, IProgress<PatchProgress> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(StagingDirectory);
        long received = 0;
        int filesDone = 0;
        var speed = new SpeedMeter();

        // Called concurrently from the workers, so the shared counters are read atomically and
        // SpeedMeter locks internally.
        void Report() => progress.Report(new PatchProgress(
            PatchPhase.Downloading, Interlocked.Read(ref received), totalBytes,
            Volatile.Read(ref filesDone), files.Count, speed.BytesPerSecond(Interlocked.Read(ref received))));
        Report();

        await Parallel.ForEachAsync(files,
            new ParallelOptions { MaxDegreeOfParallelism = ParallelDownloads, CancellationToken = ct },
            async (file, token) =>
            {
                var destination = Path.Combine(StagingDirectory, file.Sha256);
                // Counted by CompressedSize, so the total can still reach DownloadBytes, which
                // sums the same field per distinct hash.
                if (File.Exists(destination))
                {
                    // Resto de una parada anterior; si estaba corrupto, siguiente pasada.
                    Interlocked.Add(ref received, file.CompressedSize);
                    Interlocked.Increment(ref filesDone);
                    Report();
                    return;
                }

                // Bytes of the current attempt only, so a failed attempt can be subtracted from
                // received and progress never counts them twice.
                long counted = 0;
                int failures = 0;
                for (;;)
                {
                    try
                    {
                        await _client.DownloadAsync(file.Sha256, destination, n =>
                        {
                            counted += n;
                            Interlocked.Add(ref received, n);
                            Report();
                        }, token);
                        break;
                    }
                    catch (DownloadMismatchException)
                    {
                        // Los bytes llegaron mal: único caso que justifica repetir la descarga.
                        Interlocked.Add(ref received, -counted);
                        counted = 0;
                        if (++failures == DownloadAttempts)
                        {
                            throw new PatchException(PatchError.DownloadFailed, file.Path);
                        }
                        // The wait is 2^failures seconds and observes the token, so cancellation
                        // during the back-off ends the loop.
                        await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, failures)), token);
                    }
                    catch
                    {
                        // Any other failure, cancellation included, removes this attempt's bytes
                        // and rethrows, and Parallel.ForEachAsync then stops the remaining
                        // workers.
                        Interlocked.Add(ref received, -counted);
                        throw;
                    }
                }

                Interlocked.Increment(ref filesDone);
                Report();
            });
    }

    private void Install(PatchPlan plan)
    {
        // Starting from Verified, the new state holds verified plus installed files; old entries
        // that are neither (those being deleted) drop out.
        var resolved = new Dictionary<string, InstalledFile>(plan.Verified, StringComparer.OrdinalIgnoreCase);
        // Fuente ya colocada en este Apply por contenido: rutas duplicadas lo copian sin releer staging.
        var materialized = new Dictionary<string, string>(StringComparer.Ordinal);

        try
        {
            foreach (var file in plan.ToDownload)
            {
                var destination = PatchPaths.ResolveInside(GameDirectory, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

                // The staged file was moved by the first path with this hash. Later paths copy
                // from that destination: with paths a and b sharing hash H, a receives staging/H
                // and b copies a.
                if (materialized.TryGetValue(file.Sha256, out var source))
                {
                    File.Copy(source, destination, overwrite: true);
                }
                else
                {
                    var staged = Path.Combine(StagingDirectory, file.Sha256);
                    // Staging es scratch: se mueve, no se copia dos veces.
                    File.Move(staged, destination, overwrite: true);
                    materialized[file.Sha256] = destination;
                }

                // The entry is recorded from the written file, so the next fast pass can match it
                // without rehashing.
                resolved[file.Path] = InstalledFile.From(new FileInfo(destination), file.Sha256);
            }

            foreach (var relative in plan.ToDelete)
            {
                var path = PatchPaths.ResolveInside(GameDirectory, relative);
                if (File.Exists(path)) File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The save below is skipped on failure, so the previous state file stays as it was.
            throw new PatchException(PatchError.WriteFailed, ex.Message, ex);
        }

        var state = new InstallState
        {
            Sequence = plan.Manifest.Sequence,
            Version = plan.Manifest.Version,
            Executable = plan.Manifest.Executable,
            Files = resolved,
        };
        try
        {
            // Saved only after every move, copy and delete succeeded.
            state.Save(GameDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new PatchException(PatchError.WriteFailed, ex.Message, ex);
        }

        // Staging is removed last, after the state is saved.
        TryDeleteStaging();
    }

    private void EnsureDiskSpace(long neededBytes)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(GameDirectory));
        // With no resolvable root, the space check is skipped rather than failing.
        if (string.IsNullOrEmpty(root)) return;

        var free = new DriveInfo(root).AvailableFreeSpace;
        var needed = neededBytes + DiskMarginBytes;
        // The detail carries the shortfall. With 100 MiB free and 50 MiB needed, it is 50 + 64 −
        // 100 = 14 MiB, reported as 14680064.
        if (free < needed) throw new PatchException(PatchError.DiskFull, $"{needed - free}");
    }

    private void TryDeleteStaging()
    {
        try
        {
            if (Directory.Exists(StagingDirectory)) Directory.Delete(StagingDirectory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Residuo sin consecuencias: la próxima descarga reutiliza lo que ya esté.
        }
    }

    private static string HashFile(string path)
    {
        // A 1 MiB buffer for sequential reads; FileShare.Read lets other readers open the file
        // meanwhile.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        // Lowercase hex, compared ordinally with the manifest hash, so only a lowercase manifest
        // hash can match.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// A cancellation that ct did not request, such as an HttpClient timeout, is treated as a
    /// network failure.
    /// </summary>
    private static bool IsNetworkFailure(Exception ex, CancellationToken ct) =>
        ex is HttpRequestException
        || (ex is OperationCanceledException && !ct.IsCancellationRequested);

    private sealed class SpeedMeter
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Each sample holds elapsed seconds and the cumulative byte count at that moment.
        /// </summary>
        private readonly Queue<(double Seconds, long Bytes)> _samples = new();
        private readonly object _gate = new();

        /// <summary>Ventana rodante de 5 s: un pico puntual no descarta la medida.</summary>
        public double BytesPerSecond(long totalBytes)
        {
            lock (_gate)
            {
                var now = _clock.Elapsed.TotalSeconds;
                _samples.Enqueue((now, totalBytes));
                while (_samples.Count > 2 && now - _samples.Peek().Seconds > 5) _samples.Dequeue();

                // Samples older than 5 s are dropped while more than two remain, and the rate runs
                // from the oldest one kept. From 2,000,000 bytes at 10 s to 6,000,000 at 14 s
                // gives 1,000,000 B/s. Spans under 0.5 s return 0, and a drop in bytes caused by a
                // retry is clamped to 0.
                var (then, atBytes) = _samples.Peek();
                var seconds = now - then;
                return seconds < 0.5 ? 0 : Math.Max(0, (totalBytes - atBytes) / seconds);
            }
        }
    }
}
