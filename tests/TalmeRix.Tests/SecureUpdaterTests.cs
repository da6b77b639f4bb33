/*
 * Drives SecureUpdater against a loopback release server. The manifest is signed here the way
 * CheckAsync verifies it, and each updater is built with the public half of _key, so a manifest
 * signed by any other key must fail.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalmeRix.Services;

namespace TalmeRix.Tests;

public sealed class SecureUpdaterTests : IDisposable
{
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes("MZ installer bytes");
    private readonly LoopbackHttpServer _server = new();
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Serves a manifest for version, signed by signer, whose hash is that of hashed, and serves
    /// the installer's bytes.
    /// </summary>
    private SecureUpdater Serve(string version, ECDsa signer, byte[] hashed)
    {
        var url = _server.BaseUrl + "setup.exe";
        // ToHexString gives uppercase hex, and HashMatches compares without case, so the hash
        // still matches.
        var sha256 = Convert.ToHexString(SHA256.HashData(hashed));
        var signature = signer.SignData(Encoding.UTF8.GetBytes($"{version}\n{url}\n{sha256}"), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // An anonymous object whose member names match the manifest's JSON names.
        _server.Responses["/release.json"] = JsonSerializer.SerializeToUtf8Bytes(new { version, installerUrl = url, sha256, signature = Convert.ToBase64String(signature) });
        _server.Responses["/setup.exe"] = Installer;
        return new SecureUpdater(_server.BaseUrl + "release.json", _key.ExportSubjectPublicKeyInfoPem());
    }

    [Fact]
    public async Task NewerSignedReleaseIsDownloadedAndVerified()
    {
        // 9.0.0 is expected to be newer than the running version, so a release comes back.
        var updater = Serve("9.0.0", _key, Installer);
        var percents = new List<int>();

        var release = await updater.CheckAsync();
        var file = await updater.DownloadVerifiedAsync(release!, new Recorder(percents));

        Assert.Equal("9.0.0", release!.Version);
        Assert.Equal(Installer, File.ReadAllBytes(file));
        // The server sends Content-Length, so with the installer's 18 bytes the last report is 18
        // * 100 / 18 = 100.
        Assert.Equal(100, percents.Last());
        File.Delete(file);
    }

    [Fact]
    public async Task ForgedOldOrAlteredReleasesAreNotInstalled()
    {
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        await Assert.ThrowsAsync<CryptographicException>(() => Serve("9.0.1", otherKey, Installer).CheckAsync());

        // A version that is not above the running one gives null rather than an error.
        Assert.Null(await Serve("1.0.0", _key, Installer).CheckAsync());

        // The manifest carries the hash of three other bytes while the real installer is served,
        // so the download fails its check and its temp file is deleted.
        var altered = Serve("9.0.2", _key, [1, 2, 3]);
        var release = await altered.CheckAsync();
        await Assert.ThrowsAsync<InvalidDataException>(() => altered.DownloadVerifiedAsync(release!, new Recorder([])));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "TalmeRix-setup-9.0.2.exe")));
    }

    public void Dispose()
    {
        _server.Dispose();
        _key.Dispose();
    }

    // Progress<T> reports on another thread later; this one records at once.
    private sealed class Recorder(List<int> percents) : IProgress<int>
    {
        public void Report(int value) => percents.Add(value);
    }
}
