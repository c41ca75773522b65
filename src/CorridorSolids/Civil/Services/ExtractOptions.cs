using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using CorridorSolids.Core;

namespace CorridorSolids.Civil.Services;

public sealed class ExtractOptions
{
    /// <summary>Шаг обрезки по станции, м.</summary>
    public double Step { get; set; } = 20.0;
    /// <summary>Извлекать тела конструктива.</summary>
    public bool Shapes { get; set; } = true;
    /// <summary>Извлекать связи.</summary>
    public bool Links { get; set; } = true;
    /// <summary>Какие коридоры: пусто — все.</summary>
    public List<ObjectId> Corridors { get; set; } = new();
    /// <summary>Пересечения с поперечниками. Пусто — раздела нет.</summary>
    public List<SectionMark> Sections { get; set; } = new();
    /// <summary>Собственная геометрия вместо расчёта Civil.</summary>
    public bool OwnGeometry { get; set; } = true;
}

public sealed class ExtractResult
{
    public int Solids, Links, Removed, Corridors, Fallbacks;
    public bool Cancelled;
    /// <summary>Объём по коду работы.
    /// Сортировка — CurrentCultureIgnoreCase.</summary>
    public readonly SortedDictionary<string, double> VolumeByCode =
        new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>Площадь связей по коду.</summary>
    public readonly SortedDictionary<string, double> LinkAreaByCode =
        new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>Объём тел по сегменту: ключ (пикет, код).</summary>
    public readonly Dictionary<(double Pk, string Code), double> VolumeBySegment =
        new();
}
