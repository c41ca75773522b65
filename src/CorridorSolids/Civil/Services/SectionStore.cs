/*
 * Persists station marks in a single Xrecord, stored under a fixed key in the drawing's named
 * objects dictionary. Save always writes the scoped layout: an Int16 marker, then five values per
 * mark, with nulls stored as empty strings. Load detects that marker; without it, Load reads the
 * older three-value layout and leaves the corridor fields null. Load turns empty strings back into
 * null and returns an empty list on any failure.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using ADb = Autodesk.AutoCAD.DatabaseServices;

namespace CorridorSolids.Civil.Services;

/// <summary>
/// Сечение по станции — для конструирования тела «по сечению».  Область действия — ось и
/// коридор; у старых записей без пары (ось, коридор) область — весь чертёж.
/// </summary>
public sealed class SectionMark
{
    public double Station;
    public string? Alignment;      // guid оси; null — любая ось
    public string? AlignmentName;
    public string? Corridor;       // guid коридора; null — любой коридор (старая запись)
    public string? CorridorName;

    /// <summary>Применима ли отметка к коридору и оси.</summary>
    public bool AppliesTo(string? corridorHandle, string? alignmentHandle)
        => (Alignment == null || Alignment == alignmentHandle)
            && (Corridor == null || Corridor == corridorHandle);

    /// <summary>
    /// Marks with equal keys share the same scope. For example, an alignment handle h with no
    /// corridor gives "h|".
    /// </summary>
    public string ScopeKey => (Alignment ?? "") + "|" + (Corridor ?? "");
}

internal static class SectionStore
{
    /// <summary>
    /// The entry name in the named objects dictionary, shared by Load and Save.
    /// </summary>
    private const string Key = "PRILAREL_TK_SECTIONS";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static List<SectionMark> Load(ADb.Database db)
    {
        var list = new List<SectionMark>();
        try
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains(Key) && tr.GetObject(nod.GetAt(Key), OpenMode.ForRead) is Xrecord xr && xr.Data != null)
            {
                var rb = xr.Data.AsArray();
                // The format is detected from the type of the first value, because old records
                // start directly with a Real station. For example, two scoped marks occupy 1 + 2×5
                // = 11 values, while two old marks occupy 6.
                bool scoped = rb.Length != 0 && rb[0].TypeCode == (short)DxfCode.Int16;  // v2: область
                int step = scoped ? 5 : 3, i = scoped ? 1 : 0;
                // The loop runs only while a complete group remains, so a trailing partial group
                // is dropped.
                for (; i + step - 1 < rb.Length; i += step)
                {
                    list.Add(new SectionMark
                    {
                        Station = Convert.ToDouble(rb[i].Value, Inv),
                        Alignment = Str(rb[i + 1]), AlignmentName = Str(rb[i + 2]),
                        Corridor = scoped ? Str(rb[i + 3]) : null, CorridorName = scoped ? Str(rb[i + 4]) : null,
                    });
                }
            }
            tr.Commit();
        }
        catch (System.Exception)
        {
        }
        return list;
    }

    /// <summary>
    /// Non-string and empty values become null, which reverses Save's mapping of null to an empty
    /// string.
    /// </summary>
    private static string? Str(TypedValue t) => t.Value as string is { Length: > 0 } s ? s : null;

    public static void Save(ADb.Database db, IEnumerable<SectionMark> marks)
    {
        using var tr = db.TransactionManager.StartTransaction();
        // Opened for write because a new entry may have to be added.
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        // The leading Int16 value is the marker that Load uses to recognise the five-value layout.
        var rb = new ResultBuffer(new TypedValue((int)DxfCode.Int16, (short)2));
        foreach (var m in marks)    // v2: (станция, ось-guid, имя, коридор-guid, имя)
        {
            rb.Add(new TypedValue((int)DxfCode.Real, m.Station));
            rb.Add(new TypedValue((int)DxfCode.Text, m.Alignment ?? ""));
            rb.Add(new TypedValue((int)DxfCode.Text, m.AlignmentName ?? ""));
            rb.Add(new TypedValue((int)DxfCode.Text, m.Corridor ?? ""));
            rb.Add(new TypedValue((int)DxfCode.Text, m.CorridorName ?? ""));
        }
        // An existing record gets its data replaced in place. Otherwise a new Xrecord is added and
        // registered with the transaction.
        if (nod.Contains(Key))
        {
            ((Xrecord)tr.GetObject(nod.GetAt(Key), OpenMode.ForWrite)).Data = rb;
        }
        else
        {
            var xr = new Xrecord { Data = rb };
            nod.SetAt(Key, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }
        tr.Commit();
    }
}
