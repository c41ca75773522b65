/*
 * Implements the TK command, which extracts corridor solids from a list of corridors in a modal
 * window. It reads every corridor into a sorted list of rows and pre-checks the ones selected
 * before the command started. The window's view model raises three events: pick corridors in the
 * drawing, pick extra section points, and run. The run handler stores the chosen output path in a
 * local variable, which is read after the window closes. Changed section marks are saved in the
 * drawing even when the window is cancelled. After a run, the command checks the license, extracts
 * into the current drawing or a new file, reports the result, and can open the new file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Microsoft.Win32;
using CorridorSolids.Core;
using CorridorSolids.Civil.Services;
using CorridorSolids.Civil.UI;
using Exception = System.Exception;

namespace CorridorSolids.Civil
{
    public sealed class Commands
    {
        [CommandMethod("PRILAREL_SOLIDS", "TK", CommandFlags.Modal)]
        public void Extract()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            List<CorridorItem> items;
            // The open-close transaction here only reads corridors, and all reads are finished
            // before the window appears.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Rows are sorted by name with the current culture, so the list follows the user's
                // alphabet rather than ordinal code points.
                items = Extractor.AllCorridors(db, tr)
                    .Select(id => Item((Corridor)tr.GetObject(id, OpenMode.ForRead)))
                    .OrderBy(i => i.Name, StringComparer.CurrentCulture)
                    .ToList();
                tr.Commit();
            }
            // предвыбор — коридоры, выбранные в чертеже до вызова команды
            var pick = ed.SelectImplied();
            // If nothing was preselected the set is empty, so every row starts unchecked.
            var preselected = pick.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK
                ? new HashSet<ObjectId>(pick.Value.GetObjectIds())
                : new HashSet<ObjectId>();
            var vm = new ExtractViewModel(items, SectionStore.Load(db));
            foreach (var it in items) it.IsChecked = preselected.Contains(it.Id);
            // With at least one preselected corridor the window opens in the selected-corridors
            // mode; otherwise the view model's default scope is kept.
            if (items.Any(i => i.IsChecked)) vm.AllCorridors = false;
            var win = new ExtractWindow(vm);
            // The window gets `true` when COLORTHEME is 0. Any failure to read or convert the
            // variable is swallowed, and the window keeps its default look.
            try { win.ApplyTheme(Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME")) == 0); }
            catch (Exception) { }
            vm.PickRequested += () =>
            {
                // StartUserInteraction hides the modal window while the user picks in the drawing
                // and brings it back when disposed.
                using (ed.StartUserInteraction(win))
                {
                    // The DXF start-name filter lets only corridor entities into the selection.
                    var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "AECC_CORRIDOR") });
                    var r = ed.GetSelection(new PromptSelectionOptions
                    {
                        MessageForAdding = "\nВыберите коридоры: ",
                    }, filter);
                    // A cancelled or empty selection leaves the existing checks untouched.
                    if (r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
                    var picked = new HashSet<ObjectId>(r.Value.GetObjectIds());
                    // The selection replaces the checks rather than adding to them: rows not
                    // picked become unchecked, and picked objects with no row are ignored.
                    foreach (var it in items) it.IsChecked = picked.Contains(it.Id);
                    vm.SelectedCorridors = true;
                }
            };
            vm.PickSectionsRequested += () =>
            {
                using (ed.StartUserInteraction(win))
                {
                    // Alignments are collected once per picking session; with none there is
                    // nothing to measure stations against.
                    var tracks = Tracks(db);
                    if (tracks.Count == 0) { ed.WriteMessage("\nВ чертеже нет коридоров с трассами."); return; }
                    var marks = new List<SectionMark>();
                    // AllowNone makes Enter return a non-OK status, so Enter or Esc ends the loop.
                    while (true)
                    {
                        var o = new PromptPointOptions($"\nТочка дополнительного сечения (Enter — закончить, указано {marks.Count}): ")
                        { AllowNone = true};
                        var r = ed.GetPoint(o);
                        if (r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) break;
                        // GetPoint returns UCS coordinates; they are transformed to world
                        // coordinates before StationOffset uses X and Y.
                        var p = r.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                        var m = NearestStation(db, tracks, p);
                        // A point that no alignment can station is reported and skipped, and the
                        // prompt repeats.
                        if (m == null) { ed.WriteMessage("\nТочка вне трасс коридоров — не добавлено."); continue; }
                        marks.Add(m);
                        ed.WriteMessage($"\n  {Stations.Format(m.Station)} по трассе «{m.AlignmentName}»");
                    }
                    // All marks are added in one batch after the loop; if the user ends at once,
                    // an empty list is passed.
                    vm.AddMarks(marks);
                }
            };
            // Captured by the run handler and read after the window closes; it stays null when
            // extracting into the current drawing.
            string outPath = null;
            vm.RunRequested += () =>
            {
                if (vm.NewFile)
                {
                    var dlg = new SaveFileDialog
                    {
                        Title = "Сохранить тела в новый файл",
                        Filter = "Чертёж AutoCAD (*.dwg)|*.dwg",
                        FileName = (string.IsNullOrEmpty(db.Filename) ? "Коридоры" : Path.GetFileNameWithoutExtension(db.Filename)) + " — тела.dwg",
                        InitialDirectory = DrawingDir(db),
                    };
                    // Cancelling the save dialog returns without setting DialogResult, so the
                    // window stays open.
                    if (dlg.ShowDialog(win) != true) return;
                    // A target already open as a document is refused, and the window stays open so
                    // another name can be chosen.
                    if (IsOpen(dlg.FileName))
                    {
                        System.Windows.MessageBox.Show(win, "Этот файл открыт в AutoCAD — закройте его или выберите другое имя.", "Тела из коридоров");
                        return;
                    }
                    outPath = dlg.FileName;
                }
                // Setting DialogResult closes the modal window and makes ShowModalWindow return
                // true; no other path in this method does that.
                win.DialogResult = true;
            };

            bool run = Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win) == true;

            // дополнительные сечения сохраняются в чертеже при любом закрытии окна,
            // но только если они отличаются от сохранённых
            var edited = vm.Marks;
            // Marks are reloaded from the drawing so the edited list can be compared against what
            // is actually stored.
            var stored = SectionStore.Load(db);
            bool differ = edited.Count != stored.Count;
            // Marks are compared pairwise in order: a count difference ends the check at once,
            // stations within 1e-6 count as equal, and different alignment handles count as a
            // change. For example, 100.0000004 against 100.0 is not a change.
            for (int i = 0; !differ && i < edited.Count; i++)
                differ = Math.Abs(edited[i].Station - stored[i].Station) > 1e-6
                    || edited[i].Alignment != stored[i].Alignment;
            if (differ) SectionStore.Save(db, edited);

            // Sections were already saved above, so a cancelled window still keeps its edits.
            if (!run) return;

            var opts = vm.ToOptions();
            try
            {
                // UserException from the license check or the run is printed on the command line;
                // other exceptions propagate.
                SolidsService.EnsureLicense();
                string newFile = vm.NewFile ? outPath : null;
                Run(doc, opts, newFile, vm.OpenAfter);
            }
            catch (UserException ex)
            {
                ed.WriteMessage("\n" + ex.Message);
            }
        }

        // одно действие и для текущего чертежа, и для нового файла
        internal static void Run(Document doc, ExtractOptions o, string newFile, bool openAfter)
        {
            // Both the new-drawing factory and the extractor report problems through warnings.Add,
            // so all warnings end up in one list for Report. In current-drawing mode the source
            // and target database are the same object.
            var ed = doc.Editor;
            var warnings = new List<string>();
            ExtractResult r;
            if (newFile != null)
            {
                using (var dwg = NewDrawing.Create(warnings.Add))
                {
                    r = Extractor.Run(doc.Database, dwg, o, warnings.Add);
                    // The new drawing is saved only when extraction was not cancelled; the using
                    // block disposes it either way.
                    if (!r.Cancelled) NewDrawing.Save(dwg, newFile);
                }
            }
            else r = Extractor.Run(doc.Database, doc.Database, o, warnings.Add);
            Report(ed, r, warnings, newFile);
            // Opening is run in application context, outside the current command's document. If
            // the open fails, the message goes to whichever document is active at that moment.
            if (newFile != null && !r.Cancelled && openAfter)
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.ExecuteInApplicationContext(
                    (_) => {
                        try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Open(newFile, false); }
                        catch (Exception ex) { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                            ?.Editor.WriteMessage("\nНе удалось открыть файл: " + ex.Message); }
                    }, null);
        }

        /// <summary>
        /// Prints at most 20 warnings, then a count of the rest; 25 warnings give 20 lines plus
        /// "and 5 more". After a cancel only the interruption notice follows. Otherwise it prints
        /// counts, adds the replaced-object count only when above zero, and lists each code's
        /// volume with up to three decimals.
        /// </summary>
        private static void Report(Editor ed, ExtractResult r, List<string> warnings, string newFile)
        {
            foreach (var w in warnings.Take(20)) ed.WriteMessage("\n  ! " + w);
            if (warnings.Count > 20) ed.WriteMessage($"\n  … и ещё {warnings.Count - 20} предупреждений.");
            if (r.Cancelled)
            {
                ed.WriteMessage("\nИзвлечение прервано. Построенное до прерывания осталось в чертеже.");
                return;
            }
            ed.WriteMessage($"\nТела из коридоров: коридоров {r.Corridors}, тел {r.Solids}, связей {r.Links}"
                + (r.Removed > 0 ? $", заменено прежних объектов {r.Removed}" : "") + ".");
            foreach (var kv in r.VolumeByCode)
                ed.WriteMessage($"\n  {kv.Key}: {kv.Value:0.###} м³");
            if (newFile != null) ed.WriteMessage("\nСохранено: " + newFile);
        }

        // трассы базовых линий всех коридоров чертежа, без повторов
        private static List<ObjectId> Tracks(Database db)
        {
            var ids = new List<ObjectId>();
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in Extractor.AllCorridors(db, tr))
                {
                    var c = (Corridor)tr.GetObject(id, OpenMode.ForRead);
                    foreach (Baseline b in c.Baselines)
                    {
                        var aid = Extractor.AlignmentOf(b);
                        if (!aid.IsNull && aid.ObjectClass.IsDerivedFrom(Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Alignment))) && !ids.Contains(aid))
                            ids.Add(aid);
                    }
                }
                tr.Commit();
            }
            return ids;
        }

        /// <summary>
        /// Stations the point on every alignment and keeps the one with the smallest absolute
        /// offset; on a tie the earlier alignment stays. For example, offsets 12.5 on A and -3.0 on
        /// B choose B. Alignments whose StationOffset throws are skipped, and the result is null if
        /// all of them throw. The station is rounded to 3 decimals, and the alignment is stored by
        /// its handle string.
        /// </summary>
        private static SectionMark NearestStation(Database db, List<ObjectId> tracks, Point3d p)
        {
            SectionMark best = null;
            double bestD = double.MaxValue;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in tracks)
                {
                    var a = (Alignment)tr.GetObject(id, OpenMode.ForRead);
                    double sta = 0, off = 0;
                    try { a.StationOffset(p.X, p.Y, ref sta, ref off); }
                    catch (Exception) { continue; }
                    if (Math.Abs(off) < bestD)
                    {
                        bestD = Math.Abs(off);
                        best = new SectionMark { Station = Math.Round(sta, 3), Alignment = id.Handle.ToString(), AlignmentName = a.Name };
                    }
                }
                tr.Commit();
            }
            return best;
        }

        /// <summary>
        /// Builds a row's info text from the number of baselines and the lowest start and highest
        /// end over all their regions. For example, regions 0–500 and 200–1200 on two baselines
        /// give the range 0–1200 plus "2 baselines".
        /// </summary>
        private static CorridorItem Item(Corridor c)
        {
            int baselines = 0; double lo = double.MaxValue, hi = double.MinValue;
            foreach (Baseline b in c.Baselines)
            {
                baselines++;
                foreach (BaselineRegion r in b.BaselineRegions)
                {
                    lo = Math.Min(lo, r.StartStation);
                    hi = Math.Max(hi, r.EndStation);
                }
            }
            string info = baselines == 0 ? "· нет базовых линий"
                : "· " + Stations.Range(lo, hi) + (baselines > 1 ? $", базовых линий {baselines}" : "");
            return new CorridorItem(c.ObjectId, c.Name, info);
        }

        /// <summary>
        /// Falls back to My Documents for an unsaved drawing, a file that no longer exists, or any
        /// path error.
        /// </summary>
        private static string DrawingDir(Database db)
        {
            try { if (!string.IsNullOrEmpty(db.Filename) && File.Exists(db.Filename)) return Path.GetDirectoryName(db.Filename); }
            catch (Exception) { }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// Compares full paths of all open documents case-insensitively, so different spellings of
        /// the same path still match.
        /// </summary>
        private static bool IsOpen(string path)
        {
            foreach (Document d in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                if (string.Equals(Path.GetFullPath(d.Name), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

    }
}
