/*
 * Backs the corridor-extraction window: the user picks corridors, a cut step, what to extract and
 * a list of cross-section stations, and the `Error` text decides whether `RunCommand` is enabled.
 * The run, pick and pick-sections buttons only raise events for the host command to handle. When
 * the run starts, the command calls `ToOptions`, which copies the current choices into an
 * `ExtractOptions` and also stores them in static fields. The next window opened in the same
 * process starts from those saved values.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CorridorSolids.Civil.Services;
using CorridorSolids.Core;
using Obbeto.Civil.Infrastructure;

namespace CorridorSolids.Civil.UI;

public sealed class ExtractViewModel : ObservableObject
{
    internal ExtractViewModel(IEnumerable<CorridorItem> corridors,
                              IEnumerable<SectionMark>? sections = null)
    {
        // The first scope choice, with value "", means all corridors. Each corridor after it uses
        // its handle as text, so `SectionScope` compares strings, not ObjectIds.
        ScopeChoices = new List<ScopeChoice> { new ScopeChoice { Name = "Все коридоры", Value = "" } };
        foreach (var c in corridors)
            ScopeChoices.Add(new ScopeChoice { Name = c.Name, Value = c.Id.Handle.ToString() });
        if (sections != null) AddMarks(sections);

        // The Add button stays disabled while the input box is empty or whitespace.
        AddSectionsCommand = new RelayCommand(AddTyped, () => !string.IsNullOrWhiteSpace(_newSections));
        RemoveSectionCommand = new RelayCommand((object? p) =>
        {
            // Any other parameter type does nothing, so a stray binding can't remove an item.
            if (p is SectionItem item)
            {
                Sections.Remove(item);
                OnPropertyChanged(nameof(HasSections));
            }
        }, null);
        ClearSectionsCommand = new RelayCommand(() =>
        {
            Sections.Clear();
            OnPropertyChanged(nameof(HasSections));
        }, null);
        PickSectionsCommand = new RelayCommand(() => PickSectionsRequested?.Invoke(), null);

        // Without the Civil engine, own geometry is forced on, whatever was saved from the last
        // run.
        if (!CanCivil) _own = true;

        Corridors = new ObservableCollection<CorridorItem>(corridors);
        // Ticking or unticking a corridor changes whether "select corridors" is valid, so every
        // item change re-checks `Error` and the Run button.
        foreach (var c in Corridors)
            c.PropertyChanged += (s, e) => RefreshError();

        License = new PrilaRel.Shared.Licensing.LicensePanel(
            SolidsService.License, "Тела из коридоров", m => Status = m, null);
        // `RunCommand` reads `LicenseOk` in its CanExecute, so WPF must be told to requery when
        // that value changes.
        License.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == "LicenseOk")
                CommandManager.InvalidateRequerySuggested();
        };

        RunCommand = new RelayCommand(() => RunRequested?.Invoke(),
            () => Error == null && License.LicenseOk);
        PickCommand = new RelayCommand(() => PickRequested?.Invoke(), null);
        CheckAllCommand = new RelayCommand(() =>
        {
            foreach (var c in Corridors) c.IsChecked = true;
        }, null);
    }

    // -------------------------------------------------------- то, с чем работает команда
    public event Action? RunRequested;
    public event Action? PickRequested;
    public event Action? PickSectionsRequested;

    /// <summary>Фильтр «Поперечники» и выбор коридора для нового пикета.
    /// Ключ области: "" — по всем коридорам, иначе Handle коридора.</summary>
    public List<ScopeChoice> ScopeChoices { get; }
    /// <summary>Панель «Область» видна только при нескольких коридорах.</summary>
    public bool HasManyCorridors => ScopeChoices.Count > 2;
    private string _scope = "";
    public string SectionScope { get => _scope; set => Set(ref _scope, value ?? ""); }

    // -------------------------------------------------------- поперечники
    public ObservableCollection<SectionItem> Sections { get; } = new();
    public bool HasSections => Sections.Count > 0;

    private string? _newSections;
    public string? NewSections
    {
        get => _newSections;
        // Editing the text clears the old parse error. `AddTyped` bypasses this setter when it
        // keeps the bad text, so its error stays visible.
        set { if (Set(ref _newSections, value)) SectionsError = null; }
    }
    private string? _sectionsError;
    public string? SectionsError { get => _sectionsError; private set => Set(ref _sectionsError, value); }

    public ICommand AddSectionsCommand { get; }
    public ICommand RemoveSectionCommand { get; }
    public ICommand ClearSectionsCommand { get; }
    public ICommand PickSectionsCommand { get; }

    private void AddTyped()
    {
        var parsed = Stations.ParseList(_newSections, out var bad);
        // An empty scope, or a value that matches no corridor, gives null. The new marks then
        // apply to all corridors.
        var scope = ScopeChoices.FirstOrDefault(c => c.Value == _scope && _scope != "");
        AddMarks(parsed.Select(s => new SectionMark
        {
            Station = s,
            Corridor = scope?.Value,
            CorridorName = scope?.Name,
        }));
        if (bad.Count > 0)
        {
            SectionsError =
                "Не распознано: " + string.Join(" ", bad) +
                ". Пример: 1+08; 2+45,5 или 108.";
            // Оставляем неразобранное — проще поправить.
            _newSections = string.Join(" ", bad);
            OnPropertyChanged(nameof(NewSections));
        }
        else NewSections = "";
    }

    /// <summary>Добавляет маркеры: дубли по (участок, пикет) пропускаются —
    /// повторное «Внести» из палитры не множит одно и то же.</summary>
    internal void AddMarks(IEnumerable<SectionMark> marks)
    {
        // New marks are checked against existing ones and against each other, so a batch that
        // repeats a station adds it once. Stations closer than 1e-3 m count as equal.
        var have = Sections.Select(s => s.Mark).ToList();
        foreach (var m in marks)
            if (!have.Any(a => Math.Abs(a.Station - m.Station) < 1e-3 &&
                               a.ScopeKey == m.ScopeKey))
                have.Add(m);
        // The list is rebuilt, not appended to, so the order is always by station, then by
        // alignment or corridor name. Existing `SectionItem` objects are replaced with new ones.
        Sections.Clear();
        foreach (var m in have.OrderBy(a => a.Station)
                              .ThenBy(a => a.AlignmentName ?? a.CorridorName ?? ""))
            Sections.Add(new SectionItem(m));
        OnPropertyChanged(nameof(HasSections));
    }

    internal List<SectionMark> Marks =>
        Sections.Select(s => s.Mark).ToList();

    /// <summary>Панель лицензии — общая PrilaRel.</summary>
    internal PrilaRel.Shared.Licensing.LicensePanel License { get; }

    public object LicenseView => License;

    /// <summary>Версия сборки для топа окна — что именно установлено.</summary>
    public string Version =>
        "v" + typeof(ExtractViewModel).Assembly.GetName().Version!.ToString(3);

    public ObservableCollection<CorridorItem> Corridors { get; }
    public bool HasCorridors => Corridors.Count > 0;

    // -------------------------------------------------------- что извлекать
    private bool _all = true, _shapes = _lastShapes, _links = _lastLinks;
    public bool AllCorridors { get => _all; set { if (Set(ref _all, value)) { OnPropertyChanged(nameof(SelectedCorridors)); OnPropertyChanged(nameof(Error)); } } }
    public bool SelectedCorridors { get => !_all; set => AllCorridors = !value; }

    private string _step = _lastStep;
    public string Step { get => _step; set { if (Set(ref _step, value)) { OnPropertyChanged(nameof(Error)); OnPropertyChanged(nameof(StepHint)); } } }

    public bool Shapes { get => _shapes; set { if (Set(ref _shapes, value)) OnPropertyChanged(nameof(Error)); } }
    public bool Links { get => _links; set { if (Set(ref _links, value)) OnPropertyChanged(nameof(Error)); } }

    private static bool _lastNewFile;
    private bool _newFile = _lastNewFile;
    public bool NewFile { get => _newFile; set { if (Set(ref _newFile, value)) OnPropertyChanged(nameof(CurrentFile)); } }
    public bool CurrentFile { get => !_newFile; set => NewFile = !value; }

    private bool _open = _lastOpen;
    public bool OpenAfter { get => _open; set => Set(ref _open, value); }

    private bool _own = _lastOwn;
    public bool OwnGeometry { get => _own; set { if (Set(ref _own, value)) OnPropertyChanged(nameof(CivilGeometry)); } }
    public bool CivilGeometry { get => !_own; set => OwnGeometry = !value; }

    public bool CanCivil { get; } = Extractor.CivilEngineAvailable;
    public bool NoCivil => !CanCivil;

    private string? _status;
    public string? Status { get => _status; set => Set(ref _status, value); }

    /// <summary>
    /// A comma is accepted as the decimal separator, so "1,5" and "1.5" both give 1.5. Any text
    /// that can't be parsed gives NaN rather than 0.
    /// </summary>
    public double StepValue =>
        double.TryParse((_step ?? "").Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v)
        ? v : double.NaN;

    /// <summary>Как будут обрезаны участки — видно сразу, не после расчёта.</summary>
    public string? StepHint
    {
        get
        {
            var s = StepValue;
            // For a step of 20, this shows the ranges 0 to 20 and 20 to 40, each formatted by
            // `Stations.Format`. NaN or a non-positive step gives no hint.
            return s > 0
                ? $"Участки от «круглых» пикетов: ПК 0+00 – " +
                  $"{Stations.Format(s)}, {Stations.Format(s)} – " +
                  $"{Stations.Format(2 * s)} …"
                : null;
        }
    }

    public string? Error
    {
        get
        {
            // The checks run in order and only the first failure is shown. A null result is what
            // enables `RunCommand`.
            if (!HasCorridors) return "В чертеже нет коридоров.";
            var s = StepValue;
            // This is written as `!(s > 0)` so that NaN from unparseable text is also caught.
            if (!(s > 0)) return "Шаг обрезки — положительное число, м.";
            if (s < 0.5) return "Шаг обрезки не меньше 0,5 м.";
            if (!_shapes && !_links) return "Отметьте, что извлекать: тела и/или связи.";
            if (!_all && !Corridors.Any(c => c.IsChecked))
                return "Отметьте коридоры в списке или выберите их в чертеже.";
            return null;
        }
    }

    public void RefreshError()
    {
        OnPropertyChanged(nameof(Error));
        // `Error` is not an `ICommand` state, so the command manager must be poked for Run to
        // re-evaluate.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    public ICommand RunCommand { get; }
    public ICommand PickCommand { get; }
    public ICommand CheckAllCommand { get; }

    // -------------------------------------------------------- к команде

    /// <summary>Параметры для Extractor: те же, что в VM.</summary>
    internal ExtractOptions ToOptions()
    {
        // These values are saved only when a run is actually requested, so a cancelled window
        // doesn't overwrite the previous choices.
        _lastStep = _step; _lastShapes = _shapes; _lastLinks = _links;
        _lastNewFile = _newFile; _lastOpen = _open; _lastOwn = _own;
        var o = new ExtractOptions
        {
            Step = StepValue,
            Shapes = _shapes,
            Links = _links,
            Sections = Marks,
            OwnGeometry = _own,
        };
        // The corridor list is left empty for "all corridors", because `ExtractOptions` treats an
        // empty list as every corridor.
        if (!_all)
            o.Corridors.AddRange(Corridors.Where(c => c.IsChecked).Select(c => c.Id));
        return o;
    }

    /// <summary>Запомнить выбор до следующего запуска.</summary>
    private static string _lastStep = "20";
    private static bool _lastShapes = true, _lastLinks = true;
    private static bool _lastOpen = true, _lastOwn = true;
}
