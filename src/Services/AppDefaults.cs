namespace TalmeRix.Services;

public static class AppDefaults
{
    /// <summary>
    /// Default feed endpoint; it uses HTTPS, so it passes IsSafeApiUri.
    /// </summary>
    public const string ApiUrl = "https://api.example/api/v1/servers/";
}
