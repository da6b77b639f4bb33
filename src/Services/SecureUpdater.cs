using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalmeRix.Services;

/// <summary>
/// The release manifest. Signature is the base64 DER ECDSA signature (SHA-256) over the UTF-8 of
/// Version, InstallerUrl and Sha256, joined by newlines.
/// </summary>
public sealed record SignedRelease(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("installerUrl")] string InstallerUrl,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("signature")] string Signature);

/// <summary>
/// Offers, downloads and starts only installers that the release key signed. Every failure is one
/// of the exception types that MainWindow catches; the window shows the download's and start's
/// messages, so those are Persian.
/// </summary>
public sealed class SecureUpdater(string manifestUrl, string publicKeyPem)
{
    // The cap holds for whole-body reads (the manifest); the installer is streamed.
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 16_384 };

    public SecureUpdater() : this(AppDefaults.ReleaseManifestUrl, AppDefaults.ReleasePublicKey) { }

    /// <summary>
    /// The signed release when it is newer than the running version, else null.
    /// </summary>
    public async Task<SignedRelease?> CheckAsync()
    {
        if (!ServerValidation.IsSafeApiUri(manifestUrl)) throw new InvalidDataException("Release manifest address must be HTTPS");
        var bytes = await Client.GetByteArrayAsync(manifestUrl);
        SignedRelease release;
        try { release = JsonSerializer.Deserialize<SignedRelease>(bytes) ?? throw new InvalidDataException("Empty release manifest"); }
        catch (JsonException ex) { throw new InvalidDataException("Unreadable release manifest", ex); }

        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        var signed = Encoding.UTF8.GetBytes($"{release.Version}\n{release.InstallerUrl}\n{release.Sha256}");
        if (!key.VerifyData(signed, Convert.FromBase64String(release.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new CryptographicException("Release signature does not verify");
        if (!ServerValidation.IsSafeApiUri(release.InstallerUrl)) throw new InvalidDataException("Installer address must be HTTPS");
        return Version.Parse(release.Version) > typeof(SecureUpdater).Assembly.GetName().Version ? release : null;
    }

    /// <summary>
    /// Downloads the installer into the temp folder and returns its path once its SHA-256 is the
    /// signed one; a file that differs is deleted.
    /// </summary>
    public async Task<string> DownloadVerifiedAsync(SignedRelease release, IProgress<int> progress)
    {
        var file = Path.Combine(Path.GetTempPath(), $"TalmeRix-setup-{release.Version}.exe");
        using (var response = await Client.GetAsync(release.InstallerUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var body = await response.Content.ReadAsStreamAsync();
            await using var output = File.Create(file);
            var buffer = new byte[81_920];
            long done = 0;
            int read;
            while ((read = await body.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (total > 0) progress.Report((int)(done * 100 / total));
            }
        }
        if (!HashMatches(file, release))
        {
            File.Delete(file);
            throw new InvalidDataException("هش SHA-256 فایل نصب با نسخه امضاشده یکسان نیست.");
        }
        return file;
    }

    /// <summary>
    /// Checks the hash once more, since the file has sat in the temp folder since the download.
    /// </summary>
    public static void StartInstaller(string file, SignedRelease release)
    {
        if (!HashMatches(file, release)) throw new InvalidDataException("فایل نصب پس از دانلود تغییر کرده است.");
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    }

    private static bool HashMatches(string file, SignedRelease release)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
