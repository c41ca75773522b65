using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PrilaRel.Shared.Licensing;

internal interface ILicenseTransport
{
    Task<LicenseResponse> PostAsync(string path, object request);
}

internal static class LicenseApi
{
    /// <summary>
    /// Relative request paths with no leading slash, both under the same API version.
    /// </summary>
    public const string ActivatePath = "api/v1/activate";
    public const string TrialPath = "api/v1/trial";
    public const int TrialDays = 3;
}

internal enum LicenseKind
{
    Full,
    Trial,
}

internal enum LicenseState
{
    NotActivated,
    Trial,
    TrialExpired,
    Licensed,
    Invalid,
}

/// <summary>
/// What the plug-in sends to the licence server and what the offline request form carries.
/// </summary>
internal sealed class ActivationRequest
{
    public string? Product { get; set; }
    public string? Key { get; set; }
    public string? Machine { get; set; }
    public string? ClientVersion { get; set; }
}

/// <summary>The licence server's answer to an activation or a trial request.</summary>
internal sealed class LicenseResponse
{
    [JsonPropertyName("granted")]
    public bool Granted { get; set; }

    [JsonPropertyName("kind")]
    [JsonConverter(typeof(JsonStringEnumConverter<LicenseKind>))]
    public LicenseKind Kind { get; set; }

    /// <summary>End of the trial; set by the server when Kind is Trial.</summary>
    [JsonPropertyName("trialEnd")]
    public DateTime? TrialEnd { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

/// <summary>
/// Posts requests as JSON to the licence server whose address the environment variable
/// <see cref="ServerVariable"/> gives. There is no built-in address.
/// </summary>
internal sealed class HttpLicenseTransport : ILicenseTransport
{
    public const string ServerVariable = "PRILAREL_LICENSE_SERVER";

    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<LicenseResponse> PostAsync(string path, object request)
    {
        var server = Environment.GetEnvironmentVariable(ServerVariable);
        if (string.IsNullOrWhiteSpace(server))
            throw new InvalidOperationException(
                $"Адрес сервера лицензий не задан (переменная окружения {ServerVariable}).");
        // The paths are relative, so the base address must end with a slash to keep its own path.
        using var response = await Client.PostAsJsonAsync(new Uri(new Uri(server.Trim().TrimEnd('/') + "/"), path), request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<LicenseResponse>()
            ?? throw new InvalidOperationException("Сервер лицензий прислал пустой ответ.");
    }
}
