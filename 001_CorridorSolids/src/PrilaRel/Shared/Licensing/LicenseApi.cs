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
