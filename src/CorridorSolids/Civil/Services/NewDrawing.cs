/*
 * Creates drawing databases seeded from a metric Civil 3D template when one is found, and saves
 * them. Create and CreateScratch both rely on FindTemplate, which collects candidate folders and
 * then picks a file: the running AutoCAD's configured template folder comes first, then a template
 * folder under the install directory. CreateScratch caches the search result in a static field, so
 * the search runs only on its first call, while Create searches on every call. When no template is
 * found, both return a blank database; only Create then sets metric units and logs a message.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using ADb = Autodesk.AutoCAD.DatabaseServices;

namespace CorridorSolids.Civil.Services;

/// <summary>
/// Новый чертёж — по шаблону Civil 3D (метрическому).
/// </summary>
internal static class NewDrawing
{
    /// <summary>
    /// Cached template path for CreateScratch. Null means the search has not run yet; an empty
    /// string means it ran and found nothing.
    /// </summary>
    private static string? _scratchTemplate;

    /// <summary>Новый чертёж: единицы — от шаблона Civil 3D.</summary>
    public static Database Create(Action<string>? log)
    {
        var template = FindTemplate();
        if (template is null)
        {
            log?.Invoke("Шаблон Civil 3D (Metric) не найден — новый чертёж создан с метрическими единицами без шаблона.");
            // The database is built with default contents because no template supplies them, so
            // units must be set here explicitly.
            return new Database(true, true) { Insunits = UnitsValue.Meters, Measurement = MeasurementValue.Metric };
        }
        Extractor.Trace?.Invoke("чтение шаблона " + template);
        // The database is created without defaults because ReadDwgFile fills it from the template
        // file.
        var db = new Database(false, true);
        db.ReadDwgFile(template, FileOpenMode.OpenForReadAndAllShare, true, null);
        // Passing true reads the whole file into memory and releases it, so the template is not
        // held open while the new drawing is in use.
        db.CloseInput(true);
        return db;
    }

    /// <summary>Временный чертёж для обработки (копия шаблона).</summary>
    public static Database CreateScratch()
    {
        // A failed search is stored as an empty string instead of null, so ??= does not run the
        // search again on later calls.
        _scratchTemplate ??= FindTemplate() ?? "";
        if (_scratchTemplate == "")
        {
            // Unlike Create's fallback, no units are set on this database.
            return new Database(true, true);
        }
        var db = new Database(false, true);
        db.ReadDwgFile(_scratchTemplate, FileOpenMode.OpenForReadAndAllShare, true, null);
        db.CloseInput(true);
        return db;
    }

    public static void Save(Database db, string path)
    {
        // The target folder is created first so that SaveAs is given a folder that already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        db.SaveAs(path, DwgVersion.AC1032);
    }

    // Preferences.Files.TemplateDwgPath — через рефлексию, NoInlining.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string? TemplatePathFromOptions()
    {
        var preferences = Application.Preferences;
        // If Files comes back null, the next line's GetType throws; the caller's catch absorbs
        // that.
        var files = preferences.GetType().InvokeMember("Files", System.Reflection.BindingFlags.GetProperty, null, preferences, null)!;
        // The as cast yields null for a non-string value, and the caller skips null and empty
        // results.
        return files.GetType().InvokeMember("TemplateDwgPath", System.Reflection.BindingFlags.GetProperty, null, files, null) as string;
    }

    /// <summary>
    /// Returns a full template path or null. Preferred exact names are checked across every folder
    /// before any wildcard match is accepted.
    /// </summary>
    internal static string? FindTemplate()
    {
        var candidates = new List<string>();
        Extractor.Trace?.Invoke("шаблон: консоль=" + PluginApp.IsConsole());
        // 1) запущенный AutoCAD: каталог шаблонов из его настроек — в первую очередь.
        if (!PluginApp.IsConsole())
        {
            try
            {
                // Any failure while reading the settings is swallowed, so the install folder is
                // still tried.
                string? configured = TemplatePathFromOptions();
                if (!string.IsNullOrEmpty(configured))
                {
                    candidates.Add(configured);
                }
            }
            catch (System.Exception)
            {
            }
        }
        // 2) папка установки AutoCAD.
        try
        {
            // MainModule is the host executable, so this is the running program's folder. Access
            // can throw, and the catch below handles that.
            string? acadDir = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName);
            candidates.Add(Path.Combine(acadDir!, "C3D", "UserDataCache", "Template"));
            Extractor.Trace?.Invoke("шаблон: папка установки " + acadDir);
        }
        catch (System.Exception)
        {
        }

        Extractor.Trace?.Invoke("шаблон: папки " + string.Join("; ", candidates));
        // For example, if the first folder has only "X Civil 3D Metric.dwt" and the second folder
        // has a preferred name, the second folder's file wins.
        string[] preferred = ["_Autodesk Civil 3D (Metric) NCS.dwt", "_AutoCAD Civil 3D (Metric) NCS.dwt"];
        // Folders that do not exist are filtered out, so adding unchecked paths to candidates is
        // harmless.
        foreach (var dir in candidates.Where(Directory.Exists))
        {
            foreach (var name in preferred)
            {
                if (File.Exists(Path.Combine(dir, name)))
                {
                    return Path.Combine(dir, name);
                }
            }
        }

        foreach (var dir in candidates.Where(Directory.Exists))
        {
            // Directory.GetFiles does not guarantee any order, so which of several matching files
            // is returned is not fixed.
            var any = Directory.GetFiles(dir, "*Civil 3D*Metric*.dwt").FirstOrDefault();
            if (any != null)
            {
                return any;
            }
        }

        return null;
    }
}
