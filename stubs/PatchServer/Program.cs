// A stand-in for the game's update server, which is a game's server and is not rebuilt here. It
// publishes a folder of game files on this machine's loopback in the launcher's wire format:
// manifest.json, signed with the stand-in key server-key.pem beside this file, and
// files/<sha256>, the gzip of each distinct content. Anything else answers 404.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using EternityLauncher.Shared;

if (args.Length == 0 || args[0].StartsWith("--"))
{
    Console.Error.WriteLine("usage: PatchServer <folder> [--sequence 1] [--version 1.0.0] [--executable Game.exe] [--port 8080]");
    return 2;
}

string Option(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i > 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var folder = Path.GetFullPath(args[0]);
var manifest = new PatchManifest
{
    Sequence = long.Parse(Option("--sequence", "1")),
    Version = Option("--version", "1.0.0"),
    Executable = Option("--executable", "Game.exe"),
};
var blobs = new Dictionary<string, byte[]>();
foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
{
    var content = File.ReadAllBytes(path);
    var hash = Convert.ToHexStringLower(SHA256.HashData(content));
    if (!blobs.TryGetValue(hash, out var blob))
    {
        using var buffer = new MemoryStream();
        using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal)) gzip.Write(content);
        blobs[hash] = blob = buffer.ToArray();
    }
    manifest.Files.Add(new PatchFile
    {
        Path = Path.GetRelativePath(folder, path).Replace('\\', '/'),
        Size = content.Length,
        CompressedSize = blob.Length,
        Sha256 = hash,
    });
}

using var key = ECDsa.Create();
key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "server-key.pem")));
var payload = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web));
var manifestJson = JsonSerializer.SerializeToUtf8Bytes(new
{
    payload = Convert.ToBase64String(payload),
    signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256)),
});

var prefix = $"http://127.0.0.1:{int.Parse(Option("--port", "8080"))}/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Serving {folder} ({manifest.Files.Count} files, sequence {manifest.Sequence}) at {prefix}");
while (true)
{
    var context = await listener.GetContextAsync();
    var requested = context.Request.Url!.AbsolutePath;
    var body = requested == "/manifest.json" ? manifestJson
        : requested.StartsWith("/files/") && blobs.TryGetValue(requested[7..], out var blob) ? blob : null;
    context.Response.StatusCode = body == null ? 404 : 200;
    if (body != null) await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
