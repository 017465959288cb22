/*
 * Serves as both the handler behind the engine's HttpClient and the publisher. Publish signs a
 * manifest and stores gzipped content keyed by its lowercase SHA-256 hex, and SendAsync answers
 * /manifest.json and /files/{hash} from that state. Between calls, tests change ManifestJson,
 * Blobs or Unreachable to simulate tampering, bad content or a server that is down.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EternityLauncher.Services;
using EternityLauncher.Shared;

namespace EternityLauncher.Tests;

/// <summary>
/// An update server inside the test's HttpClient: a manifest signed with a key of the test's own,
/// and the gzip of each content, recording which hashes were fetched.
/// </summary>
internal sealed class TestServer : HttpMessageHandler
{
    /// <summary>
    /// Each instance makes its own P-256 key, so only an engine built from this instance's
    /// PublicKey accepts its manifests.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Exported as base64 SubjectPublicKeyInfo, the form Engine passes to PatchEngine.
    /// </summary>
    public string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());
    public string ManifestJson { get; set; } = "";
    public Dictionary<string, byte[]> Blobs { get; } = [];
    public List<string> Fetched { get; } = [];
    public bool Unreachable { get; set; }

    /// <summary>
    /// The client uses this object as its handler, so no network is touched; the base address only
    /// supplies the host for request paths.
    /// </summary>
    public PatchEngine Engine(string gameDirectory) => new(
        new PatchClient(new HttpClient(this) { BaseAddress = new Uri("http://updates.test/") }),
        gameDirectory, PublicKey);

    /// <summary>Publishes files of text content under a freshly signed manifest.</summary>
    public void Publish(long sequence, string version, params (string Path, string Text)[] files)
    {
        // Executable is always Game.exe, whether or not a file with that path is published.
        var manifest = new PatchManifest { Sequence = sequence, Version = version, Executable = "Game.exe" };
        foreach (var (path, text) in files)
        {
            var content = Encoding.UTF8.GetBytes(text);
            var hash = Convert.ToHexStringLower(SHA256.HashData(content));
            // Files with identical text share one blob, since the key is the content hash.
            Blobs[hash] = Gzip(content);
            manifest.Files.Add(new PatchFile
            {
                Path = path, Size = content.Length, CompressedSize = Blobs[hash].Length, Sha256 = hash,
            });
        }
        // Web defaults serialize property names in camelCase.
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The envelope carries the exact signed bytes as base64, so re-serializing it leaves the
        // signature valid. The signature is ECDSA over a SHA-256 digest of those bytes.
        ManifestJson = JsonSerializer.Serialize(new
        {
            payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(_key.SignData(payload, HashAlgorithmName.SHA256)),
        });
    }

    public static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    public static byte[] Gzip(byte[] content)
    {
        using var buffer = new MemoryStream();
        // The inner using disposes the GZipStream first, writing the gzip trailer before the
        // buffer is read.
        using (var gzip = new GZipStream(buffer, CompressionMode.Compress)) gzip.Write(content);
        return buffer.ToArray();
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Throwing instead of returning a status mimics a refused connection.
        if (Unreachable) throw new HttpRequestException("connection refused");
        var path = request.RequestUri!.AbsolutePath;
        byte[]? body = null;
        if (path == "/manifest.json") body = Encoding.UTF8.GetBytes(ManifestJson);
        else if (path.StartsWith("/files/") && Blobs.TryGetValue(path[7..], out body))
        {
            // Only blobs that exist are recorded. path[7..] drops the seven-character /files/
            // prefix, and the lock guards the list against parallel downloads.
            lock (Fetched) Fetched.Add(path[7..]);
        }
        // Any other path, or an unknown hash, gets a 404.
        return Task.FromResult(body == null
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }
}
