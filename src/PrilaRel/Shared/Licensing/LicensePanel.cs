/*
 * Connects one product's licence to a dialog panel. The key the user types feeds three commands.
 * Activation and trial requests go through the transport to the licence object, and each answer
 * text reaches the status callback. After each request, Refresh raises a change notice for the
 * state text every time. It raises one for LicenseOk only when usability flipped, and _licenseOk
 * holds the value last announced. The offline command builds the same request locally and exposes
 * its text for copying instead of sending it.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Obbeto.Civil.Infrastructure;

namespace PrilaRel.Shared.Licensing;

/// <summary>
/// View model of the licence panel in a product's dialog: key, activation, trial, offline request.
/// Uses no WPF types beyond ICommand, so it works without a dispatcher.
/// </summary>
public sealed class LicensePanel : ObservableObject
{
    private readonly ProductLicense _license;
    private readonly Action<string> _status;
    private readonly ILicenseTransport _transport;

    /// <param name="transport">Null means the HTTP transport to the licence server.</param>
    internal LicensePanel(ProductLicense license, string title, Action<string> status, ILicenseTransport? transport)
    {
        _license = license;
        Title = title;
        _status = status;
        _transport = transport ?? new HttpLicenseTransport();
        _licenseOk = license.CanUse;

        // The returned tasks are not awaited. Activate stays disabled while the key is null, empty
        // or only whitespace.
        ActivateCommand = new RelayCommand(() => _ = ActivateAsync(), () => !string.IsNullOrWhiteSpace(_key));
        TrialCommand = new RelayCommand(() => _ = RequestTrialAsync(), null);
        OfflineRequestCommand = new RelayCommand(() =>
        {
            OfflineRequestText = OfflineRequest.Create(_license.MakeRequest(_key?.Trim()));
            _status("Запрос на активацию создан: скопируйте его и отправьте поставщику.");
        }, null);
    }

    public string Title { get; }

    private string? _key;
    public string? Key { get => _key; set => Set(ref _key, value); }

    public ICommand ActivateCommand { get; }
    public ICommand TrialCommand { get; }
    public ICommand OfflineRequestCommand { get; }

    private string? _offlineRequestText;
    public string? OfflineRequestText { get => _offlineRequestText; private set => Set(ref _offlineRequestText, value); }

    public string StateText => _license.State switch
    {
        LicenseState.Licensed => "Лицензия активирована.",
        LicenseState.Trial => $"Пробный период до {_license.TrialEnd?.ToLocalTime():g}.",
        LicenseState.TrialExpired => "Пробный период закончился.",
        LicenseState.Invalid => "Лицензия недействительна.",
        _ => $"Лицензия не активирована. Пробный период — {LicenseApi.TrialDays} {Days(LicenseApi.TrialDays)}.",
    };

    /// <summary>Read from the licence each time; PropertyChanged is raised when a request changes it.</summary>
    public bool LicenseOk => _license.CanUse;
    private bool _licenseOk;

    internal async Task ActivateAsync()
    {
        _status("Активация…");
        // A null key is sent as "". The message comes back whether the server granted, refused or
        // could not be reached.
        _status(await _license.ActivateAsync(_key?.Trim() ?? "", _transport));
        Refresh();
    }

    internal async Task RequestTrialAsync()
    {
        _status("Запрос пробного периода…");
        _status(await _license.RequestTrialAsync(_transport));
        Refresh();
    }

    private void Refresh()
    {
        OnPropertyChanged(nameof(StateText));
        if (_licenseOk != _license.CanUse)
        {
            _licenseOk = _license.CanUse;
            OnPropertyChanged(nameof(LicenseOk));
        }
    }

    /// <summary>
    /// Chooses the Russian plural form of "day". For 1 and 21 it gives день. For 2–4 and 22 it
    /// gives дня. For 14, 14 % 10 is 4, but 14 % 100 is 14, which falls inside 12–14, so it gives
    /// дней, as it does for 5–20.
    /// </summary>
    private static string Days(int n) =>
        n % 10 == 1 && n % 100 != 11 ? "день"
        : n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? "дня"
        : "дней";
}
