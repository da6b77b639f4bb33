namespace TalmeRix.Services;

public static class AppDefaults
{
    /// <summary>
    /// Default feed endpoint; it uses HTTPS, so it passes IsSafeApiUri.
    /// </summary>
    public const string ApiUrl = "https://api.example/api/v1/servers/";

    /// <summary>
    /// The signed release manifest that SecureUpdater reads; HTTPS like the feed.
    /// </summary>
    public const string ReleaseManifestUrl = "https://api.example/api/v1/launcher/release.json";

    /// <summary>
    /// ECDSA P-256 key whose private half signs releases; the repository holds only this half.
    /// </summary>
    public const string ReleasePublicKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEpfQsAN/Gm/vs4bLzms+LabgwgfPT
        tP6ZoEwqJWjnQ21yjsPMgpqRVc+jKnTzgfAB14FLFXpAfUtkgLKXe1n6fA==
        -----END PUBLIC KEY-----
        """;
}
