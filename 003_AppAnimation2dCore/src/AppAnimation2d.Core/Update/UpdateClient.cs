using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace AppAnimation2d.Core.Update;

/// <summary>
/// Fetches the update manifest and, when one is available, streams its installer to disk.
///
/// The HTTP client is supplied rather than created here, so callers and tests choose its handler.
/// </summary>
public sealed class UpdateClient
{
    /// <summary>Where the current update manifest is published; an http(s) URL in the
    /// <c>APPANIMATION2D_UPDATE_URL</c> environment variable overrides it.</summary>
    public static readonly Uri ManifestUrl =
        Uri.TryCreate(Environment.GetEnvironmentVariable("APPANIMATION2D_UPDATE_URL"), UriKind.Absolute, out Uri? url)
            && url.Scheme is "http" or "https"
            ? url
            : new("https://descargas.vendor.example/latest.json");

    /// <summary>Installers only ever come from our own host or its subdomains.</summary>
    private const string ReleaseHostSuffix = ".vendor.example";

    /// <summary>A stalled check must never hold a notice over the editor.</summary>
    private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The manifest should be a small JSON file. A larger transfer is treated as malformed rather
    /// than spending memory on it before giving up.
    /// </summary>
    private const int MaxManifestBytes = 64 * 1024;

    private readonly HttpClient http;

    public UpdateClient(HttpClient http)
    {
        this.http = http;
    }

    public async Task<UpdateManifest?> FetchAsync(Uri url, CancellationToken token = default)
    {
        try
        {
            // Linking lets either the caller's token or the ten-second ceiling stop the request.
            // The timeout surfaces as an OperationCanceledException, which the handler below
            // catches.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
            cancel.CancelAfter(ManifestTimeout);
            // Reading only headers first lets the declared length be rejected before any body is
            // buffered.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false);
            // When Content-Length is absent, the lifted comparison is false and the response
            // passes. The text-length check below then applies instead.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaxManifestBytes)
            {
                return null;
            }
            string json = await response.Content.ReadAsStringAsync(cancel.Token).ConfigureAwait(false);
            // A host can omit or understate Content-Length, so the returned text gets the same ceiling.
            return json.Length > MaxManifestBytes ? null : UpdateManifest.Parse(json);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            // Being offline is a normal case, not an error.
            return null;
        }
    }

    /// <summary>
    /// Writes the installer to <paramref name="destination"/> and returns whether its bytes match.
    /// The hash check is the integrity boundary: it is what stands between downloading over HTTPS
    /// and running a file. A file that fails it is deleted, because the cheapest defence against
    /// half-trusting an installer is not having it on disk.
    /// </summary>
    public async Task<bool> DownloadAsync(UpdatePackage package, string destination, IProgress<double>? progress, CancellationToken token = default)
    {
        // Checked before any request, so an untrusted URL or a blank hash never touches the
        // network or the destination path.
        if (!IsTrusted(package.Url) || string.IsNullOrWhiteSpace(package.Sha256))
        {
            return false;
        }

        try
        {
            // Trimming keeps stray whitespace in the manifest's hash from failing the comparison.
            bool ok = await SaveAsync(new Uri(package.Url), destination, package.Sha256.Trim(), progress, token).ConfigureAwait(false);
            if (!ok)
            {
                TryDelete(destination);
            }
            return ok;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            // A cancelled or interrupted transfer leaves a partial file, which is removed like a
            // mismatched one.
            TryDelete(destination);
            return false;
        }
    }

    /// <summary>Only our own host may be downloaded from, and only over TLS.</summary>
    public static bool IsTrusted(string? url)
    {
        // The suffix includes its leading dot, so "xvendor.example" is refused while
        // "cdn.vendor.example" is accepted.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && (uri.Host == "vendor.example" || uri.Host.EndsWith(ReleaseHostSuffix, StringComparison.OrdinalIgnoreCase));
    }

    private async Task<bool> SaveAsync(Uri url, string destination, string expected, IProgress<double>? progress, CancellationToken token)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        // Zero stands for an unknown length and suppresses progress reports, so nothing divides by
        // zero.
        long total = response.Content.Headers.ContentLength ?? 0;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using System.IO.Stream source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        // File.Create truncates any existing file at the destination.
        await using var file = File.Create(destination);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            // The hash is fed the same bytes that are written, so it covers exactly what lands on
            // disk without a second read.
            hash.AppendData(buffer, 0, read);
            await file.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            done += read;
            if (total > 0)
            {
                // Progress is a fraction from 0 to 1. For example, 40960 bytes done of 81920
                // reports 0.5.
                progress?.Report((double)done / total);
            }
        }

        // ToHexString yields uppercase, so ignoring case lets a lowercase hash in the manifest
        // still match.
        return string.Equals(Convert.ToHexString(hash.GetHashAndReset()), expected, StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
