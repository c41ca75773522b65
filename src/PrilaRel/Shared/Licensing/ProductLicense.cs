using System;
using System.Threading.Tasks;

namespace PrilaRel.Shared.Licensing;

/// <summary>
/// The licence of one product for this session. The state is held in memory only and starts
/// NotActivated: only a grant in the licence server's answer makes the product usable.
/// </summary>
internal sealed class ProductLicense(string product, string version, string where)
{
    private LicenseState _state = LicenseState.NotActivated;

    /// <summary>End of the trial as the server gave it; null outside a trial.</summary>
    public DateTime? TrialEnd { get; private set; }

    /// <summary>A trial past its end reads as TrialExpired.</summary>
    public LicenseState State
    {
        get
        {
            if (_state == LicenseState.Trial &&
                !(TrialEnd is { } end && DateTime.UtcNow < end.ToUniversalTime()))
                _state = LicenseState.TrialExpired;
            return _state;
        }
    }

    public bool CanUse => State is LicenseState.Licensed or LicenseState.Trial;

    /// <summary>Why the product can't be used and where to activate it; empty when it can.</summary>
    public string DenyReason() => State switch
    {
        LicenseState.NotActivated =>
            $"Лицензия не активирована. Активируйте ключ или запросите пробный период {where}.",
        LicenseState.TrialExpired =>
            $"Пробный период закончился. Активируйте ключ {where}.",
        LicenseState.Invalid =>
            $"Лицензия недействительна: сервер лицензий отказал. Активируйте действующий ключ {where}.",
        _ => "",
    };

    /// <summary>Activates with a key; returns the message for the user.</summary>
    public Task<string> ActivateAsync(string key, ILicenseTransport transport) =>
        RequestAsync(LicenseApi.ActivatePath, key, transport);

    /// <summary>Asks for a trial of <see cref="LicenseApi.TrialDays"/> days; returns the message for the user.</summary>
    public Task<string> RequestTrialAsync(ILicenseTransport transport) =>
        RequestAsync(LicenseApi.TrialPath, null, transport);

    /// <summary>The request as it is sent to the server and written into the offline form.</summary>
    public ActivationRequest MakeRequest(string? key) => new()
    {
        Product = product,
        Key = key,
        Machine = Environment.MachineName,
        ClientVersion = version,
    };

    private async Task<string> RequestAsync(string path, string? key, ILicenseTransport transport)
    {
        LicenseResponse answer;
        try
        {
            answer = await transport.PostAsync(path, MakeRequest(key));
        }
        catch (Exception ex)
        {
            // No answer: the state stays as it was.
            return "Запрос к серверу лицензий не выполнен: " + ex.Message;
        }

        if (!answer.Granted)
        {
            _state = LicenseState.Invalid;
            TrialEnd = null;
            return string.IsNullOrWhiteSpace(answer.Message) ? "Сервер лицензий отказал." : answer.Message;
        }

        if (answer.Kind == LicenseKind.Trial)
        {
            _state = LicenseState.Trial;
            TrialEnd = answer.TrialEnd;
            return answer.Message ?? $"Пробный период до {TrialEnd?.ToLocalTime():g}.";
        }

        _state = LicenseState.Licensed;
        TrialEnd = null;
        return answer.Message ?? "Лицензия активирована.";
    }
}
