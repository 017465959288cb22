/*
 * Runs PatchEngine end to end against TestServer. Each test publishes signed manifests, runs
 * CheckAsync then ApplyAsync as the launcher does, and inspects the game folder, the saved
 * InstallState and which blobs were fetched. The tests cover first install, incremental updates
 * and the quick check versus full verification. They also cover the refusal of unreachable
 * servers, tampered or rolled-back manifests, content that keeps failing its hash, and paths that
 * escape the game folder.
 */
using System.Text;
using System.Text.Json.Nodes;
using EternityLauncher.Services;
using EternityLauncher.Shared;

namespace EternityLauncher.Tests;

public sealed class PatchEngineTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly string _game = Directory.CreateTempSubdirectory().FullName;
    private readonly PatchEngine _engine;

    public PatchEngineTests()
    {
        _engine = _server.Engine(_game);
    }

    public void Dispose() => Directory.Delete(_game, recursive: true);

    private string GamePath(string relative) => Path.Combine(_game, relative);

    /// <summary>
    /// CheckAsync builds the plan and ApplyAsync carries it out. The plan is returned so tests can
    /// see what was scheduled for download.
    /// </summary>
    private async Task<PatchPlan> UpdateAsync(bool fullVerify = false)
    {
        var progress = new Progress<PatchProgress>();
        var plan = await _engine.CheckAsync(fullVerify, progress, CancellationToken.None);
        await _engine.ApplyAsync(plan, progress, CancellationToken.None);
        return plan;
    }

    /// <summary>
    /// The failure must surface as a PatchException carrying this Error code; any other exception
    /// type fails the test.
    /// </summary>
    private async Task AssertFailsAsync(PatchError expected)
    {
        var ex = await Assert.ThrowsAsync<PatchException>(() => UpdateAsync());
        Assert.Equal(expected, ex.Error);
    }

    [Fact]
    public async Task FirstInstallPlacesFilesAndSavesState()
    {
        _server.Publish(1, "1.0.0", ("Game.exe", "game"), ("data/a.pak", "alpha"));

        await UpdateAsync();

        Assert.Equal("game", File.ReadAllText(GamePath("Game.exe")));
        Assert.Equal("alpha", File.ReadAllText(GamePath("data/a.pak")));
        var state = _engine.LoadState();
        Assert.Equal((1L, "1.0.0", "Game.exe"), (state.Sequence, state.Version, state.Executable));
        // The recorded key for data/a.pak is DATA/A.PAK, so state lookups use upper-cased,
        // forward-slash paths.
        Assert.True(state.Files.ContainsKey("DATA/A.PAK"));
        // The staging folder under the engine's data directory must be gone once the install
        // finishes.
        Assert.False(Directory.Exists(Path.Combine(InstallState.DataDirectory(_game), "staging")));
    }

    [Fact]
    public async Task UpdateFetchesOnlyChangesAndDeletesOnlyUnlistedRecordedFiles()
    {
        _server.Publish(1, "1.0.0", ("Game.exe", "game"), ("a.pak", "alpha"), ("b.pak", "beta"));
        await UpdateAsync();
        // A file the player added is in no manifest and must survive the update.
        File.WriteAllText(GamePath("mine.txt"), "player's own");
        // Clearing the list means only the second update's downloads are counted.
        _server.Fetched.Clear();

        _server.Publish(2, "1.0.1", ("Game.exe", "game"), ("a.pak", "alpha2"));
        await UpdateAsync();

        // Game.exe is unchanged, so only the alpha2 hash is downloaded. b.pak was recorded by
        // 1.0.0 and is missing from 1.0.1, so it is deleted, while mine.txt was never recorded and
        // stays.
        Assert.Equal([TestServer.Hash("alpha2")], _server.Fetched);
        Assert.Equal("alpha2", File.ReadAllText(GamePath("a.pak")));
        Assert.False(File.Exists(GamePath("b.pak")));
        Assert.True(File.Exists(GamePath("mine.txt")));
        Assert.Equal("1.0.1", _engine.LoadState().Version);
    }

    [Fact]
    public async Task FullVerifyRepairsSameSizeChangeThatQuickCheckTrusts()
    {
        _server.Publish(1, "1.0.0", ("Game.exe", "game"), ("a.pak", "alpha"));
        await UpdateAsync();
        var file = new FileInfo(GamePath("a.pak"));
        var written = file.LastWriteTimeUtc;
        // The new text has the same length and the original write time is restored, so size and
        // timestamp both still match the recorded state.
        File.WriteAllText(file.FullName, "ALPHA");
        file.LastWriteTimeUtc = written;

        // The quick check trusts size and time, schedules nothing and leaves the altered bytes in
        // place.
        Assert.Empty((await UpdateAsync()).ToDownload);
        Assert.Equal("ALPHA", File.ReadAllText(file.FullName));

        // Full verification hashes the file, finds the mismatch and downloads the original again.
        Assert.Single((await UpdateAsync(fullVerify: true)).ToDownload);
        Assert.Equal("alpha", File.ReadAllText(file.FullName));
    }

    [Fact]
    public async Task UnreachableServerFails()
    {
        _server.Unreachable = true;
        await AssertFailsAsync(PatchError.ServerUnreachable);
    }

    [Fact]
    public async Task PayloadAlteredAfterSigningIsRejected()
    {
        _server.Publish(1, "1.0.0", ("Game.exe", "game"));
        var envelope = JsonNode.Parse(_server.ManifestJson)!;
        var payload = Encoding.UTF8.GetString(Convert.FromBase64String((string)envelope["payload"]!));
        // The payload now carries a different version but keeps the old signature, so signature
        // verification must fail.
        envelope["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("1.0.0", "6.6.6")));
        _server.ManifestJson = envelope.ToJsonString();

        await AssertFailsAsync(PatchError.InvalidManifest);
        // Nothing is installed when the manifest is rejected.
        Assert.False(File.Exists(GamePath("Game.exe")));
    }

    [Fact]
    public async Task LowerSequenceThanInstalledIsRejected()
    {
        _server.Publish(2, "1.0.1", ("Game.exe", "game"));
        await UpdateAsync();

        // Sequence 1 after an installed 2 is a rollback and is refused even though it is correctly
        // signed.
        _server.Publish(1, "1.0.0", ("Game.exe", "old"));
        await AssertFailsAsync(PatchError.OlderThanInstalled);
    }

    [Fact]
    public async Task ContentThatNeverHashesRightFailsAfterThreeTries()
    {
        _server.Publish(1, "1.0.0", ("Game.exe", "game"));
        // The blob for Game.exe now holds content whose hash never matches the manifest, so every
        // download fails verification.
        _server.Blobs[TestServer.Hash("game")] = TestServer.Gzip("gamf"u8.ToArray());

        await AssertFailsAsync(PatchError.DownloadFailed);
        // Exactly three fetches of the same hash show the engine gives up after its third attempt.
        Assert.Equal(3, _server.Fetched.Count);
        Assert.False(File.Exists(GamePath("Game.exe")));
    }

    [Fact]
    public async Task ManifestPathLeavingTheGameFolderIsRejected()
    {
        // One entry climbing out with ../ makes the whole manifest invalid.
        _server.Publish(1, "1.0.0", ("Game.exe", "game"), ("../escaped.txt", "x"));

        await AssertFailsAsync(PatchError.InvalidManifest);
        Assert.False(File.Exists(Path.Combine(_game, "..", "escaped.txt")));
    }

    /// <summary>
    /// Forward and back slashes are both accepted. Empty paths, rooted paths (/ or \),
    /// drive-relative C:x and paths whose .. segments climb above the root are refused.
    /// </summary>
    [Theory]
    [InlineData("data/a.pak", true)]
    [InlineData(@"data\a.pak", true)]
    [InlineData("", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData(@"\Windows\x", false)]
    [InlineData("C:x", false)]
    [InlineData(@"data\..\..\x", false)]
    public void SafeRelativePathRules(string path, bool safe) =>
        Assert.Equal(safe, PatchPaths.IsSafeRelativePath(path));
}
