using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace EternityLauncher.Shared;

/// <summary>
/// Reads the update server, whose address is the HttpClient's BaseAddress: manifest.json, and
/// files/&lt;sha256&gt; holding the gzip of each content.
/// </summary>
public sealed class PatchClient
{
    private readonly HttpClient _http;

    public PatchClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>An HTTP error status throws HttpRequestException.</summary>
    public Task<string> GetManifestJsonAsync(CancellationToken ct) => _http.GetStringAsync("manifest.json", ct);

    /// <summary>
    /// Un-gzips into a temporary file beside destination while hashing, and moves it to destination
    /// only when it hashes to sha256, since a file at destination counts as complete. onBytes gets
    /// each chunk of compressed bytes read. Content that does not hash right, or is not gzip,
    /// throws DownloadMismatchException.
    /// </summary>
    public async Task DownloadAsync(string sha256, string destination, Action<long> onBytes, CancellationToken ct)
    {
        using var response = await _http.GetAsync($"files/{sha256}", HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        var temporary = destination + ".part";
        try
        {
            using var hash = SHA256.Create();
            await using (var body = new CountingStream(await response.Content.ReadAsStreamAsync(ct), onBytes))
            await using (var gzip = new GZipStream(body, CompressionMode.Decompress))
            await using (var output = new CryptoStream(File.Create(temporary), hash, CryptoStreamMode.Write))
            {
                await gzip.CopyToAsync(output, ct);
            }

            var actual = Convert.ToHexStringLower(hash.Hash!);
            if (actual != sha256) throw new DownloadMismatchException($"{sha256}: received {actual}");
            File.Move(temporary, destination, overwrite: true);
        }
        catch (InvalidDataException ex)
        {
            throw new DownloadMismatchException($"{sha256}: {ex.Message}", ex);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    /// <summary>Passes each chunk read from the response body to onBytes.</summary>
    private sealed class CountingStream : Stream
    {
        private readonly Stream _inner;
        private readonly Action<long> _onBytes;

        public CountingStream(Stream inner, Action<long> onBytes)
        {
            _inner = inner;
            _onBytes = onBytes;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Counted(_inner.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            Counted(await _inner.ReadAsync(buffer, ct));

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }

        private int Counted(int read)
        {
            if (read > 0) _onBytes(read);
            return read;
        }
    }
}

/// <summary>The content received does not hash to the one asked for; the download may be retried.</summary>
public sealed class DownloadMismatchException : Exception
{
    public DownloadMismatchException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
