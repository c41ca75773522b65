/*
 * Runs the whole extraction command on small drawings built in code and checks what lands in them.
 * That covers solids and link surfaces per segment, their layers, property sets and extended data,
 * and the summary on the command line. It also covers replacement on a second run, output to a new
 * file with or without a template, stops by Escape or by a locked layer, user errors, and the
 * section marks kept in the drawing. Drawing builds and opens a drawing, Dialog makes options the
 * way the dialog does, Run executes with the command line captured, and Output, Solids and Prop
 * read the results back.
 */
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using CorridorSolids.Civil;
using CorridorSolids.Civil.Services;
using CorridorSolids.Civil.UI;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// Extraction writes the host's command line (standard output), its break flag and the dialog's
// remembered choices, all shared by the process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CorridorSolids.Tests;

/// <summary>
/// The jobs of command TK behind its licence check: Commands.Run with options as the dialog makes them,
/// on drawings that the host's part (the stand-in) opens. A straight alignment 0–100 along X, a flat
/// profile, assemblies every 10 m, each with a shape "Покрытие" (7 × 0.2 m) and a link "Обочина" of 1.5 m.
/// </summary>
public class ExtractionTests
{
    /// <summary>
    /// Two points make an alignment along X, so station equals X and ordering solids by centroid X
    /// puts them in station order.
    /// </summary>
    private static readonly List<Point2d> Straight = new() { new(0, 0), new(100, 0) };

    private static AppliedAssembly Assembly(double station)
    {
        // The local helper turns a flat list x0, y0, x1, y1 … into a link's points as offset and
        // elevation in the cross-section.
        CalculatedLink L(params double[] p) => new()
        {
            CalculatedPoints = Enumerable.Range(0, p.Length / 2).Select(i => new CalculatedPoint(p[2 * i], p[2 * i + 1])).ToList(),
        };
        // The link runs from offset 3.5 to 5, so its surface is 1.5 m wide: 30 m² over a 20 m
        // segment.
        var link = L(3.5, 0, 5, 0);
        link.CorridorCodes.Add("Обочина");
        // Four links close the outline from offset −3.5 to 3.5 and from elevation 0 to −0.2, a
        // rectangle of 1.4 m². Over 20 m that gives 28 m³ per solid.
        var shape = new CalculatedShape
        {
            CorridorCodes = { "Покрытие" },
            CalculatedLinks = { L(-3.5, 0, 3.5, 0), L(3.5, 0, 3.5, -0.2), L(3.5, -0.2, -3.5, -0.2), L(-3.5, -0.2, -3.5, 0) },
        };
        return new AppliedAssembly { Station = station, Subassemblies = { new AppliedSubassembly { Shapes = { shape }, Links = { link } } } };
    }

    /// <summary>One corridor per list of region bounds, on one alignment; the file opens as the active document.</summary>
    private static Document Drawing(List<Point2d> alignment, params double[][] corridors)
    {
        // The new database gets default content and is tied to no document until it is saved and
        // opened below.
        var db = new Database(true, true);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var al = new Alignment { Name = "Ось", Vertices = alignment };
            var pr = new Profile { Points = { new(0, 100), new(200, 100) } };
            ms.AppendEntity(al);
            ms.AppendEntity(pr);
            // Each corridor gets its own baseline on the same alignment and profile, and corridors
            // are named К1, К2 … in order.
            for (int c = 0; c < corridors.Length; c++)
            {
                var bl = new Baseline { Name = "Базовая 1", Alignment = al, Profile = pr };
                var b = corridors[c];
                // Consecutive bounds make regions, so {0, 50, 100} gives two regions that share
                // station 50.
                for (int i = 0; i + 1 < b.Length; i++)
                {
                    var region = new BaselineRegion { StartStation = b[i], EndStation = b[i + 1] };
                    // The small tolerance keeps the end station despite floating error, so every
                    // region has assemblies at both of its ends. Station 50 therefore appears in
                    // both regions of a split corridor.
                    for (double s = b[i]; s <= b[i + 1] + 1e-9; s += 10) region.AppliedAssemblies.Add(Assembly(s));
                    bl.BaselineRegions.Add(region);
                }
                ms.AppendEntity(new Corridor { Name = "К" + (c + 1), Baselines = { bl } });
            }
            tr.Commit();
        }
        // Opening the saved file makes it the active document, which is the one the command works
        // on.
        return Application.DocumentManager.Open(Saved(db), false);
    }

    private static string Saved(Database db)
    {
        // A GUID name keeps one run's drawing from overwriting another's.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dwg");
        db.SaveAs(path, DwgVersion.AC1032);
        return path;
    }

    /// <summary>The dialog's view model as the command builds it; corridors named in selected are checked.</summary>
    private static ExtractViewModel Dialog(Document doc, bool own = true, string step = "20",
                                           List<SectionMark> marks = null, params string[] selected)
    {
        // Items come from the same corridor search the extraction uses, so their names match those
        // set in Drawing.
        List<CorridorItem> items;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
            items = Extractor.AllCorridors(doc.Database, tr).Select(id => new CorridorItem(id, ((Corridor)tr.GetObject(id, OpenMode.ForRead)).Name, "")).ToList();
        // With no names given, every item stays unchecked and AllCorridors is set. Otherwise
        // AllCorridors is false and the run depends on the checked items.
        foreach (var it in items) it.IsChecked = selected.Contains(it.Name);
        return new ExtractViewModel(items, marks)
        {
            Step = step, Shapes = true, Links = true, OwnGeometry = own, AllCorridors = selected.Length == 0,
        };
    }

    /// <summary>Runs the extraction; returns the command line.</summary>
    private static string Run(Document doc, ExtractViewModel vm, string newFile = null, bool openAfter = false)
    {
        var options = vm.ToOptions();
        // The command writes its messages to standard output. The writer is swapped in here and
        // put back in finally, so a run that throws, as in the locked-layer case, still leaves the
        // console as it was.
        var was = Console.Out;
        var line = new StringWriter();
        Console.SetOut(line);
        try { Commands.Run(doc, options, newFile, openAfter); }
        finally { Console.SetOut(was); }
        return line.ToString();
    }

    private static List<Entity> Output(Database db)
    {
        // Only entities with extended data under the extraction's application name count as
        // output, which leaves out the drawing's own alignment, profile and corridors.
        using var tr = db.TransactionManager.StartTransaction();
        return ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            .Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead))
            .Where(e => e.GetXDataForApplication(Extractor.App) != null).ToList();
    }

    /// <summary>
    /// Ordering by centroid X gives the solids in station order on the straight alignment, so an
    /// index picks a known segment.
    /// </summary>
    private static List<Solid3d> Solids(Database db) =>
        Output(db).OfType<Solid3d>().OrderBy(s => s.MassProperties.Centroid.X).ToList();

    private static object Prop(Entity e, string set, string name)
    {
        using var tr = e.Database.TransactionManager.StartTransaction();
        // The set definition is found by name in the drawing's dictionary. The entity's property
        // set for that definition is then opened, and the value is fetched by property name.
        var def = new DictionaryPropertySetDefinitions(e.Database).GetAt(set);
        var ps = (PropertySet)tr.GetObject(PropertyDataServices.GetPropertySet(e, def), OpenMode.ForRead);
        return ps.GetAt(ps.PropertyNameToId(name));
    }

    [Fact]
    public void OwnGeometry_IntoCurrentDrawing_SolidsAndLinksBySegment()
    {
        // One region from 0 to 100 at 20 m steps gives five segments, so five solids and five
        // surfaces, and 5 × 28 = 140 m³ for the code.
        var doc = Drawing(Straight, new double[] { 0, 100 });
        var line = Run(doc, Dialog(doc));

        Assert.Contains("Тела из коридоров: коридоров 1, тел 5, связей 5.", line);
        Assert.Contains("Покрытие: 140 м³", line);
        var solids = Solids(doc.Database);
        Assert.All(solids, s =>
        {
            Assert.Equal(28, s.MassProperties.Volume, 6);
            Assert.Equal("Покрытие", s.Layer);
            // Colour index 256 is ByLayer, so the colour comes from the layer named after the
            // code.
            Assert.Equal(256, s.ColorIndex);
            Assert.Equal(28.0, Prop(s, PropertySets.SolidsSet, "Объём"));
            Assert.Equal(1.4, Prop(s, PropertySets.SolidsSet, "Площадь"));
            Assert.Equal(20.0, Prop(s, PropertySets.SolidsSet, "Длина"));
            Assert.Equal("К1", Prop(s, PropertySets.SolidsSet, "Коридор"));
            Assert.Equal("Базовая 1", Prop(s, PropertySets.SolidsSet, "Базовая линия"));
        });
        var first = solids[0];
        // The first solid covers 0 to 20, so its station text runs from 0+00.00 to 0+20.00 and its
        // end station is 20.
        Assert.Equal("ПК 0+00.00 – ПК 0+20.00", Prop(first, PropertySets.SolidsSet, "Пикетаж"));
        Assert.Equal(20.0, Prop(first, PropertySets.SolidsSet, "Пикетаж конца"));
        Assert.Equal("Покрытие", Prop(first, PropertySets.SolidsSet, "Материал"));
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var corridor = Extractor.AllCorridors(doc.Database, tr).Single();
            // The first value after the application name in the extended data is the source
            // corridor's handle, which ties each solid to its corridor.
            Assert.Equal(corridor.Handle.ToString(), first.GetXDataForApplication(Extractor.App).AsArray()[1].Value);
        }
        var links = Output(doc.Database).OfType<Autodesk.AutoCAD.DatabaseServices.Surface>().ToList();
        Assert.Equal(5, links.Count);
        Assert.All(links, l =>
        {
            // Each surface is 1.5 m wide along a 20 m segment, which is 30 m².
            Assert.Equal(30, l.GetArea(), 6);
            Assert.Equal("Обочина", l.Layer);
            Assert.Equal(30.0, Prop(l, PropertySets.LinksSet, "Площадь"));
        });
    }

    [Fact]
    public void CivilEngine_SlicesTheRegionIntoSegments()
    {
        var doc = Drawing(Straight, new double[] { 0, 100 });
        // With own set to false the slicing is left to the host's corridor engine, and the counts
        // and volumes must equal those from the extraction's own geometry.
        var line = Run(doc, Dialog(doc, own: false));

        Assert.Contains("тел 5, связей 5.", line);
        Assert.Contains("Покрытие: 140 м³", line);
        var solids = Solids(doc.Database);
        Assert.All(solids, s => Assert.Equal(28, s.MassProperties.Volume, 6));
        // Centroids at the middle of each 20 m segment show that the cuts fall at 0, 20 … 100.
        Assert.Equal(new[] { 10.0, 30, 50, 70, 90 }, solids.Select(s => Math.Round(s.MassProperties.Centroid.X, 6)));
        // solids[2] is the third piece, 40–60.
        Assert.Equal("ПК 0+40.00 – ПК 0+60.00", Prop(solids[2], PropertySets.SolidsSet, "Пикетаж"));
    }

    [Fact]
    public void CivilEngine_OnATurnOfMoreThan120Degrees_ExtractsBySegment()
    {
        // A half circle of radius 30: 94 m that turn by 180°.
        var arc = Enumerable.Range(0, 61).Select(i => new Point2d(30 * Math.Sin(Math.PI * i / 60), 30 - 30 * Math.Cos(Math.PI * i / 60))).ToList();
        // The region ends at 90, inside the arc, so it has ten assemblies and nine 10 m intervals.
        var doc = Drawing(arc, new double[] { 0, 90 });
        var vm = Dialog(doc, own: false);
        vm.Links = false;

        // Extractor.Run is called directly, with the same database as source and target, so the
        // counts it returns can be read instead of the command line.
        var r = Extractor.Run(doc.Database, doc.Database, vm.ToOptions(), null);

        // One fallback is expected. With the 180° turn the region is still extracted segment by
        // segment: 90 m at 20 m steps gives four full segments and one of 10 m, five in all.
        Assert.Equal(1, r.Fallbacks);
        Assert.Equal(5, r.Solids);
        Assert.Equal(5, r.VolumeBySegment.Count);
        // Ruled between sections 10 m apart on the radius 30: 1.4 m² × 30 sin(1/3) each.
        Assert.Equal(9 * 1.4 * 30 * Math.Sin(1.0 / 3), r.VolumeByCode["Покрытие"], 1);
    }

    [Fact]
    public void ExtraSections_CutOnlyTheCorridorAndAlignmentTheyAreScopedTo()
    {
        var doc = Drawing(Straight, new double[] { 0, 100 });
        // Only the unscoped mark at 50 applies. The other two name a corridor and an alignment by
        // handles that match nothing in this drawing.
        var marks = new List<SectionMark>
        {
            new() { Station = 50 },
            new() { Station = 30, Corridor = "FFFF", CorridorName = "Другой" },
            new() { Station = 70, Alignment = "FFFF", AlignmentName = "Другая" },
        };
        Run(doc, Dialog(doc, marks: marks));

        var solids = Solids(doc.Database);
        // The mark at 50 splits the segment 40–60 into two 10 m pieces of 14 m³ each, which raises
        // the count to six. The marks at 30 and 70 cut nothing.
        Assert.Equal(new[] { 28.0, 28, 14, 14, 28, 28 }, solids.Select(s => Math.Round(s.MassProperties.Volume, 6)));
        Assert.Equal("ПК 0+50.00 – ПК 0+60.00", Prop(solids[3], PropertySets.SolidsSet, "Пикетаж"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TwoRegions_PiecesOfOneSegmentAreUnited(bool own)
    {
        // Bounds 0, 50 and 100 make two regions that meet inside the segment 40–60.
        var doc = Drawing(Straight, new double[] { 0, 50, 100 });
        var line = Run(doc, Dialog(doc, own));

        Assert.Contains("тел 5,", line);
        // Under both engines the middle segment must be one solid of the full 28 m³ and 20 m, not
        // two halves of 14 m³.
        var middle = Solids(doc.Database)[2];
        Assert.Equal(28, middle.MassProperties.Volume, 6);
        Assert.Equal(20.0, Prop(middle, PropertySets.SolidsSet, "Длина"));
    }

    [Fact]
    public void SecondExtraction_ReplacesOnlyTheExtractedCorridors()
    {
        // The two corridors are identical, and the first run extracts both, five solids and five
        // surfaces each, 20 objects in all.
        var doc = Drawing(Straight, new double[] { 0, 100 }, new double[] { 0, 100 });
        Run(doc, Dialog(doc));
        var line = Run(doc, Dialog(doc, selected: "К1"));

        // The second run checks only К1, so only its ten earlier objects are replaced. К2's ten
        // stay, and the total is again 20.
        Assert.Contains("коридоров 1, тел 5, связей 5, заменено прежних объектов 10.", line);
        Assert.Equal(20, Output(doc.Database).Count);
    }

    [Fact]
    public void NewFile_WithoutTemplate_SavesSolidsLayersAndPropertySets()
    {
        // With no template folder set, the new file is made without a template and the command
        // line says so.
        Environment.SetEnvironmentVariable("CIVIL_TEMPLATE_DIR", null);
        var doc = Drawing(Straight, new double[] { 0, 100 });
        // The GUID folder is not created here, so the run must create it when saving.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "тела.dwg");
        var line = Run(doc, Dialog(doc), file);

        Assert.Contains("Шаблон Civil 3D (Metric) не найден", line);
        Assert.Contains("Сохранено: " + file, line);
        // Output goes only to the new file, and the current drawing gains nothing.
        Assert.Empty(Output(doc.Database));
        var saved = new Database(false, true);
        saved.ReadDwgFile(file, FileOpenMode.OpenForReadAndAllShare, true, null);
        Assert.Equal(UnitsValue.Meters, saved.Insunits);
        var solids = Solids(saved);
        Assert.Equal(5, solids.Count);
        Assert.Equal(28.0, Prop(solids[0], PropertySets.SolidsSet, "Объём"));
        using var tr = saved.TransactionManager.StartTransaction();
        var layers = (LayerTable)tr.GetObject(saved.LayerTableId, OpenMode.ForRead);
        Assert.True(layers.Has("Покрытие") && layers.Has("Обочина"));
    }

    [Fact]
    public void NewFile_FromTemplate_OpensAfter()
    {
        // The template carries millimetre units and an extra layer, so the opened file shows it
        // was made from the template and not from scratch.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        var template = new Database(true, true) { Insunits = UnitsValue.Millimeters };
        using (var tr = template.TransactionManager.StartTransaction())
        {
            var layers = (LayerTable)tr.GetObject(template.LayerTableId, OpenMode.ForWrite);
            layers.Add(new LayerTableRecord { Name = "Из шаблона" });
            tr.Commit();
        }
        // The file name is the one the command looks for in the folder that the environment
        // variable names.
        template.SaveAs(Path.Combine(folder, "_Autodesk Civil 3D (Metric) NCS.dwt"), DwgVersion.AC1032);
        Environment.SetEnvironmentVariable("CIVIL_TEMPLATE_DIR", folder);
        try
        {
            var doc = Drawing(Straight, new double[] { 0, 100 });
            var file = Path.Combine(folder, "тела.dwg");
            var line = Run(doc, Dialog(doc), file, openAfter: true);

            Assert.DoesNotContain("не найден", line);
            // openAfter makes the new file the active document.
            var opened = Application.DocumentManager.MdiActiveDocument;
            Assert.Equal(file, opened.Name);
            Assert.Equal(UnitsValue.Millimeters, opened.Database.Insunits);
            using var tr = opened.Database.TransactionManager.StartTransaction();
            Assert.True(((LayerTable)tr.GetObject(opened.Database.LayerTableId, OpenMode.ForRead)).Has("Из шаблона"));
            // The new file holds five solids plus five surfaces.
            Assert.Equal(10, Output(opened.Database).Count);
        }
        finally { Environment.SetEnvironmentVariable("CIVIL_TEMPLATE_DIR", null); }
    }

    [Fact]
    public void Escape_StopsTheExtraction()
    {
        var doc = Drawing(Straight, new double[] { 0, 100 });
        // The break flag is host-wide and is set before the run, so the extraction stops at its
        // first check. It is cleared in finally so that later tests run normally.
        Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.EscapePressed = true;
        try
        {
            var line = Run(doc, Dialog(doc));
            Assert.Contains("Извлечение прервано. Построенное до прерывания осталось в чертеже.", line);
            Assert.DoesNotContain("Тела из коридоров:", line);
        }
        finally { Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.EscapePressed = false; }
    }

    [Fact]
    public void PreviousSolidsOnALockedLayer_StopTheRunAndTheDrawingKeepsThem()
    {
        var doc = Drawing(Straight, new double[] { 0, 100 });
        Run(doc, Dialog(doc));
        var before = Output(doc.Database);
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var layers = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
            ((LayerTableRecord)tr.GetObject(layers["Покрытие"], OpenMode.ForWrite)).IsLocked = true;
            tr.Commit();
        }

        // The second run must replace the solids on the locked layer, so it throws a user error
        // and the objects from the first run stay as they were.
        var ex = Assert.Throws<UserException>(() => Run(doc, Dialog(doc)));

        Assert.Contains("заблокированном слое", ex.Message);
        Assert.Equal(before, Output(doc.Database));
    }

    [Theory]
    [InlineData("0", true, true, "Шаг обрезки должен быть больше нуля.")]
    [InlineData("20", false, false, "Отметьте, что извлекать: тела и/или связи.")]
    [InlineData("20", true, true, "В чертеже нет коридоров.")]
    public void Errors_AreReportedToTheUser(string step, bool shapes, bool links, string message)
    {
        // The third case needs a drawing with no corridors, and its message is the only one
        // containing that word.
        var doc = message.Contains("коридоров") ? Drawing(Straight) : Drawing(Straight, new double[] { 0, 100 });
        var vm = Dialog(doc, step: step);
        vm.Shapes = shapes;
        vm.Links = links;

        // These checks are made by the command itself after ToOptions, and their texts differ from
        // the dialog's own validation messages.
        Assert.Equal(message, Assert.Throws<UserException>(() => Run(doc, vm)).Message);
    }

    [Fact]
    public void Sections_AreKeptInTheDrawingFile()
    {
        var doc = Drawing(Straight, new double[] { 0, 100 });
        var marks = new List<SectionMark>
        {
            new() { Station = 12.5 },
            new() { Station = 40, Alignment = "1A", AlignmentName = "Ось", Corridor = "2B", CorridorName = "К1" },
        };
        // The first mark has no scope. The second names an alignment and a corridor by handle text
        // and by name.
        SectionStore.Save(doc.Database, marks);
        // Saving over the open document's own file and reopening it shows that the marks live in
        // the drawing and not only in memory.
        doc.Database.SaveAs(doc.Name, DwgVersion.AC1032);

        var loaded = SectionStore.Load(Application.DocumentManager.Open(doc.Name, false).Database);

        Assert.Equal(marks.Select(m => (m.Station, m.Alignment, m.AlignmentName, m.Corridor, m.CorridorName)),
                     loaded.Select(m => (m.Station, m.Alignment, m.AlignmentName, m.Corridor, m.CorridorName)));
    }

    [Fact]
    public void Sections_OldRecordOfThreeValuesPerMark_HasNoCorridorScope()
    {
        var db = new Database(true, true);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            // The record under this named-object key uses the older layout of three values per
            // mark: station, alignment handle, alignment name. It holds two marks here.
            nod.SetAt("PRILAREL_TK_SECTIONS", new Xrecord
            {
                Data = new ResultBuffer(new TypedValue((int)DxfCode.Real, 30.0), new TypedValue((int)DxfCode.Text, "1A"),
                                        new TypedValue((int)DxfCode.Text, "Ось"), new TypedValue((int)DxfCode.Real, 60.0),
                                        new TypedValue((int)DxfCode.Text, ""), new TypedValue((int)DxfCode.Text, "")),
            });
            tr.Commit();
        }

        var marks = SectionStore.Load(db);

        Assert.Equal(new[] { 30.0, 60 }, marks.Select(m => m.Station));
        Assert.Equal(("1A", "Ось"), (marks[0].Alignment, marks[0].AlignmentName));
        // Empty handle text reads as no alignment scope, and the corridor fields, which this
        // layout lacks, stay null.
        Assert.True(marks[1].Alignment == null && marks.All(m => m.Corridor == null && m.CorridorName == null));
    }
}
