/*
 * Extracts 3D solids from corridor shapes and surfaces from corridor links into a target drawing,
 * cut into station segments. Run plans one Job per corridor baseline in a read-only pass and
 * erases output left by earlier runs for the same corridors. Each job then runs through one of two
 * paths. RunJob uses Civil 3D's ExportSolids and cuts the whole region with vertical planes across
 * the alignment. RunJobOwn builds meshes and lofts from the applied assembly sections. Both paths
 * collect Built records, unite touching solids that share a segment, code and side, and hand
 * everything to FinishAll for layers, xdata, property sets and totals. The static fields _al,
 * _prof, Stats and RegionVolumes are shared state: RunJobOwn sets _al and _prof before World reads
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using CorridorSolids.Core;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Exception = System.Exception;
using Surface = Autodesk.AutoCAD.DatabaseServices.Surface;

namespace CorridorSolids.Civil.Services
{
    /// <summary>
    /// All state is static, including the tuning flags, counters and the current alignment and
    /// profile, so settings made on the class apply to every later run.
    /// </summary>
    internal static class Extractor
    {
        /// <summary>
        /// Registered application name for the xdata on every output entity. Finish stores the
        /// corridor handle after it, and RemovePrevious uses that handle to find and erase the
        /// results of an earlier run.
        /// </summary>
        public const string App = "PRILAREL_TK";

        /// <summary>
        /// Optional diagnostic sink. Every call site uses ?.Invoke, so leaving it null silences all
        /// tracing at no further cost.
        /// </summary>
        internal static Action<string> Trace;

        /// <summary>
        /// Largest total change of alignment direction, in degrees, over a region for which
        /// whole-region export plus plane slicing is attempted. Past this limit a region with inner
        /// cuts goes straight to per-segment export.
        /// </summary>
        private const double MaxTurnDeg = 120;
        /// <summary>
        /// Shared tolerance for matching stations (SegmentAt, Locate), 2D points (Near) and the
        /// volume-balance check in Slice.
        /// </summary>
        private const double Tol = 1e-6;

        /// <summary>
        /// Alignment and profile of the baseline that RunJobOwn is processing. World reads them to
        /// turn station/offset/elevation into world points, so they must be set before any section
        /// is read.
        /// </summary>
        private static Alignment _al;
        private static Profile _prof;

        private sealed class Job
        {
            public ObjectId Corridor;
            public string CorridorName, Handle;
            public int Baseline;
            public string BaselineName;
            /// <summary>
            /// Each segment together with its parts, one per baseline region it covers, given as
            /// region index and station range. Regions are matched by their position in
            /// BaselineRegions.
            /// </summary>
            public List<(Segment Segment, List<(int Region, double From, double To)> Parts)> Segments;
            /// <summary>
            /// Inner segment boundaries: the end station of every segment except the last. For
            /// segments 0–20, 20–40 and 40–50 this gives cuts 20 and 40, which RunJob uses as
            /// slicing stations.
            /// </summary>
            public List<double> Cuts;
        }

        /// <summary>Созданный объект: участок, область, код и сторона.</summary>
        private sealed class Built
        {
            /// <summary>
            /// Seg indexes Job.Segments. Region is the baseline region index, or -1 for link
            /// surfaces that RunJobOwn builds across all regions.
            /// </summary>
            public Entity E;
            public int Seg, Region;
            public string Code, Side;
            public bool Solid;
            /// <summary>
            /// NaN means the stored measure is stale, for example after a union. FinishAll then
            /// recomputes volume or area from the entity.
            /// </summary>
            public double Measure = double.NaN;
        }

        private sealed class Info
        {
            public double Length;
            public string Corridor, Handle, Baseline;
            public Segment Segment;

            public Info(Job j, Segment s, List<(int Region, double From, double To)> parts)
            {
                Corridor = j.CorridorName;
                Handle = j.Handle;
                Baseline = j.BaselineName;
                // The span runs from the smallest part start to the largest part end, while Length
                // sums the part lengths. Parts 0–10 and 15–20 give Segment 0–20 but Length 15.
                Segment = new Segment(parts.Min(p => p.From), parts.Max(p => p.To));
                Length = parts.Sum(p => p.To - p.From);
            }
        }

        /// <summary>
        /// Validates the options, plans jobs from the source drawing, clears earlier output and
        /// prepares definitions in the target, then runs the jobs in order. Each job commits its
        /// own transactions.
        /// </summary>
        public static ExtractResult Run(Database source, Database target, ExtractOptions o, Action<string> log)
        {
            if (o.Step <= 0) throw new UserException("Шаг обрезки должен быть больше нуля.");
            if (!o.Shapes && !o.Links) throw new UserException("Отметьте, что извлекать: тела и/или связи.");
            if (!o.OwnGeometry && !CivilEngineAvailable)
            {
                // The caller's options object is changed here. When ExportSolids is not available,
                // the own-geometry path is the only one that produces anything.
                o.OwnGeometry = true;            // иначе команда молча сделала бы ничего
            }

            var r = new ExtractResult();
            var jobs = new List<Job>();
            var total = 0;

            using (var tr = source.TransactionManager.StartTransaction())
            {
                // An empty corridor list in the options means every corridor in model space.
                var corridors = o.Corridors.Count > 0 ? o.Corridors : AllCorridors(source, tr);
                if (corridors.Count == 0) throw new UserException("В чертеже нет коридоров.");

                foreach (var id in corridors)
                {
                    var c = (Corridor)tr.GetObject(id, OpenMode.ForRead);
                    var bi = 0;
                    foreach (var bl in c.Baselines)
                    {
                        var ranges = new List<StationRange>();
                        // One station range per baseline region, kept in BaselineRegions order so
                        // that the region indexes in Parts match the regions walked later.
                        foreach (BaselineRegion br in bl.BaselineRegions)
                            ranges.Add(new StationRange(br.StartStation, br.EndStation));
                        var alH = AlignmentOf(bl).Handle.ToString();
                        // User section stations whose rule matches this corridor handle and
                        // alignment handle. They become extra segment boundaries inside the
                        // regions.
                        var inner = o.Sections.Where(m => m.AppliesTo(c.Handle.ToString(), alH)).Select(m => m.Station).ToList();
                        // Segmenter splits the region ranges with the step and the extra stations.
                        // Each resulting segment records, per region, the part of it that lies in
                        // that region.
                        List<(Segment Segment, List<(int Region, double From, double To)> Parts)> segs = Segmenter.SplitRegions(ranges, o.Step, inner);

                        jobs.Add(new Job
                        {
                            Corridor = id,
                            CorridorName = c.Name,
                            Handle = c.Handle.ToString(),
                            Baseline = bi++,
                            BaselineName = bl.Name,
                            Segments = segs,
                            Cuts = segs.Take(Math.Max(0, segs.Count - 1)).Select(s => s.Segment.End).ToList()
                        });
                        // The progress total counts regions, because both run paths advance the
                        // meter once per region, including skipped ones.
                        total += ranges.Count;
                        Trace?.Invoke($"план: {c.Name} | {bl.Name}: областей {ranges.Count} ({string.Join(", ", ranges.Select(q => $"{q.Start:0.###}–{q.End:0.###}"))}), участков {segs.Count}");
                    }
                }

                tr.Commit();
            }

            // One corridor can contribute several baselines, so jobs are counted per distinct
            // corridor id.
            r.Corridors = jobs.Select(j => j.Corridor).Distinct().Count();

            ObjectId solidDef, linkDef;
            using (var tr = target.TransactionManager.StartTransaction())
            {
                // Earlier output of exactly these corridors is erased before anything new is
                // created, so a rerun replaces results instead of duplicating them. A locked layer
                // aborts the whole run here.
                r.Removed = RemovePrevious(target, tr, jobs.Select(j => j.Handle).Distinct().ToList());
                EnsureApp(target, tr);
                // Property set definitions are ensured only for the kinds being extracted. An
                // unrequested kind gets ObjectId.Null, which is never used because no Built of
                // that kind exists.
                solidDef = o.Shapes ? PropertySets.Ensure(target, tr, true) : ObjectId.Null;
                linkDef = o.Links ? PropertySets.Ensure(target, tr, false) : ObjectId.Null;
                tr.Commit();
            }

            var meter = new ProgressMeter();
            // At least 1 keeps the meter limit positive when every baseline has zero regions.
            meter.SetLimit(Math.Max(1, total));
            meter.Start("Тела из коридоров");
            try
            {
                foreach (var j in jobs)
                {
                    if (o.OwnGeometry) RunJobOwn(j, source, target, o, solidDef, linkDef, r, log, meter);
                    else RunJob(j, source, target, o, solidDef, linkDef, r, log, meter);
                    // A user break stops the remaining jobs. Jobs that already finished stay
                    // committed, because each one commits separately.
                    if (r.Cancelled) break;
                }
            }
            finally { meter.Stop(); }

            return r;
        }

        /// <summary>Есть ли в этой версии Civil 3D извлечение тел коридора (ExportSolids).</summary>
        internal static bool CivilEngineAvailable
        {
            get
            {
                // Reflection check: true when BaselineRegion exposes any method named
                // ExportSolids. Any reflection failure counts as unavailable.
                try { return typeof(BaselineRegion).GetMethods().Any(m => m.Name == "ExportSolids"); }
                catch (System.Exception) { return false; }
            }
        }

        /// <summary>Базовая линия коридора может идти по элементу линии без трассы; тогда трассы нет.</summary>
        internal static ObjectId AlignmentOf(Baseline b)
        {
            // Reading AlignmentId can throw for a baseline built on a feature line. That case
            // returns ObjectId.Null, which callers test with IsNull.
            try { return b.AlignmentId; }
            catch (System.Exception) { return ObjectId.Null; }
        }

        internal static ObjectId ProfileOf(Baseline b)
        {
            try { return b.ProfileId; }
            catch (System.Exception) { return ObjectId.Null; }
        }

        internal static bool IsFeatureLineBased(Baseline b)
        {
            // An exception from the API counts as "not feature-line based", so callers still check
            // the alignment id themselves.
            try { return b.IsFeatureLineBased(); }
            catch (System.Exception) { return false; }
        }

        public static List<ObjectId> AllCorridors(Database db, Transaction tr)
        {
            var ids = new List<ObjectId>();
            // Only model space is scanned. Objects are filtered by their runtime class on the
            // ObjectId, so nothing is opened just to be tested.
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            var cls = RXObject.GetClass(typeof(Corridor));
            foreach (ObjectId id in ms)
                if (id.ObjectClass.IsDerivedFrom(cls)) ids.Add(id);
            return ids;
        }

        /// <summary>
        /// Drops null and blank codes and duplicates. LINQ Distinct keeps the first occurrence, so
        /// the order of the corridor's code list is preserved.
        /// </summary>
        private static string[] Codes(IEnumerable<string> codes) =>
            (codes ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray();

        /// <summary>
        /// ExportSolids path. Each region is exported whole and sliced at the cut stations where
        /// the geometry allows it, otherwise per segment part. The pieces are then united within
        /// each segment and finished.
        /// </summary>
        private static void RunJob(Job job, Database source, Database target, ExtractOptions o,
            ObjectId solidDef, ObjectId linkDef, ExtractResult res, Action<string> log, ProgressMeter pm)
        {
            if (job.Segments.Count == 0) return;
            // When source and target are the same database, a single transaction serves both and
            // ttrW stays null. That is why ttr falls back to str.
            var sameDb = ReferenceEquals(source, target);
            var built = new List<Built>();

            using (var str = source.TransactionManager.StartTransaction())
            using (var ttrW = sameDb ? null : target.TransactionManager.StartTransaction())
            {
                var ttr = ttrW ?? str;
                var corridor = (Corridor)str.GetObject(job.Corridor, OpenMode.ForRead);
                var bl = corridor.Baselines[job.Baseline];
                Alignment al = null;
                try
                {
                    var alId = AlignmentOf(bl);
                    // The alignment is used only for a baseline that is not feature-line based and
                    // whose alignment still exists. Without it, only regions with no inner cuts
                    // can be exported whole.
                    if (!IsFeatureLineBased(bl) && !alId.IsNull && !alId.IsErased)
                        al = str.GetObject(alId, OpenMode.ForRead) as Alignment;
                }
                catch (System.Exception) { al = null; }
                if (al == null)
                    Trace?.Invoke(job.CorridorName + " | " + job.BaselineName + ": базовая линия без трассы — нарезка средствами Civil 3D");
                var regions = bl.BaselineRegions.Cast<BaselineRegion>().ToList();
                var ms = (BlockTableRecord)ttr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(target), OpenMode.ForWrite);

                var shapeCodes = o.Shapes ? Codes(corridor.GetShapeCodes()) : new string[0];
                var linkCodes = o.Links ? Codes(corridor.GetLinkCodes()) : new string[0];

                for (var ri = 0; ri < regions.Count; ri++)
                {
                    if (HostApplicationServices.Current.UserBreak()) { res.Cancelled = true; break; }
                    var region = regions[ri];
                    // Station order is normalised so that rs ≤ re even if a region runs backwards.
                    var rs = Math.Min(region.StartStation, region.EndStation);
                    var re = Math.Max(region.StartStation, region.EndStation);
                    // Regions no longer than Segmenter.MinLength produce nothing but still advance
                    // the progress meter below.
                    if (re - rs > Segmenter.MinLength)
                    {
                        // Only cuts strictly inside the region and more than MinLength from both
                        // ends are kept, which avoids near-empty slices. For region 100–200, cuts
                        // 100, 150 and 200 leave only 150.
                        var cuts = job.Cuts.Where(x => x > rs + Segmenter.MinLength && x < re - Segmenter.MinLength).ToList();
                        // A region with no inner cut needs no slicing. Otherwise slicing needs an
                        // alignment for the cut planes, and a total turn within MaxTurnDeg (Turn
                        // returns 360 when it fails).
                        var sliceable = cuts.Count == 0 || (al != null && Turn(al, rs, re) <= MaxTurnDeg);
                        var ctx = new RegionCtx { Job = job, Region = region, Index = ri, Start = rs, End = re, Cuts = cuts, Al = al, Ms = ms, Tr = ttr, Db = target, Log = log, Res = res };

                        // Shapes and links are exported in separate calls, each with its own
                        // parameter set and its own failure tracking.
                        if (shapeCodes.Length > 0) Region(ctx, shapeCodes, true, sliceable, built);
                        if (linkCodes.Length > 0) Region(ctx, linkCodes, false, sliceable, built);
                    }
                    pm.MeterProgress();
                }

                Trace?.Invoke($"объединение на стыках: групп {built.Where(q => q.Solid).GroupBy(q => (q.Seg, q.Code, q.Side)).Count(g => g.Count() > 1)}");
                // группы собираются заранее: объединение меняет состав тел,
                // а объединённым телам пикеты участка пишутся заново
                foreach (var grp in built.Where(x => x.Solid).GroupBy(x => (x.Seg, x.Code, x.Side))
                                         .Where(g => g.Count() > 1).ToList())
                {
                    var extra = new List<Built>();
                    var ls = grp.ToList();
                    // MergeTouching removes absorbed records from the local copy ls only. Their
                    // erased entities stay in built until the RemoveAll below.
                    MergeTouching(ls, ms, ttr, extra);
                    built.AddRange(extra);
                    // After a merge a body can span several parts and regions, so every survivor
                    // gets the full segment station range.
                    var st = job.Segments[grp.Key.Seg].Segment;
                    foreach (var x in ls.Concat(extra))
                        if (!x.E.IsErased) SetCivilStations(x.E, ttr, st.Start, st.End);
                }
                // Drops records whose entity was absorbed by a union or otherwise erased, so
                // FinishAll sees only live objects.
                built.RemoveAll(q => q.E.IsErased);

                Trace?.Invoke($"слои и свойства: {built.Count}");
                FinishAll(target, ttr, built, job, solidDef, linkDef, res);
                Trace?.Invoke("готово");

                // The target transaction commits before the source one. When both are the same
                // database, only str commits.
                ttrW?.Commit();
                str.Commit();
            }
        }

        /// <summary>
        /// One baseline region's working state, bundled so that the slicing and adding helpers get
        /// it in a single argument.
        /// </summary>
        private sealed class RegionCtx
        {
            public Job Job;
            public BaselineRegion Region;
            public int Index;
            public double Start, End;
            public List<double> Cuts;
            public Alignment Al;
            public BlockTableRecord Ms;
            public Transaction Tr;
            public Database Db;
            public Action<string> Log;
            public ExtractResult Res;
        }

        /// <summary>Сначала область извлекается целиком и дорезается плоскостями трассы по границам участков;
        /// коды, которые так не режутся (или вся область, если её нельзя резать), извлекаются заново по участкам.</summary>
        private static void Region(RegionCtx x, string[] codes, bool shapes, bool sliceable, List<Built> built)
        {
            // Parameters for every requested code of this kind. The fallback reuses them when the
            // whole region has to be redone.
            var p = Params(codes, shapes);
            // (code, side) tags that could not be sliced. The special tag (null, null) means the
            // whole region is redone per segment.
            var failed = new HashSet<(string Code, string Side)>();

            if (sliceable)
            {
                Trace?.Invoke($"{x.Job.CorridorName} r{x.Index} {x.Start:0.###}-{x.End:0.###} {(shapes ? "тела" : "связи")}: целиком, разрезов {x.Cuts.Count}");
                ObjectIdCollection ids;
                // An exception from whole-region export is logged and the region is left without
                // output for this kind. No per-segment retry happens on this path.
                try { ids = x.Region.ExportSolids(p, x.Db); }
                catch (System.Exception e)
                {
                    x.Log?.Invoke($"«{x.Job.CorridorName}», {x.Job.BaselineName}, {Stations.Range(x.Start, x.End)}: {e.Message}");
                    return;
                }

                foreach (ObjectId id in ids)
                {
                    if (id.IsNull || id.IsErased) continue;
                    if (!(x.Tr.GetObject(id, OpenMode.ForWrite) is Entity e)) continue;
                    // Code and side come from the Civil 3D property sets, or from the layer name
                    // when no code is found. Every slice of this entity and every later entity
                    // with the same tag shares it.
                    var tag = ShapeTag(e, x.Tr);
                    // Once a tag has failed, its remaining whole-region entities are erased,
                    // because the per-segment export recreates all of them.
                    if (failed.Contains(tag)) { e.Erase(); continue; }

                    List<(Entity E, double From, double To, double M)> slices;
                    bool ok;
                    // Solids are sliced as solids. Anything else is first turned into a surface.
                    // An entity that cannot be converted is erased and its tag marked failed.
                    if (e is Solid3d s) slices = SliceSolid(s, x, out ok);
                    else
                    {
                        var surface = AsSurface(e, x);
                        if (surface == null) { e.Erase(); failed.Add(tag); continue; }
                        slices = SliceSurface(surface, x, out ok);
                    }
                    // ok is false when the piece measures do not add up to the whole within 0.1 %.
                    // The pieces are then erased and the tag joins the fallback list.
                    if (!ok)
                    {
                        // куски не сошлись с целым: код уходит в извлечение по участкам
                        foreach (var sl in slices) if (!sl.E.IsErased) sl.E.Erase();
                        failed.Add(tag);
                        continue;
                    }
                    foreach (var sl in slices)
                        Add(built, sl.E, x, (sl.From + sl.To) / 2, tag, shapes, sl.From, sl.To, measure: sl.M);
                }

                // уже нарезанные куски кодов, ушедших в запасной путь, удаляются
                if (failed.Count > 0)
                {
                    // Earlier entities of a tag that failed later have already been added. Those
                    // records from this region and kind are erased and removed so that the
                    // fallback does not duplicate them.
                    foreach (var bt in built.Where(bb => bb.Solid == shapes && bb.Region == x.Index
                                                         && failed.Contains((bb.Code, bb.Side))).ToList())
                    {
                        bt.E.Erase();
                        built.Remove(bt);
                    }
                }
            }
            else failed.Add((null, null));

            if (failed.Count == 0) return;
            // Counts region/kind calls that needed any fallback, not the number of failed tags.
            x.Res.Fallbacks++;
            Trace?.Invoke("  запасное извлечение по участкам: "
                          + string.Join(", ", failed.Select(f => f.Code == null ? "вся область" : f.Code + " " + f.Side)));

            var pw = failed.Contains((null, null)) ? p
                                                   : Params(failed.Select(f => f.Code).Distinct().ToArray(), shapes);
            for (var si = 0; si < x.Job.Segments.Count; si++)
            {
                // Only the parts of each segment that lie in this region are exported, with the
                // segment index known directly.
                foreach (var part in x.Job.Segments[si].Parts.Where(pp => pp.Region == x.Index))
                {
                    ObjectIdCollection ids;
                    try { ids = x.Region.ExportSolids(pw, part.From, part.To, x.Db); }
                    catch (System.Exception e)
                    {
                        x.Log?.Invoke($"«{x.Job.CorridorName}», {x.Job.BaselineName}, {Stations.Range(part.From, part.To)}: {e.Message}");
                        continue;
                    }
                    foreach (ObjectId id in ids)
                    {
                        if (id.IsNull || id.IsErased) continue;
                        if (!(x.Tr.GetObject(id, OpenMode.ForWrite) is Entity e)) continue;
                        var tag = ShapeTag(e, x.Tr);
                        // In a partial fallback, an entity whose tag was sliced successfully is
                        // erased, since its slices are already in built.
                        if (!failed.Contains((null, null)) && !failed.Contains(tag)) { e.Erase(); continue; }
                        // Links are converted to surfaces when possible. If conversion fails, the
                        // original entity is kept and measured through its Brep faces.
                        if (!shapes && AsSurface(e, x) is Surface sf) e = sf;
                        Add(built, e, x, (part.From + part.To) / 2, tag, shapes, part.From, part.To, si);
                    }
                }
            }
        }

        /// <summary>
        /// Shapes and links are mutually exclusive per call, and shapes are created as solids
        /// without sweeping. IncludedCodes limits the export to the given codes.
        /// </summary>
        private static ExportCorridorSolidsParams Params(string[] codes, bool shapes) => new ExportCorridorSolidsParams
        {
            ExportShapes = shapes,
            ExportLinks = !shapes,
            CreateSolidForShape = shapes,
            SweepSolidForShape = false,
            IncludedCodes = codes
        };

        private static Built Add(List<Built> built, Entity e, RegionCtx x, double mid, (string Code, string Side) tag,
                                 bool solid, double lo, double hi, int seg = -1, double measure = double.NaN)
        {
            // Without an explicit segment, the midpoint station picks one. A piece outside every
            // segment is erased and null is returned.
            if (seg < 0) seg = SegmentAt(x.Job, mid);
            if (seg < 0) { e.Erase(); return null; }
            if (double.IsNaN(measure))
                measure = solid ? Volume((Solid3d)e) : Area(e);
            // Zero or near-zero volume or area means an empty piece, which is erased instead of
            // recorded.
            if (measure <= 1e-9) { e.Erase(); return null; }
            // Station properties are clipped to the segment. A piece over 95–130 recorded in
            // segment 100–120 is written as 100–120.
            SetCivilStations(e, x.Tr, Math.Max(lo, x.Job.Segments[seg].Segment.Start),
                             Math.Min(hi, x.Job.Segments[seg].Segment.End));
            var b = new Built { E = e, Seg = seg, Region = x.Index, Code = tag.Code, Side = tag.Side, Solid = solid, Measure = measure };
            built.Add(b);
            return b;
        }

        /// <summary>
        /// Returns the first segment whose range, widened by Tol, contains the station. At a shared
        /// boundary the earlier segment wins, and -1 means none.
        /// </summary>
        private static int SegmentAt(Job j, double station)
        {
            for (var i = 0; i < j.Segments.Count; i++)
                if (station >= j.Segments[i].Segment.Start - Tol && station <= j.Segments[i].Segment.End + Tol) return i;
            return -1;
        }

        // ------------------------------------------------------------------
        //  Геометрия трассы для дорезки (пикет => плоскость, перпендикуляр)
        // ------------------------------------------------------------------

        private static Plane CutPlane(Alignment al, double st, out Point3d pt, out Vector3d n)
        {
            // The direction is taken from a chord 0.05 station units to each side, clamped to the
            // alignment ends. This keeps the sample points on the alignment at its start and end.
            var s0 = Math.Max(al.StartingStation, st - 0.05);
            var s1 = Math.Min(al.EndingStation, st + 0.05);
            double x = 0, y = 0, ax = 0, ay = 0, bx = 0, by = 0;
            al.PointLocation(st, 0, ref x, ref y);
            al.PointLocation(s0, 0, ref ax, ref ay);
            al.PointLocation(s1, 0, ref bx, ref by);
            pt = new Point3d(x, y, 0);
            // The normal points towards increasing station and is horizontal, so the plane is
            // vertical and crosses the alignment at the station. The zero elevation of the point
            // does not matter.
            n = new Vector3d(bx - ax, by - ay, 0).GetNormal();
            return new Plane(pt, n);
        }

        /// <summary>
        /// Sums the absolute changes in alignment direction between samples about 5 station units
        /// apart, with at least 2 steps. Region 0–23 gives 5 steps, one every 4.6. Any failure
        /// returns 360, which makes the region unsliceable.
        /// </summary>
        private static double Turn(Alignment al, double s, double e)
        {
            try
            {
                double sum = 0, prev = double.NaN;
                var steps = Math.Max(2, (int)Math.Ceiling((e - s) / 5));
                for (var i = 0; i <= steps; i++)
                {
                    CutPlane(al, s + (e - s) * i / steps, out _, out var v);
                    var ang = Math.Atan2(v.Y, v.X);
                    if (!double.IsNaN(prev))
                    {
                        // Wrapping into (−π, π] keeps a direction that crosses ±180° from counting
                        // as an almost full turn.
                        var d = ang - prev;
                        while (d > Math.PI) d -= 2 * Math.PI;
                        while (d < -Math.PI) d += 2 * Math.PI;
                        sum += Math.Abs(d);
                    }
                    prev = ang;
                }
                return sum * 180 / Math.PI;
            }
            catch (System.Exception) { return 360; }
        }

        /// <summary>
        /// Signed distance of point c from the cut plane along its normal. A negative value lies on
        /// the lower-station side.
        /// </summary>
        private static double SideOf(Point3d c, Point3d pt, Vector3d n) => (c - pt).DotProduct(n);

        /// <summary>
        /// The absolute volume guards against a negative mass-property result. On failure the
        /// measure is 0 and the centre falls back to the bounding-box midpoint.
        /// </summary>
        private static (double Measure, Point3d Center) SolidProps(Entity e)
        {
            try
            {
                var mp = ((Solid3d)e).MassProperties;
                return (Math.Abs(mp.Volume), mp.Centroid);
            }
            catch (System.Exception) { return (0, ExtCenter(e)); }
        }

        private static (double Measure, Point3d Center) SurfaceProps(Entity e) => (Area(e), ExtCenter(e));

        /// <summary>
        /// Bounding-box midpoint, or the origin if the extents cannot be read. It only decides
        /// which side of a cut a piece lies on.
        /// </summary>
        private static Point3d ExtCenter(Entity e)
        {
            try
            {
                var ex = e.GeometricExtents; return ex.MinPoint + (ex.MaxPoint - ex.MinPoint) / 2;
            }
            catch (System.Exception) { return Point3d.Origin; }
        }

        /// <summary>Тело режется на верные куски с полным составом в объёме; если этого нет,
        /// ok == false, а в списке только лишние куски, которые вызывающий стирает.</summary>
        private static List<(Entity E, double From, double To, double M)> SliceSolid(Solid3d s, RegionCtx x, out bool ok)
            => Slice(s, x, (e, pl) => ((Solid3d)e).Slice(pl, true), SolidProps, "объём", out ok);

        /// <summary>Поверхность режется плоскостью: берётся отрицательная половина, новая поверхность удаляется.</summary>
        private static List<(Entity E, double From, double To, double M)> SliceSurface(Surface s, RegionCtx x, out bool ok)
            => Slice(s, x, (e, pl) =>
            {
                // Only the negative half is returned. The other result surface is disposed, and
                // the surface being cut keeps the rest.
                var r = ((Surface)e).SliceByPlane(pl);
                r.NewSurface?.Dispose();
                return r.NegativeHalfSurface;
            }, SurfaceProps, "площадь", out ok);

        /// <summary>
        /// Cuts an entity at every station in x.Cuts, returns the pieces with their station ranges
        /// and measures, and reports through ok whether the pieces add up to the original.
        /// </summary>
        private static List<(Entity E, double From, double To, double M)> Slice(Entity s, RegionCtx x,
            Func<Entity, Plane, Entity> cutter, Func<Entity, (double Measure, Point3d Center)> props, string what, out bool ok)
        {
            var pieces = new List<(Entity E, double From, double To, double M)>();
            var whole = props(s);
            // With no cuts the entity stays whole over the full region range. An empty entity is
            // erased and ok is still true.
            if (x.Cuts.Count == 0)
            {
                if (whole.Measure > 1e-9) pieces.Add((s, x.Start, x.End, whole.Measure));
                else s.Erase();
                ok = true;
                return pieces;
            }

            // The recursion covers the cut indexes 0…Count−1 and the region's own station range.
            // Each leaf appends one piece to pieces.
            SliceRec(s, whole.Measure, null, 0, x.Cuts.Count - 1, x.Start, x.End, x, cutter, props, pieces);
            var sum = pieces.Sum(pc => pc.M);
            // Pieces must sum to the whole within 0.1 % plus Tol. For a 100 m³ body, 99.95 passes
            // (difference 0.05 ≤ 0.1) and 99.8 fails.
            ok = Math.Abs(sum - whole.Measure) <= 0.001 * whole.Measure + Tol;
            if (!ok) Trace?.Invoke($"  не режется ({what}): {whole.Measure:0.###} → {sum:0.###}");
            return pieces;
        }

        /// <summary>Делит объект средним из разрезов i..j и продолжает с обеими частями.</summary>
        private static void SliceRec(Entity e, double mE, Point3d? cE, int i, int j, double lo, double hi, RegionCtx x,
            Func<Entity, Plane, Entity> cutter, Func<Entity, (double Measure, Point3d Center)> props,
            List<(Entity E, double From, double To, double M)> outp)
        {
            // No cuts left in i..j: the entity is a final piece over lo–hi. It is re-measured so
            // that Slice compares real measures rather than the derived mE.
            if (i > j)
            {
                var m = props(e);
                if (m.Measure > 1e-9) outp.Add((e, lo, hi, m.Measure));
                else e.Erase();
                return;
            }

            // Splits at the middle cut of the range. For cuts [20, 40, 60] with i=0 and j=2, the
            // cut is at 40. The left side continues with cut 20 over lo–40 and the right side with
            // cut 60 over 40–hi.
            var mid = (i + j) / 2;
            var st = x.Cuts[mid];
            var plane = CutPlane(x.Al, st, out var pt, out var n);
            Entity other;
            // A failing cut is treated like a plane that misses the entity, so the entity passes
            // whole to one side.
            try { other = cutter(e, plane); }
            catch (System.Exception) { other = null; }

            (double Measure, Point3d Center) op = default;
            if (other != null)
            {
                op = props(other);
                // An empty cut-off piece is disposed, not erased, because it was never added to
                // the database.
                if (op.Measure <= 1e-9) { other.Dispose(); other = null; }
            }

            // отрезанная часть забрала весь объём: дальше режется она
            if (other != null && mE - op.Measure <= Tol * Math.Max(1, mE))
            {
                AppendLike(other, e, x);
                e.Erase();
                e = other;
                mE = op.Measure;
                cE = op.Center;
                other = null;
            }

            if (other == null)
            {
                // No real cut happened, so the whole entity lies on one side. Its centre picks
                // which half of the cut list it continues with, and its measure is carried over
                // unchanged.
                var c = cE ?? props(e).Center;
                if (SideOf(c, pt, n) < 0) SliceRec(e, mE, c, i, mid - 1, lo, st, x, cutter, props, outp);
                else SliceRec(e, mE, c, mid + 1, j, st, hi, x, cutter, props, outp);
                return;
            }

            // The new piece goes into the target model space with the source's properties before
            // recursing. Otherwise it could not be erased or recorded later.
            AppendLike(other, e, x);
            // The remaining measure is derived by subtraction instead of re-measuring. Its centre
            // is left null, so it is computed only if a later cut misses.
            var rest = mE - op.Measure;
            // The new piece's centre decides its side, and the original goes to the other side of
            // the same cut.
            if (SideOf(op.Center, pt, n) < 0)
            {
                SliceRec(other, op.Measure, op.Center, i, mid - 1, lo, st, x, cutter, props, outp);
                SliceRec(e, rest, null, mid + 1, j, st, hi, x, cutter, props, outp);
            }
            else
            {
                SliceRec(e, rest, null, i, mid - 1, lo, st, x, cutter, props, outp);
                SliceRec(other, op.Measure, op.Center, mid + 1, j, st, hi, x, cutter, props, outp);
            }
        }

        /// <summary>Связь, пришедшая не поверхностью, заменяется поверхностью из неё.</summary>
        private static Surface AsSurface(Entity e, RegionCtx x)
        {
            if (e is Surface s) return s;
            try
            {
                // A link entity that is not already a surface is converted into a new surface. On
                // failure null is returned and the original entity is left as it was.
                var n = Surface.CreateFrom(e);
                AppendLike(n, e, x);                 // до удаления оригинала: свойства и наборы
                e.Erase();
                return n;
            }
            catch (System.Exception ex)
            {
                Trace?.Invoke("  связь " + e.GetType().Name + " не преобразуется в поверхность: " + ex.Message);
                return null;
            }
        }

        private static void AppendLike(Entity part, Entity from, RegionCtx x)
        {
            // The copy takes layer, colour and other general properties from the source. It is
            // appended and registered with the transaction before property sets are copied onto
            // it.
            part.SetPropertiesFrom(from);
            x.Ms.AppendEntity(part);
            x.Tr.AddNewlyCreatedDBObject(part, true);
            CopyPropertySets(from, part, x.Tr);
        }

        private static void CopyPropertySets(Entity from, Entity to, Transaction tr)
        {
            try
            {
                foreach (ObjectId setId in PropertyDataServices.GetPropertySets(from))
                {
                    var src = (PropertySet)tr.GetObject(setId, OpenMode.ForRead);
                    var defId = src.PropertySetDefinition;
                    ObjectId dstId;
                    // GetPropertySet throws an AutoCAD exception when the target has no set of
                    // that definition. The set is then added and fetched again.
                    try { dstId = PropertyDataServices.GetPropertySet(to, defId); }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        PropertyDataServices.AddPropertySet(to, defId);
                        dstId = PropertyDataServices.GetPropertySet(to, defId);
                    }

                    var dst = (PropertySet)tr.GetObject(dstId, OpenMode.ForWrite);
                    foreach (PropertySetData d in src.PropertySetData)
                    {
                        // Values are copied one at a time and individual failures are ignored, so
                        // one value that cannot be copied does not stop the others.
                        try { dst.SetAt(d.Id, src.GetAt(d.Id)); }
                        catch (System.Exception) { }
                    }
                }
            }
            catch (System.Exception e) { Trace?.Invoke("  наборы Civil 3D не скопированы: " + e.Message); }
        }

        /// <summary>
        /// Overwrites the start and end station text values in an entity's Civil 3D property sets
        /// with lo and hi. Non-string properties and unknown names are left untouched.
        /// </summary>
        private static void SetCivilStations(Entity e, Transaction tr, double lo, double hi)
        {
            try
            {
                foreach (ObjectId setId in PropertyDataServices.GetPropertySets(e))
                {
                    var ps = (PropertySet)tr.GetObject(setId, OpenMode.ForRead);
                    foreach (PropertySetData d in ps.PropertySetData)
                    {
                        // Property names are matched with spaces removed and in lower case, in
                        // Russian or English, so "Start Station" and "startstation" both match.
                        var field = (ps.PropertyIdToName(d.Id) ?? "").Replace(" ", "").ToLowerInvariant();
                        double? v = field == "начальныйпикет" || field == "startstation" ? lo
                                  : field == "конечныйпикет" || field == "endstation" ? hi
                                  : null;
                        if (v == null || !(ps.GetAt(d.Id) is string)) continue;
                        if (!ps.IsWriteEnabled) ps.UpgradeOpen();
                        // The value written is the Stations.Format text with its first three
                        // characters removed and the letter м appended. The set is opened for
                        // write only when a matching property is found.
                        ps.SetAt(d.Id, Stations.Format(v.Value).Substring(3) + "м");
                    }
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Final pass over live records. It sets layer, colour and xdata, writes property set
        /// values, and accumulates counts and totals into the result.
        /// </summary>
        private static void FinishAll(Database target, Transaction ttr, List<Built> built, Job job,
            ObjectId solidDef, ObjectId linkDef, ExtractResult res)
        {
            foreach (var b in built)
            {
                if (b.E.IsErased) continue;
                var e = b.E;
                if (!e.IsWriteEnabled) e.UpgradeOpen();
                var seg = job.Segments[b.Seg];
                // The Info is rebuilt from the whole segment, so every piece of one segment gets
                // the same stations and length.
                var info = new Info(job, seg.Segment, seg.Parts);
                Finish(e, b.Code, info, ttr, target);
                if (b.Solid)
                {
                    // For solids, "Площадь" is volume divided by segment length, the mean
                    // cross-section. 50 m³ over a 20 m segment gives 2.5, and a zero length gives
                    // 0.
                    var v = double.IsNaN(b.Measure) ? Volume((Solid3d)e) : b.Measure;
                    PropertySets.Write(e, solidDef, ttr, Values(b.Code, info,
                        new Dictionary<string, object> { ["Объём"] = Math.Round(v, 3), ["Площадь"] = Math.Round(info.Length > 0 ? v / info.Length : 0, 3) }));
                    res.Solids++;
                    res.VolumeByCode[b.Code] = (res.VolumeByCode.TryGetValue(b.Code, out var prev) ? prev : 0) + v;
                    // Volumes per segment are keyed by the segment start rounded to 3 decimals and
                    // the code, so pieces on different sides are summed together.
                    var k = (Math.Round(info.Segment.Start, 3), b.Code);
                    res.VolumeBySegment[k] = (res.VolumeBySegment.TryGetValue(k, out var prevSeg) ? prevSeg : 0) + v;
                }
                else
                {
                    var a = double.IsNaN(b.Measure) ? Area(e) : b.Measure;
                    PropertySets.Write(e, linkDef, ttr, Values(b.Code, info, new Dictionary<string, object> { ["Площадь"] = Math.Round(a, 3) }));
                    res.LinkAreaByCode[b.Code] = (res.LinkAreaByCode.TryGetValue(b.Code, out var prev) ? prev : 0) + a;
                    res.Links++;
                }
            }
        }

        /// <summary>Код и сторона берутся из наборов свойств Civil 3D; имя слоя — запасной вариант.</summary>
        private static (string, string) ShapeTag(Entity e, Transaction tr)
        {
            // Side defaults to an empty string. The first code found wins, while a later side
            // value overwrites an earlier one.
            string code = null, side = "";
            try
            {
                foreach (ObjectId setId in PropertyDataServices.GetPropertySets(e))
                {
                    var ps = (PropertySet)tr.GetObject(setId, OpenMode.ForRead);
                    foreach (PropertySetData d in ps.PropertySetData)
                    {
                        var field = (ps.PropertyIdToName(d.Id) ?? "").Replace(" ", "").ToLowerInvariant();
                        if (code == null && (field == "имякода" || field == "codename" || field == "code"))
                            code = ps.GetAt(d.Id) as string;
                        else if (field == "сторона" || field == "side")
                            side = ps.GetAt(d.Id) as string ?? "";
                    }
                }
            }
            catch (System.Exception) { }
            // Without a usable code from the property sets, the layer name becomes the code.
            // Grouping and layer choice then follow the exported layer.
            if (string.IsNullOrWhiteSpace(code)) code = e.Layer;
            return (code, side);
        }

        /// <summary>
        /// Common property values of a segment piece. Entries in extra are added last and replace
        /// any base entry with the same key.
        /// </summary>
        private static Dictionary<string, object> Values(string code, Info info, Dictionary<string, object> extra)
        {
            var v = new Dictionary<string, object>
            {
                ["Материал"] = code,
                ["Коридор"] = info.Corridor,
                ["Базовая линия"] = info.Baseline,
                ["Пикетаж"] = Stations.Range(info.Segment.Start, info.Segment.End),
                ["Пикетаж начала"] = Math.Round(info.Segment.Start, 3),
                ["Пикетаж конца"] = Math.Round(info.Segment.End, 3),
                ["Длина"] = Math.Round(info.Length, 3)
            };
            foreach (var kv in extra) v[kv.Key] = kv.Value;
            return v;
        }

        private static void Finish(Entity e, string code, Info info, Transaction tr, Database db)
        {
            // The layer is chosen by code through Layers.ForCode and created with a stable colour
            // if it does not exist. Colour index 256 is ByLayer.
            e.LayerId = Layer(db, tr, Layers.ForCode(code));
            e.ColorIndex = 256;
            // The xdata is the application name followed by the corridor handle. RemovePrevious
            // reads element 1 to recognise a corridor's output on the next run.
            e.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, App),
                                       new TypedValue((int)DxfCode.ExtendedDataAsciiString, info.Handle));
        }

        /// <summary>Соприкасающиеся тела группы объединяются попарно.</summary>
        private static void MergeTouching(List<Built> list, BlockTableRecord ms, Transaction tr, List<Built> extra)
        {
            // After a successful union, j is reset to i so that the enlarged body is tested again
            // against every remaining record. A failed union leaves both records in place.
            for (var i = 0; i < list.Count; i++)
            {
                for (var j = i + 1; j < list.Count; j++)
                {
                    if (Touch((Solid3d)list[i].E, (Solid3d)list[j].E) && TryUnite(list[i], list[j], ms, tr, extra))
                    {
                        list.RemoveAt(j);
                        j = i;
                    }
                }
            }
        }

        /// <summary>
        /// Bounding-box test with a 0.001 gap on all three axes. Overlapping boxes do not prove
        /// contact, so TryUnite decides by counting lumps after the union.
        /// </summary>
        private static bool Touch(Solid3d a, Solid3d b)
        {
            try
            {
                var ea = a.GeometricExtents;
                var eb = b.GeometricExtents;
                const double gap = 0.001;
                return ea.MinPoint.X <= eb.MaxPoint.X + gap && eb.MinPoint.X <= ea.MaxPoint.X + gap
                    && ea.MinPoint.Y <= eb.MaxPoint.Y + gap && eb.MinPoint.Y <= ea.MaxPoint.Y + gap
                    && ea.MinPoint.Z <= eb.MaxPoint.Z + gap && eb.MinPoint.Z <= ea.MaxPoint.Z + gap;
            }
            catch (System.Exception) { return false; }
        }

        /// <summary>true — второе тело поглощено первым и уходит из списка.</summary>
        private static bool TryUnite(Built ba, Built bb, BlockTableRecord ms, Transaction tr, List<Built> extra)
        {
            var a = (Solid3d)ba.E;
            var b = (Solid3d)bb.E;
            int lumpsA, lumpsB;
            // Clones are taken before the boolean operation, which changes a and consumes b. If
            // the union fails or yields a bad body, both records are restored from them.
            var copyA = (Solid3d)a.Clone();
            var copyB = (Solid3d)b.Clone();
            try
            {
                // Lumps are counted before the union. A result with fewer lumps than the sum shows
                // that at least two parts really fused.
                lumpsA = Lumps(a);
                lumpsB = Lumps(b);
                a.BooleanOperation(BooleanOperationType.BoolUnite, b);
            }
            catch (System.Exception)
            {
                Trace?.Invoke($"  объединение {ba.Code} {ba.Side} не удалось — части восстановлены");
                ReplaceWith(ba, copyA, ms, tr);
                ReplaceWith(bb, copyB, ms, tr);
                return false;
            }
            // The measure of the united body is stale, so FinishAll recomputes it.
            ba.Measure = double.NaN;
            if (!Sound(a))
            {
                Trace?.Invoke($"  объединение {ba.Code} {ba.Side} дало неисправное тело — части остаются раздельными");
                ReplaceWith(ba, copyA, ms, tr);
                ReplaceWith(bb, copyB, ms, tr);
                return false;
            }
            // Both clones stay out of the database and are disposed once the union is accepted.
            copyA.Dispose();
            copyB.Dispose();
            // The union fused parts, for example 1 + 1 lumps giving 1. Body b is absorbed, erased
            // and dropped from the group.
            if (Lumps(a) < lumpsA + lumpsB)
            {
                b.Erase();
                return true;
            }

            // тела не слились: части разносятся обратно по отдельным телам
            Solid3d[] parts;
            // The union only glued separate lumps together. SeparateBody splits off the other
            // lumps, and each one becomes a database solid that copies b's general properties and
            // property sets.
            try { parts = a.SeparateBody(); }
            catch (System.Exception) { parts = new Solid3d[0]; }
            var first = true;
            foreach (var p in parts)
            {
                p.SetPropertiesFrom(b);
                ms.AppendEntity(p);
                tr.AddNewlyCreatedDBObject(p, true);
                CopyPropertySets(b, p, tr);
                // The first split-off part takes over b's record. Any further parts become new
                // records with the same segment, region, code and side, which the caller adds to
                // built.
                if (first)
                {
                    bb.E = p;
                    bb.Measure = double.NaN;
                    first = false;
                }
                else extra.Add(new Built { E = p, Seg = bb.Seg, Region = bb.Region, Code = bb.Code, Side = bb.Side, Solid = true });
            }
            b.Erase();
            // When nothing was split off, the united body stays with the first record; the second
            // keeps its erased body and is dropped from the group.
            return first;
        }

        /// <summary>
        /// Swaps a record's entity for the restored clone. The clone is appended with the old
        /// entity's properties and property sets, the old one is erased if still live, and the
        /// measure is reset.
        /// </summary>
        private static void ReplaceWith(Built bt, Solid3d copy, BlockTableRecord ms, Transaction tr)
        {
            var old = bt.E;
            copy.SetPropertiesFrom(old);
            ms.AppendEntity(copy);
            tr.AddNewlyCreatedDBObject(copy, true);
            CopyPropertySets(old, copy, tr);
            if (!old.IsErased) old.Erase();
            bt.E = copy;
            bt.Measure = double.NaN;
        }

        /// <summary>
        /// Faceting settings used only by Sound to test whether a solid can be meshed.
        /// </summary>
        private static readonly MeshFaceterData SoundFaceter = new MeshFaceterData
        {
            FaceterMeshType = 2,
            FaceterDevSurface = 0.05
        };

        /// <summary>
        /// Timers and counters for the own-geometry path. Run never resets them, so they accumulate
        /// over jobs and over runs.
        /// </summary>
        internal static OwnStats Stats = new OwnStats();
        internal sealed class OwnStats
        {
            public readonly Stopwatch TSections = new Stopwatch(), TMesh = new Stopwatch(), TLoft = new Stopwatch(),
                                      TMerge = new Stopwatch(), TFinish = new Stopwatch(), TLinks = new Stopwatch(),
                                      TVolume = new Stopwatch();
            public int Chains, MeshFails, OpenShapes, TopologyBreaks, Missing, Lofts, NoOptimize,
                       Batched, BatchMismatch, SectionsDropped, ShapeEdgeLinks, FarBreaks, FirstFixed, Spikes, Unsound;
            public string Times => $"сечения {TSections.Elapsed.TotalSeconds:0.0} с, сетка→тело {TMesh.Elapsed.TotalSeconds:0.0} с, лофт {TLoft.Elapsed.TotalSeconds:0.0} с, "
                                   + $"объёмы {TVolume.Elapsed.TotalSeconds:0.0} с, связи {TLinks.Elapsed.TotalSeconds:0.0} с, объединение {TMerge.Elapsed.TotalSeconds:0.0} с, свойства {TFinish.Elapsed.TotalSeconds:0.0} с";
        }

        internal static bool Optimize = true;             // оптимизация при ConvertToSolid
        internal static bool Batch = false;               // все цепочки кода — одной сеткой
        internal static bool CheckSound;                  // проверять тела из сетки
        internal static bool SkipShapeEdges = true;       // связи по рёбрам фигур не извлекаются
        internal static double MaxShift = 3.0;            // сдвиг сечения, м, после которого цепочка рвётся
        internal static double SimplifyTol = 0.0005;      // прореживание сечений, м; 0 — без прореживания
        /// <summary>
        /// ACI colour numbers for new code layers. Layer picks one from a hash of the layer name.
        /// </summary>
        private static readonly short[] Palette = { 1, 2, 3, 4, 5, 6, 30, 40, 50, 70, 90, 110, 130, 150, 170, 190, 210, 230, 8, 9 };

        /// <summary>
        /// Set to false the first time reading CalculatedPoint.XYZ throws MissingMemberException.
        /// From then on World always uses the station/offset/elevation conversion.
        /// </summary>
        private static bool _xyzOk = true;

        /// <summary>
        /// Solid volume per region index and code, summed by BuildPart. Nothing in this class
        /// clears it.
        /// </summary>
        internal static SortedDictionary<(int, string), double> RegionVolumes = new SortedDictionary<(int, string), double>();
        /// <summary>
        /// Limits the detailed point dumps of failed mesh intervals to four.
        /// </summary>
        private static int DumpLeft = 4;

        /// <summary>
        /// One cross-section contour. W holds world points and P the same points as (offset,
        /// elevation) to the baseline, both in matching order. Side holds the left or right label
        /// from SideName.
        /// </summary>
        private sealed class Sec
        {
            public Point3d[] W;
            public Point2d[] P;
            public string Side;
        }

        private static List<Sec> Simplify(List<Sec> chain)
        {
            // Skipped when the tolerance is off or the chain has fewer than 3 sections. The first
            // and last sections are always kept.
            if (SimplifyTol <= 0 || chain.Count < 3) return chain;
            var keep = new List<Sec>(chain.Count) { chain[0] };
            var start = 0;
            // Greedy thinning: the span from start grows while every intermediate section fits the
            // interpolation. When section c breaks the span, c−1 is kept and becomes the new
            // start. Five sections on one straight line keep only the first and last.
            for (var c = 2; c < chain.Count; c++)
            {
                if (Spans(chain, start, c)) continue;
                keep.Add(chain[c - 1]);
                start = c - 1;
            }
            keep.Add(chain[chain.Count - 1]);
            if (keep.Count < chain.Count) Stats.SectionsDropped += chain.Count - keep.Count;
            return keep;
        }

        /// <summary>Промежуточные сечения лежат в пределах SimplifyTol от линейной интерполяции
        /// между крайними (по длине пути первой точки).</summary>
        private static bool Spans(List<Sec> c, int start, int end)
        {
            var st = c[start];
            var en = c[end];
            var cum = 0.0;
            // Interpolation uses the cumulative path length of each section's first point between
            // the span ends, not the station.
            var at = new double[end - start + 1];
            for (var i = start + 1; i <= end; i++)
            {
                cum += c[i].W[0].DistanceTo(c[i - 1].W[0]);
                at[i - start] = cum;
            }
            // If the first point does not move across the span, no fraction can be computed and
            // nothing is dropped.
            if (cum < 1e-9) return false;
            for (var i = start + 1; i < end; i++)
            {
                var t = at[i - start] / cum;
                var mid = c[i];
                for (var v = 0; v < mid.W.Length; v++)
                    if ((st.W[v] + (en.W[v] - st.W[v]) * t).DistanceTo(mid.W[v]) > SimplifyTol) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds solids for one chain. The whole chain is tried first as one welded mesh, then
        /// each interval as its own mesh, and finally as a ruled loft. Intervals where all attempts
        /// fail are only counted and traced.
        /// </summary>
        private static List<Solid3d> ChainSolids(List<Sec> chain, string code, double a, double b)
        {
            var result = new List<Solid3d>();
            var tube = TubeSolid(chain);
            if (tube != null) { result.Add(tube); return result; }

            for (var i = 0; i + 1 < chain.Count; i++)
            {
                var s = TubeSolid(new List<Sec> { chain[i], chain[i + 1] });
                if (s == null)
                {
                    Stats.TLoft.Start();
                    s = Loft(chain[i], chain[i + 1]);
                    Stats.TLoft.Stop();
                }
                if (s != null) result.Add(s);
                else
                {
                    Stats.MeshFails++;
                    Trace?.Invoke($"  сбой сетки: {code} {chain[0].Side}, {Stations.Range(a, b)}, интервал {i}, точек {chain[i].W.Length}");
                    // Point dumps are written only while tracing, only for two particular code
                    // names, only below 400 failures and while DumpLeft is positive.
                    if (Trace != null && (code == "Слой_1" || code == "Подушка") && Stats.MeshFails < 400 && DumpLeft-- > 0)
                        foreach (var s2 in new[] { chain[i], chain[i + 1] })
                            Trace.Invoke("    " + string.Join(" | ", s2.W.Select((w, k) => $"({w.X:0.###},{w.Y:0.###},{w.Z:0.###}; см {s2.P[k].X:0.###}, отм {s2.P[k].Y:0.###})")));
                }
            }
            return result;
        }

        /// <summary>
        /// Assigns a solid to the side of whichever section's vertex average lies closest to its
        /// centroid. If the centroid cannot be read, the side of the first section of the first
        /// chain is used.
        /// </summary>
        private static string NearestSide(Solid3d s, List<List<Sec>> chains)
        {
            Point3d c;
            try { c = s.MassProperties.Centroid; }
            catch (System.Exception) { return chains[0][0].Side; }
            var best = chains[0][0].Side;
            var bd = double.MaxValue;
            foreach (var ch in chains)
                foreach (var sec in ch)
                {
                    double sx = 0, sy = 0, sz = 0;
                    foreach (var w in sec.W) { sx += w.X; sy += w.Y; sz += w.Z; }
                    var n = sec.W.Length;
                    var d = c.DistanceTo(new Point3d(sx / n, sy / n, sz / n));
                    if (d < bd) { bd = d; best = sec.Side; }
                }
            return best;
        }

        /// <summary>Пикет совпадает с сечением с допуском Tol; иначе — сечение слева и доля до следующего.</summary>
        private static (int Index, double T) Locate(double[] sts, double s)
        {
            // Stations are matched within Tol before interpolating. With sts [0, 10, 20], s=10
            // gives (1, 0) and s=15 gives (1, 0.5).
            for (var i = 0; i < sts.Length; i++)
                if (Math.Abs(sts[i] - s) <= Tol) return (i, 0);
            for (var i = 0; i + 1 < sts.Length; i++)
                if (s > sts[i] && s < sts[i + 1]) return (i, (s - sts[i]) / (sts[i + 1] - sts[i]));
            // A station outside the list clamps to the first or last section with no
            // interpolation.
            return (s <= sts[0] ? 0 : sts.Length - 1, 0);
        }

        /// <param name="where">Каждой отметке участка — опорная станция и доля до следующей.</param>
        private static List<List<Sec>> Chains((int Side, int Index, string Code) key, List<(int Index, double T)> where,
                                              Func<int, StationSecs> at, bool shape)
        {
            // Follows one shape or link key through the located stations and splits it into chains
            // of consecutive sections whose points correspond one to one. Only chains of at least
            // two sections are kept.
            var res = new List<List<Sec>>();
            var cur = new List<Sec>();
            // A chain needs two sections to enclose volume or area, so a single leftover section
            // is discarded.
            void Flush()
            {
                if (cur.Count >= 2) res.Add(cur);
                cur = new List<Sec>();
            }
            foreach (var (k, t) in where)
            {
                var s0 = Get(at(k), key, shape);
                // Between stations, the section is interpolated with the next one. Closed shapes
                // are first rotated to match, and differing point counts are resampled to a common
                // set. At t=0.25 each point moves a quarter of the way.
                if (t > 0)
                {
                    var s1 = Get(at(k + 1), key, shape);
                    if (s0 != null && s1 != null)
                        if (s0.W.Length == s1.W.Length)
                            s0 = Lerp(s0, shape ? Align(s0, s1) : s1, t);
                        else
                        {
                            var (a, b) = Resample(s0, s1, shape);
                            s0 = Lerp(a, b, t);
                        }
                    else s0 = null;
                }
                // A key absent at a station ends the current chain. It counts as missing only if a
                // chain had already started.
                if (s0 == null)
                {
                    if (cur.Count > 0) { Stats.Missing++; Trace?.Invoke($"  пропуск: {key.Code} #{key.Index}, остановка {k}+{t:0.##}"); }
                    Flush();
                    continue;
                }
                if (cur.Count > 0)
                {
                    var prev = cur[cur.Count - 1];
                    // The point count changed. The current chain is closed, a two-section bridge
                    // of resampled prev and s0 is added so the solids still meet, and a new chain
                    // starts at s0.
                    if (s0.W.Length != prev.W.Length)
                    {
                        // число точек изменилось: переход строится отдельной парой пересэмплированных сечений
                        Stats.TopologyBreaks++;
                        var (a, b) = Resample(prev, s0, shape);
                        Flush();
                        if (a != null) res.Add(new List<Sec> { a, b });
                        cur.Add(s0);
                        continue;
                    }
                    if (shape) s0 = Align(prev, s0);   // начало обхода могло сместиться
                    // A mean offset/elevation move larger than MaxShift means a different figure
                    // now carries this key. The chain is broken instead of lofting across the
                    // jump.
                    var d = Shift(prev, s0);
                    if (d > MaxShift)
                    {
                        Stats.FarBreaks++;
                        Trace?.Invoke($"  разные фигуры: {key.Code}, сдвиг {d:0.##} м");
                        Flush();
                        cur.Add(s0);
                        continue;
                    }
                }
                cur.Add(s0);
            }
            Flush();
            Stats.Chains += res.Count;
            return res;
        }

        /// <summary>Оба сечения приводятся к общей параметризации по длине контура:
        /// узлы обоих сечений объединяются, у каждого сечения контур остаётся целым.</summary>
        private static (Sec, Sec) Resample(Sec a, Sec b, bool closed)
        {
            // For closed contours, b is rotated so that its start is the vertex nearest a's start
            // before both are parametrised.
            if (closed)
            {
                var best = 0;
                var bd = double.MaxValue;
                for (var j = 0; j < b.P.Length; j++)
                {
                    var d = (b.P[j] - a.P[0]).LengthSqrd;
                    if (d < bd) { bd = d; best = j; }
                }
                if (best != 0)
                {
                    var n = b.W.Length;
                    b = new Sec
                    {
                        W = Enumerable.Range(0, n).Select(i => b.W[(i + best) % n]).ToArray(),
                        P = Enumerable.Range(0, n).Select(i => b.P[(i + best) % n]).ToArray(),
                        Side = b.Side
                    };
                }
            }
            // Normalised arc-length parameters. A contour of zero length makes the resample fail
            // with (null, null).
            var ta = Params(a.P, closed);
            var tb = Params(b.P, closed);
            if (ta == null || tb == null) return (null, null);
            // Both parameter sets are merged and sorted, and values closer than 1e-9 are
            // collapsed. Sampling both contours at this list gives them equal point counts while
            // keeping every original vertex.
            var all = ta.Concat(tb).OrderBy(t => t).ToList();
            var uniq = new List<double>();
            foreach (var v in all)
                if (uniq.Count == 0 || v - uniq[uniq.Count - 1] > 1e-9) uniq.Add(v);
            // On a closed contour a parameter at 1 is the start point again, so it is dropped.
            if (closed && uniq.Count > 0 && 1 - uniq[uniq.Count - 1] < 1e-9) uniq.RemoveAt(uniq.Count - 1);
            return (Sample(a, ta, uniq, closed), Sample(b, tb, uniq, closed));
        }

        /// <summary>
        /// Cumulative edge length divided by the total, including the closing edge when closed. A
        /// closed unit square gives 0, 0.25, 0.5 and 0.75. An open line with edges 1 and 3 gives 0,
        /// 0.25 and 1.
        /// </summary>
        private static double[] Params(Point2d[] p, bool closed)
        {
            var n = p.Length;
            var t = new double[n];
            var run = 0.0;
            for (var i = 1; i < n; i++) { run += (p[i] - p[i - 1]).Length; t[i] = run; }
            var full = closed ? run + (p[0] - p[n - 1]).Length : run;
            return full < 1e-9 ? null : t.Select(l => l / full).ToArray();
        }

        private static Sec Sample(Sec s, double[] t, List<double> u, bool closed)
        {
            var n = s.W.Length;
            var w = new Point3d[u.Count];
            var p = new Point2d[u.Count];
            var j = 0;
            // u is sorted, so j only moves forward. Each sample interpolates between vertex j and
            // the next, wrapping to vertex 0 on a closed contour. For a unit square, q=0.875 gives
            // j=3, j2=0 and h=0.5, the midpoint of the closing edge.
            for (var i = 0; i < u.Count; i++)
            {
                var q = u[i];
                while (j + 1 < n && t[j + 1] <= q) j++;
                var j2 = j + 1 < n ? j + 1 : (closed ? 0 : j);
                var a = t[j];
                var b = j + 1 < n ? t[j + 1] : 1.0;
                var h = b - a > 1e-12 ? (q - a) / (b - a) : 0;
                w[i] = s.W[j] + (s.W[j2] - s.W[j]) * h;
                p[i] = s.P[j] + (s.P[j2] - s.P[j]) * h;
            }
            return new Sec { W = w, P = p, Side = s.Side };
        }

        /// <summary>
        /// Returns null when the key is absent at that station, which Chains treats as a gap.
        /// </summary>
        private static Sec Get(StationSecs ss, (int, int, string) key, bool shape)
        {
            return (shape ? ss.Shapes : ss.Links).TryGetValue(key, out var s) ? s : null;
        }

        private static Sec Lerp(Sec a, Sec b, double t)
        {
            // Assumes both sections have the same count and corresponding vertices. Chains ensures
            // this by aligning or resampling first.
            var n = a.W.Length;
            var w = new Point3d[n];
            var p = new Point2d[n];
            for (var i = 0; i < n; i++)
            {
                w[i] = a.W[i] + (b.W[i] - a.W[i]) * t;
                p[i] = a.P[i] + (b.P[i] - a.P[i]) * t;
            }
            return new Sec { W = w, P = p, Side = a.Side };
        }

        /// <summary>Первое сечение области сверяется со вторым: сечения, что расходятся с ним,
        /// переносятся в плоскость первого сечения по его локальной системе координат.</summary>
        private static StationSecs FixFirst(StationSecs s0, StationSecs s1)
        {
            // The frame is derived from the first section of s0 that is at least 0.5 wide in
            // offset. Without one, s0 is returned unchanged.
            var f = Frame(s0);
            if (f == null) return s0;
            var fixd = new StationSecs();
            // The keys of the result are those of the second station. A first-station section is
            // kept if it has the same point count and lies within 0.5 mean shift of the
            // second-station section. Otherwise the second station's offsets and elevations are
            // mapped into the first station's frame.
            foreach (var kv in s1.Shapes)
                fixd.Shapes[kv.Key] = s0.Shapes.TryGetValue(kv.Key, out var h) && h.W.Length == kv.Value.W.Length
                                      && Shift(Align(kv.Value, h), kv.Value) < 0.5 ? h : Map(kv.Value, f.Value);
            foreach (var kv in s1.Links)
                fixd.Links[kv.Key] = s0.Links.TryGetValue(kv.Key, out var h) && h.W.Length == kv.Value.W.Length
                                     && Shift(h, kv.Value) < 0.5 ? h : Map(kv.Value, f.Value);
            Stats.FirstFixed++;
            return fixd;
        }

        /// <summary>
        /// Fits a linear map from offset to world XY and from elevation to world Z. With offset −2
        /// at (100, 50, 101), elevation 1, and offset 3 at (105, 50), the map is CX=1, CY=0,
        /// OX=102, OY=50, OZ=100.
        /// </summary>
        private static (double OX, double OY, double CX, double CY, double OZ)? Frame(StationSecs s)
        {
            foreach (var sec in s.Shapes.Values.Concat(s.Links.Values))
            {
                var a = 0;
                var b = 0;
                for (var i = 1; i < sec.P.Length; i++)
                {
                    if (sec.P[i].X < sec.P[a].X) a = i;
                    if (sec.P[i].X > sec.P[b].X) b = i;
                }
                var dx = sec.P[b].X - sec.P[a].X;
                if (dx < 0.5) continue;
                var cx = (sec.W[b].X - sec.W[a].X) / dx;
                var cy = (sec.W[b].Y - sec.W[a].Y) / dx;
                return (sec.W[a].X - cx * sec.P[a].X, sec.W[a].Y - cy * sec.P[a].X, cx, cy,
                        sec.W[a].Z - sec.P[a].Y);
            }
            return null;
        }

        /// <summary>
        /// Keeps the offset/elevation points and recomputes only the world points through the
        /// frame.
        /// </summary>
        private static Sec Map(Sec s, (double OX, double OY, double CX, double CY, double OZ) f)
        {
            return new Sec
            {
                P = s.P,
                W = s.P.Select(p => new Point3d(f.OX + f.CX * p.X, f.OY + f.CY * p.X, f.OZ + p.Y)).ToArray(),
                Side = s.Side
            };
        }

        private static double Shift(Sec a, Sec b)
        {
            // Mean 2D distance between corresponding points. Sections with different counts report
            // 0.
            if (a.P.Length != b.P.Length) return 0;
            var m = 0.0;
            for (var i = 0; i < a.P.Length; i++) m += (a.P[i] - b.P[i]).Length;
            return m / a.P.Length;
        }

        /// <summary>Начало обхода второго кольца сдвигается так, чтобы его точки ближе всего
        /// легли на точки первого; направление обхода не меняется.</summary>
        private static Sec Align(Sec a, Sec b)
        {
            var n = b.W.Length;
            if (n != a.W.Length || n < 3) return b;
            var best = 0;
            var bd = double.MaxValue;
            // Every rotation is tried. The inner sum stops as soon as it exceeds the best found,
            // which keeps the n² search short for sections that match well.
            for (var off = 0; off < n; off++)
            {
                var d = 0.0;
                for (var i = 0; i < n && d < bd; i++) d += (a.P[i] - b.P[(i + off) % n]).LengthSqrd;
                if (d < bd) { bd = d; best = off; }
            }
            if (best == 0) return b;
            var w = new Point3d[n];
            var p = new Point2d[n];
            for (var i = 0; i < n; i++) { w[i] = b.W[(i + best) % n]; p[i] = b.P[(i + best) % n]; }
            return new Sec { W = w, P = p, Side = b.Side };
        }

        // ------------------------------------------------------------------
        //  Замкнутый контур фигуры из точек сборки
        // ------------------------------------------------------------------

        private static Point3d World(CalculatedPoint q)
        {
            // The API's XYZ is preferred unless ForceSoe is set. A MissingMemberException from it
            // switches to the fallback for the rest of the session.
            if (_xyzOk && !ForceSoe)
            {
                try { return Xyz(q); }
                catch (MissingMemberException) { _xyzOk = false; }
            }
            // Fallback conversion: the plan point is taken at station p.X and offset p.Y on the
            // alignment. Elevation is the profile elevation at the station plus p.Z, or p.Z alone
            // when there is no profile.
            var p = q.StationOffsetElevationToBaseline;
            if (_al == null) throw new UserException("Базовая линия коридора без трассы: в этой версии Civil 3D её тела строить не по чему.");
            double x = 0, y = 0;
            _al.PointLocation(p.X, p.Y, ref x, ref y);
            return new Point3d(x, y, (_prof != null ? _prof.ElevationAt(p.X) : 0) + p.Z);
        }

        /// <summary>
        /// NoInlining keeps the XYZ member reference inside its own method. A missing member then
        /// throws when Xyz is compiled, inside World's try, rather than when World itself is
        /// compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Point3d Xyz(CalculatedPoint q) => q.XYZ;

        /// <summary>
        /// Sections of one assembly station keyed by (side, index within side and code, code).
        /// Shapes and links are kept apart because their keys can collide.
        /// </summary>
        private sealed class StationSecs
        {
            public readonly Dictionary<(int, int, string), Sec> Shapes = new Dictionary<(int, int, string), Sec>();
            public readonly Dictionary<(int, int, string), Sec> Links = new Dictionary<(int, int, string), Sec>();
        }

        private static StationSecs Sections(AppliedAssembly aa, HashSet<string> shapeCodes, HashSet<string> linkCodes)
        {
            var ss = new StationSecs();
            AppliedSubassemblyCollection sas;
            // An assembly whose subassemblies cannot be read yields an empty station, so every
            // chain through it is broken.
            try { sas = aa.GetAppliedSubassemblies(); }
            catch (System.Exception) { return ss; }

            var shapeList = new List<(int Side, string Code, Sec Sec, double Min, double Max)>();
            var linkList = new List<(int Side, string Code, Sec Sec, double Min, double Max)>();

            foreach (AppliedSubassembly sa in sas)
            {
                if (shapeCodes.Count > 0)
                    foreach (CalculatedShape sh in sa.Shapes)
                    {
                        // A shape is taken under the first of its corridor codes that is
                        // requested. Shapes whose contour cannot be closed are only counted.
                        var code = ((CalculatedSubentity)sh).CorridorCodes.Cast<string>().FirstOrDefault(shapeCodes.Contains);
                        if (code == null) continue;
                        var loop = Loop(sh);
                        if (loop == null) Stats.OpenShapes++;
                        else shapeList.Add(Tagged(code, loop));
                    }

                if (linkCodes.Count > 0)
                {
                    // Endpoint keys of every link that bounds a shape. Links with the same
                    // endpoints are not extracted separately when SkipShapeEdges is on.
                    var shapeEdges = new HashSet<(long, long, long, long)>();
                    if (SkipShapeEdges)
                        foreach (CalculatedShape sh in sa.Shapes)
                            foreach (CalculatedLink l in sh.CalculatedLinks) shapeEdges.Add(EdgeKey(l));
                    foreach (CalculatedLink lk in sa.Links)
                    {
                        var code = ((CalculatedSubentity)lk).CorridorCodes.Cast<string>().FirstOrDefault(linkCodes.Contains);
                        if (code == null) continue;
                        // связь по ребру фигуры пропускается
                        if (SkipShapeEdges && shapeEdges.Contains(EdgeKey(lk))) { Stats.ShapeEdgeLinks++; continue; }
                        var pts = lk.CalculatedPoints.Cast<CalculatedPoint>().ToList();
                        if (pts.Count < 2) continue;
                        var world = pts.Select(World).ToArray();
                        var xy = pts.Select(q => { var l = q.StationOffsetElevationToBaseline; return new Point2d(l.Y, l.Z); }).ToArray();
                        // Each link is oriented so that it starts at its end nearer the baseline.
                        // The same link then has the same point order at every station, and
                        // ribbons do not twist.
                        if (Math.Abs(xy[0].X) > Math.Abs(xy[xy.Length - 1].X)) { Array.Reverse(world); Array.Reverse(xy); }
                        linkList.Add(Tagged(code, new Sec { W = world, P = xy, Side = SideName(xy) }));
                    }
                }
            }

            // Within one side and code, sections are numbered by distance from the baseline and
            // then by elevation, using the sort values from Tagged.
            foreach (var group in shapeList.GroupBy(q => (q.Side, q.Code)))
            {
                var i = 0;
                foreach (var s in group.OrderBy(q => q.Min).ThenBy(q => q.Max))
                    ss.Shapes[(s.Side, i++, s.Code)] = s.Sec;
            }
            foreach (var group in linkList.GroupBy(q => (q.Side, q.Code)))
            {
                var i = 0;
                foreach (var s in group.OrderBy(q => q.Min).ThenBy(q => q.Max))
                    ss.Links[(s.Side, i++, s.Code)] = s.Sec;
            }
            return ss;
        }

        private static (int Side, string Code, Sec Sec, double Min, double Max) Tagged(string code, Sec s)
        {
            var cx = s.P.Average(q => q.X);
            var cy = s.P.Average(q => q.Y);
            // Side 0 is left of the baseline and 1 is right. Sections of one side and code are
            // numbered by distance from the baseline and then by elevation, both rounded to the
            // millimetre. Keys therefore match between stations as long as that order holds.
            return (cx < 0 ? 0 : 1, code, s, Math.Round(Math.Abs(cx), 3), Math.Round(cy, 3));
        }

        /// <summary>Ключ ребра по концевым точкам, не зависящий от направления.</summary>
        private static (long, long, long, long) EdgeKey(CalculatedLink lk)
        {
            var pts = lk.CalculatedPoints.Cast<CalculatedPoint>().ToList();
            var a = pts[0].StationOffsetElevationToBaseline;
            var b = pts[pts.Count - 1].StationOffsetElevationToBaseline;
            // Offsets and elevations are scaled by 1e4 and rounded. The two endpoints are ordered
            // lexicographically, so a link and its reverse give the same key.
            long k1 = (long)Math.Round(a.Y * 1e4), k2 = (long)Math.Round(a.Z * 1e4);
            long k3 = (long)Math.Round(b.Y * 1e4), k4 = (long)Math.Round(b.Z * 1e4);
            return k1 < k3 || (k1 == k3 && k2 <= k4) ? (k1, k2, k3, k4) : (k3, k4, k1, k2);
        }

        /// <summary>
        /// Mean offset below zero counts as left of the baseline and anything else as right,
        /// including a section centred exactly on it.
        /// </summary>
        private static string SideName(Point2d[] p) => p.Average(q => q.X) < 0 ? "Слева" : "Справа";

        private static Sec Loop(CalculatedShape sh)
        {
            var segs = new List<List<(Point3d W, Point2d P)>>();
            foreach (CalculatedLink l in sh.CalculatedLinks)
            {
                // Each link of the shape becomes a point list in world and offset/elevation
                // coordinates. Links with fewer than two points are ignored.
                var pts = l.CalculatedPoints.Cast<CalculatedPoint>()
                    .Select(q => (World(q), new Point2d(q.StationOffsetElevationToBaseline.Y, q.StationOffsetElevationToBaseline.Z))).ToList();
                if (pts.Count >= 2) segs.Add(pts);
            }
            if (segs.Count == 0) return null;

            // Assembly in stored link order is tried first. The greedy search covers links listed
            // out of order.
            var loop = Ordered(segs) ?? Greedy(segs);
            if (loop == null) return null;
            loop = Clean(loop);
            if (loop.Count < 3) return null;

            // Twice the signed area of the contour in the offset/elevation plane by the shoelace
            // formula. Its sign gives the winding.
            double area = 0;
            for (var i = 0; i < loop.Count; i++)
            {
                var p = loop[i].P;
                var q = loop[(i + 1) % loop.Count].P;
                area += p.X * q.Y - q.X * p.Y;
            }
            if (Math.Abs(area) < 1e-10) return null;              // вырожденный контур
            if (area < 0) loop.Reverse();                         // всегда против часовой
            var pp = loop.Select(q => q.P).ToArray();
            return new Sec { W = loop.Select(q => q.W).ToArray(), P = pp, Side = SideName(pp) };
        }

        /// <summary>
        /// Componentwise comparison within Tol in offset and elevation only.
        /// </summary>
        private static bool Near(Point2d u, Point2d v) => Math.Abs(u.X - v.X) <= Tol && Math.Abs(u.Y - v.Y) <= Tol;

        private static List<(Point3d W, Point2d P)> Ordered(List<List<(Point3d W, Point2d P)>> segs)
        {
            // The first link is reversed when its end touches neither end of the second link, so
            // the walk starts in the direction that continues.
            var first = segs[0];
            if (segs.Count > 1 && !Near(first[first.Count - 1].P, segs[1][0].P) && !Near(first[first.Count - 1].P, segs[1][segs[1].Count - 1].P))
                first = first.AsEnumerable().Reverse().ToList();

            var loop = new List<(Point3d W, Point2d P)>(first);
            // Each following link must attach at the current end, reversed if needed. Any break
            // makes the ordered attempt fail with null.
            for (var i = 1; i < segs.Count; i++)
            {
                var s = segs[i];
                var end = loop[loop.Count - 1].P;
                if (Near(s[0].P, end)) loop.AddRange(s.Skip(1));
                else if (Near(s[s.Count - 1].P, end)) loop.AddRange(s.AsEnumerable().Reverse().Skip(1));
                else return null;
            }
            // The contour must close back on its first point with more than three points, and the
            // repeated closing point is removed. Links A–B, B–C and C–A give A, B, C.
            if (loop.Count > 3 && Near(loop[loop.Count - 1].P, loop[0].P)) loop.RemoveAt(loop.Count - 1);
            else return null;
            return loop;
        }

        private static List<(Point3d W, Point2d P)> Greedy(List<List<(Point3d W, Point2d P)>> segs)
        {
            // Starts from the first link as given and repeatedly attaches any unused link that
            // touches the open end, reversing it if needed. It stops when the contour closes or
            // nothing fits.
            var loop = new List<(Point3d W, Point2d P)>(segs[0]);
            var used = new bool[segs.Count];
            used[0] = true;
            for (var step = 0; step < segs.Count; step++)
            {
                if (loop.Count > 2 && Near(loop[loop.Count - 1].P, loop[0].P)) break;

                var end = loop[loop.Count - 1].P;
                int idx = -1;
                var rev = false;
                for (var i = 0; i < segs.Count && idx < 0; i++)
                {
                    if (used[i]) continue;
                    if (Near(segs[i][0].P, end)) { idx = i; }
                    else if (Near(segs[i][segs[i].Count - 1].P, end)) { idx = i; rev = true; }
                }
                if (idx < 0) break;
                used[idx] = true;
                var s = rev ? segs[idx].AsEnumerable().Reverse().ToList() : segs[idx];
                loop.AddRange(s.Skip(1));
            }
            // Only a closed contour of at least three distinct points is accepted, and its
            // repeated closing point is removed.
            if (loop.Count <= 3 || !Near(loop[loop.Count - 1].P, loop[0].P)) return null;
            loop.RemoveAt(loop.Count - 1);
            return loop;
        }

        private static List<(Point3d W, Point2d P)> Clean(List<(Point3d W, Point2d P)> loop)
        {
            var p = new List<(Point3d W, Point2d P)>(loop);
            var again = true;
            while (again && p.Count >= 3)
            {
                again = false;
                // The scan restarts after every removal. It removes points equal to their
                // predecessor, and spike points where the path comes in and goes straight back.
                // Collinear points that continue forward are kept.
                for (var i = 0; i < p.Count && p.Count >= 3; i++)
                {
                    var a = p[(i + p.Count - 1) % p.Count].P;
                    var b = p[i].P;
                    var c = p[(i + 1) % p.Count].P;
                    if (Near(a, b)) { p.RemoveAt(i); again = true; break; }

                    var u = b - a;
                    var v = c - b;
                    var cross = u.X * v.Y - u.Y * v.X;
                    var len = u.Length * v.Length;
                    if (len > 0 && Math.Abs(cross) <= 1e-9 * Math.Max(1, len) && u.DotProduct(v) < 0)
                    { p.RemoveAt(i); Stats.Spikes++; again = true; break; }
                }
            }
            return p;
        }

        /// <summary>
        /// The chain is thinned before meshing. Returns null when the mesh has no faces or cannot
        /// be converted to a solid.
        /// </summary>
        private static Solid3d TubeSolid(List<Sec> chain)
        {
            var mb = new MeshBuilder();
            mb.AddTube(Simplify(chain));
            return mb.ToSolid();
        }

        /// <summary>Боковая поверхность между соседними сечениями четырёхугольниками и колпаки на концах.</summary>
        private static void AddTubeTo(MeshBuilder mb, List<Sec> chain)
        {
            var n = chain[0].W.Length;
            for (var c = 0; c + 1 < chain.Count; c++)
            {
                var a = chain[c];
                var b = chain[c + 1];
                // One quad per ring edge, including the closing edge from the last point back to
                // the first. Shared vertices are welded through V, so neighbouring faces close the
                // tube.
                for (var i = 0; i < n; i++)
                {
                    var j = (i + 1) % n;
                    var v0 = mb.V(a.W[i]);
                    var v1 = mb.V(a.W[j]);
                    var v2 = mb.V(b.W[j]);
                    var v3 = mb.V(b.W[i]);
                    mb.Quad(v0, v3, v2, v1);
                }
            }
            // The start cap uses reversed winding relative to the end cap, so the two caps close
            // the tube from opposite ends.
            mb.Cap(chain[0], false);
            mb.Cap(chain[chain.Count - 1], true);
        }

        /// <summary>Линейчатый лофт между двумя сечениями, развёрнутыми в вертикальные плоскости.</summary>
        private static Solid3d Loft(Sec a, Sec b)
        {
            Polyline Pl(Sec s)
            {
                // The lowest- and highest-offset points define the horizontal direction of the
                // section's vertical plane.
                int lo = 0, hi = 0;
                for (var i = 1; i < s.P.Length; i++)
                {
                    if (s.P[i].X < s.P[lo].X) lo = i;
                    if (s.P[i].X > s.P[hi].X) hi = i;
                }
                var origin = new Point3d(s.W[lo].X, s.W[lo].Y, 0);
                var dir = new Vector3d(s.W[hi].X - origin.X, s.W[hi].Y - origin.Y, 0);
                if (dir.Length < Tol) return null;
                dir = dir.GetNormal();

                var pl = new Polyline();
                Point2d? prev = null, first = null;
                foreach (var w in s.W)
                {
                    // Each point becomes (distance along that direction, world Z). Consecutive
                    // points closer than Tol are skipped, so the polyline has no zero-length
                    // edges.
                    var p = new Point2d((w.X - origin.X) * dir.X + (w.Y - origin.Y) * dir.Y, w.Z);
                    if (prev.HasValue && (p - prev.Value).Length <= Tol) continue;
                    pl.AddVertexAt(pl.NumberOfVertices, p, 0, 0, 0);
                    prev = p;
                    if (!first.HasValue) first = p;
                }
                if (pl.NumberOfVertices > 1 && (pl.GetPoint2dAt(pl.NumberOfVertices - 1) - first.Value).Length <= Tol)
                    pl.RemoveVertexAt(pl.NumberOfVertices - 1);
                // A profile with fewer than three vertices cannot be lofted. It is disposed and
                // null is returned.
                if (pl.NumberOfVertices < 3) { pl.Dispose(); return null; }
                pl.Closed = true;
                // Moves the polyline from the XY plane into the vertical plane through origin,
                // with X along dir, Y along world Z and the normal dir×Z.
                pl.TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                                                              origin, dir, Vector3d.ZAxis, dir.CrossProduct(Vector3d.ZAxis)));
                return pl;
            }

            var pa = Pl(a);
            var pb = Pl(b);
            if (pa == null || pb == null)
            {
                pa?.Dispose();
                pb?.Dispose();
                return null;
            }
            Solid3d solid = null;
            try
            {
                solid = new Solid3d();
                // A ruled loft connects the two profiles with straight lines, matching the
                // straight-sided faces of the mesh tubes.
                var opts = new LoftOptionsBuilder { Ruled = true }.ToLoftOptions();
                solid.CreateLoftedSolid(new Entity[] { pa, pb }, new Entity[0], null, opts);
                if (!Sound(solid))
                {
                    Trace?.Invoke("  лофт дал неисправное тело");
                    solid.Dispose();
                    return null;
                }
                Stats.Lofts++;
                return solid;
            }
            catch (System.Exception e)
            {
                solid?.Dispose();
                Trace?.Invoke("  лофт не построен: " + e.Message);
                return null;
            }
            finally
            {
                // Both profiles are temporary and never added to the database, so they are
                // disposed whatever the outcome.
                pa.Dispose();
                pb.Dispose();
            }
        }

        private sealed class MeshBuilder
        {
            /// <summary>
            /// Vertex welding table. Coordinates are rounded to 1e-6, so (1.0000004, 2, 3) and
            /// (1.0000001, 2, 3) share one vertex index.
            /// </summary>
            private readonly Dictionary<(long, long, long), int> _index = new Dictionary<(long, long, long), int>();
            private readonly Point3dCollection _v = new Point3dCollection();
            /// <summary>
            /// Face list in SubDMesh layout: the vertex count of each face, followed by its vertex
            /// indexes.
            /// </summary>
            private readonly List<int> _f = new List<int>();
            /// <summary>
            /// Sum of the areas of the faces actually added. It becomes the measure of link
            /// surfaces.
            /// </summary>
            public double Area;

            /// <summary>Новая оболочка: узлы прежних оболочек больше не переиспользуются.</summary>
            public void NewShell() => _index.Clear();

            public void AddTube(List<Sec> chain) => AddTubeTo(this, chain);
            public int V(Point3d p)
            {
                var key = ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));
                if (_index.TryGetValue(key, out var i)) return i;
                _index[key] = i = _v.Count;
                _v.Add(p);
                return i;
            }

            public void Quad(int a, int b, int c, int d)
            {
                // A quad with repeated vertices is split into triangles, and Tri drops whichever
                // of them is degenerate.
                if (a == b || b == c || c == d || d == a || a == c || b == d) { Tri(a, b, c); Tri(a, c, d); return; }
                // плоский выпуклый четырёхугольник остаётся одной гранью, иначе — два треугольника
                var u = _v[b] - _v[a];
                // Normal of triangle a-b-c. A length near zero means the first three points are
                // collinear.
                var n = u.CrossProduct(_v[c] - _v[a]);
                var l = n.Length;
                if (l <= 1e-10) { Tri(a, b, c); Tri(a, c, d); return; }
                u = _v[d] - _v[a];
                // If d lies off the a-b-c plane by more than 1e-7 relative to the normal, the quad
                // is split, since a single face must be planar.
                if (Math.Abs(u.DotProduct(n)) / l >= 1e-7) { Tri(a, b, c); Tri(a, c, d); return; }
                u = _v[c] - _v[a];
                var m = u.CrossProduct(_v[b] - _v[a]);
                // The quad stays a single face only if b and d lie on opposite sides of diagonal
                // a-c, that is, only if it is convex. Otherwise it is split.
                if (m.DotProduct(u.CrossProduct(_v[d] - _v[a])) >= 0) { Tri(a, b, c); Tri(a, c, d); return; }
                // The quad's area is the sum of triangles a-b-c and a-c-d.
                Area += l / 2 + (_v[c] - _v[a]).CrossProduct(_v[d] - _v[a]).Length / 2;
                _f.Add(4); _f.Add(a); _f.Add(b); _f.Add(c); _f.Add(d);
            }

            public void Tri(int a, int b, int c)
            {
                // Triangles with repeated vertices or with an area below 1e-10 add no face and no
                // area.
                if (a == b || b == c || a == c) return;
                var area = (_v[b] - _v[a]).CrossProduct(_v[c] - _v[a]).Length / 2;
                if (area < 1e-10) return;
                Area += area;
                _f.Add(3); _f.Add(a); _f.Add(b); _f.Add(c);
            }

            /// <summary>Лента связи между соседними сечениями: каждый четырёхугольник — два треугольника.</summary>
            public void AddRibbon(List<Sec> chain)
            {
                for (var c = 0; c + 1 < chain.Count; c++)
                {
                    var a = chain[c];
                    var b = chain[c + 1];
                    // Links are open polylines, so unlike tubes there is no closing edge from the
                    // last point back to the first.
                    for (var i = 0; i + 1 < a.W.Length; i++)
                    {
                        var v0 = V(a.W[i]);
                        var v1 = V(a.W[i + 1]);
                        var v2 = V(b.W[i + 1]);
                        var v3 = V(b.W[i]);
                        Tri(v0, v1, v2);
                        Tri(v0, v2, v3);
                    }
                }
            }

            public void Cap(Sec s, bool forward)
            {
                var idx = new List<int>();
                var xy = new List<Point2d>();
                for (var i = 0; i < s.W.Length; i++)
                {
                    var j = V(s.W[i]);
                    // Points that weld to the same vertex as the previous one are skipped, so the
                    // ear clipping gets no zero-length edges.
                    if (idx.Count > 0 && idx[idx.Count - 1] == j) continue;
                    idx.Add(j);
                    xy.Add(s.P[i]);
                }
                if (idx.Count > 1 && idx[0] == idx[idx.Count - 1]) { idx.RemoveAt(idx.Count - 1); xy.RemoveAt(xy.Count - 1); }

                // Triangulates in offset/elevation coordinates and maps each triangle back to
                // welded vertex indexes. forward chooses the winding.
                foreach (var (a, b, c) in Triangulation.EarClip(xy.Select(q => (q.X, q.Y)).ToList()))
                {
                    if (forward) Tri(idx[a], idx[b], idx[c]);
                    else Tri(idx[a], idx[c], idx[b]);
                }
            }

            public Solid3d ToSolid()
            {
                if (_f.Count == 0) return null;
                try
                {
                    Stats.TMesh.Start();
                    using (var m = new SubDMesh())
                    {
                        m.SetSubDMesh(_v, new Int32Collection(_f.ToArray()), 0);
                        try
                        {
                            // Conversion is tried with the Optimize setting first. Failing that,
                            // it is retried without optimisation, and if that also fails the first
                            // error is rethrown and reported as null.
                            var s = m.ConvertToSolid(false, Optimize);
                            if (CheckSound && !Sound(s)) { Stats.Unsound++; Trace?.Invoke("  тело из сетки неисправно"); }
                            return s;
                        }
                        catch (System.Exception first)
                        {
                            try { var raw = m.ConvertToSolid(false, false); Stats.NoOptimize++; return raw; }
                            catch (System.Exception) { throw first; }
                        }
                    }
                }
                catch (System.Exception e) { Trace?.Invoke("  сетка не превращается в тело: " + e.Message); return null; }
                finally { Stats.TMesh.Stop(); }
            }

            /// <summary>Сетка связей превращается в поверхность.</summary>
            public Surface ToSurface()
            {
                if (_f.Count == 0) return null;
                try
                {
                    using (var m = new SubDMesh())
                    {
                        m.SetSubDMesh(_v, new Int32Collection(_f.ToArray()), 0);
                        return m.ConvertToSurface(false, true);
                    }
                }
                catch (System.Exception e)
                {
                    Trace?.Invoke("  сетка не превращается в поверхность: " + e.Message);
                    return null;
                }
            }
        }

        /// <summary>Тело исправно, если из него строится сетка с гранями.</summary>
        internal static bool Sound(Solid3d s)
        {
            // A solid counts as sound when a mesh with at least one face can be built from it. Any
            // exception means not sound.
            try { return SubDMesh.GetObjectMesh(s, SoundFaceter).FaceArray.Count > 0; }
            catch (System.Exception) { return false; }
        }

        /// <summary>Число отдельных частей (комплексов) тела.</summary>
        private static int Lumps(Solid3d s)
        {
            // Each Brep complex is counted as one separate lump of the solid.
            using (var b = new Brep(s))
            {
                var n = 0;
                foreach (var cx in b.Complexes) n++;
                return n;
            }
        }

        private static double Volume(Solid3d s)
        {
            try { return Math.Abs(s.MassProperties.Volume); }
            catch (System.Exception) { return 0; }
        }

        /// <summary>
        /// Surfaces report their own area. Other entities sum the areas of their Brep faces, and
        /// failure gives 0, which makes Add discard the entity.
        /// </summary>
        private static double Area(Entity e)
        {
            try
            {
                if (e is Surface s) return s.GetArea();
                double sum = 0;
                using (var b = new Brep(e))
                    foreach (var f in b.Faces) sum += f.GetArea();
                return sum;
            }
            catch (System.Exception) { return 0; }
        }

        private static ObjectId Layer(Database db, Transaction tr, string name)
        {
            var t = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer is returned unchanged, keeping any colour set by the user. Only
            // new layers get a palette colour.
            if (t.Has(name)) return t[name];

            t.UpgradeOpen();
            int h = 0;
            // Java-style string hash with unchecked overflow, masked to a non-negative value and
            // taken modulo the palette length. For "AB", h = 65·31 + 66 = 2081, 2081 % 20 = 1, so
            // the colour is 2.
            foreach (var ch in name) h = unchecked(h * 31 + ch); // стабильный цвет для кода
            var lt = new LayerTableRecord
            {
                Name = name,
                Color = Color.FromColorIndex(ColorMethod.ByAci, Palette[(h & 0x7fffffff) % Palette.Length])
            };
            var id = t.Add(lt);
            tr.AddNewlyCreatedDBObject(lt, true);
            return id;
        }

        /// <summary>
        /// An xdata application name has to be registered in the database before xdata using it can
        /// be assigned, so this runs before any entity is finished.
        /// </summary>
        private static void EnsureApp(Database db, Transaction tr)
        {
            var t = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (t.Has(App)) return;
            t.UpgradeOpen();
            var r = new RegAppTableRecord { Name = App };
            t.Add(r);
            tr.AddNewlyCreatedDBObject(r, true);
        }

        private static int RemovePrevious(Database db, Transaction tr, List<string> handles)
        {
            var n = 0;
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                var e = tr.GetObject(id, OpenMode.ForRead);
                var xd = e.GetXDataForApplication(App);
                if (xd == null) continue;
                var vals = xd.AsArray();
                xd.Dispose();
                // Element 1 is the corridor handle written by Finish. Only output of the corridors
                // being extracted now is erased, and output of other corridors is left alone.
                if (vals.Length <= 1 || !handles.Contains(vals[1].Value as string)) continue;
                // Throwing on a locked layer leaves the transaction uncommitted, so none of the
                // earlier erasures in this call take effect.
                try { e.UpgradeOpen(); e.Erase(); n++; }
                catch (Autodesk.AutoCAD.Runtime.Exception ex) when (ex.ErrorStatus == ErrorStatus.OnLockedLayer)
                {
                    throw new UserException("Прежние тела коридора лежат на заблокированном слое — разблокируйте слои кодов и повторите.");
                }
            }
            return n;
        }

        // ------------------------------------------------------------------
        //  Своя геометрия: тела и поверхности по сечениям сборок коридора
        // ------------------------------------------------------------------

        internal static bool ForceSoe;

        /// <summary>
        /// Own-geometry path. Each region's assembly sections are read, lazily and cached, and
        /// turned into chains per segment part. Solids are built per part, link ribbons are
        /// gathered per segment, code and side, and everything is united and finished.
        /// </summary>
        private static void RunJobOwn(Job job, Database source, Database target, ExtractOptions o,
            ObjectId solidDef, ObjectId linkDef, ExtractResult res, Action<string> log, ProgressMeter pm)
        {
            Trace?.Invoke($"{job.CorridorName} | {job.BaselineName}: участков {job.Segments.Count}");
            if (job.Segments.Count == 0) return;
            var sameDb = ReferenceEquals(source, target);
            var built = new List<Built>();

            using (var str = source.TransactionManager.StartTransaction())
            using (var ttrW = sameDb ? null : target.TransactionManager.StartTransaction())
            {
                var ttr = ttrW ?? str;
                var corridor = (Corridor)str.GetObject(job.Corridor, OpenMode.ForRead);
                var bl = corridor.Baselines[job.Baseline];
                var regions = bl.BaselineRegions.Cast<BaselineRegion>().ToList();
                var ms = (BlockTableRecord)ttr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(target), OpenMode.ForWrite);
                // The shared alignment and profile are reset and reloaded for this baseline. A
                // failure leaves them null, and World then throws for any point that needs them.
                _al = null;
                _prof = null;
                try { var alId = AlignmentOf(bl); if (!alId.IsNull) _al = str.GetObject(alId, OpenMode.ForRead) as Alignment; } catch (System.Exception) { }
                try { var prId = ProfileOf(bl); if (!prId.IsNull) _prof = str.GetObject(prId, OpenMode.ForRead) as Profile; } catch (System.Exception) { }
                var shapeCodes = new HashSet<string>(o.Shapes ? Codes(corridor.GetShapeCodes()) : new string[0]);
                var linkCodes = new HashSet<string>(o.Links ? Codes(corridor.GetLinkCodes()) : new string[0]);
                // Link ribbons are collected across all regions, keyed by segment, code and side,
                // and turned into surfaces only after the last region.
                var linkMeshes = new Dictionary<(int, string, string), MeshBuilder>();

                for (var ri = 0; ri < regions.Count; ri++)
                {
                    if (HostApplicationServices.Current.UserBreak()) { res.Cancelled = true; break; }
                    var region = regions[ri];
                    var applied = region.AppliedAssemblies;
                    double[] sts;
                    // Stations of the applied assemblies in this region. Fewer than two means no
                    // interval to build, so the region only advances the progress meter.
                    try { sts = applied.Stations(); } catch (System.Exception) { sts = new double[0]; }
                    if (Trace != null)
                    {
                        double[] bs = null; try { bs = region.SortedStations(); } catch (System.Exception) {}
                        Trace.Invoke($"  r{ri} {region.StartStation:0.###}–{region.EndStation:0.###}: сечений {sts.Length} ({(sts.Length>0?$"{sts[0]:0.###}…{sts[sts.Length-1]:0.###}":"-")}), "
                                     + $"пикетов области {bs?.Length} ({(bs!=null&&bs.Length>0?$"{bs[0]:0.###}…{bs[bs.Length-1]:0.###}":"-")})");
                    }
                    if (sts.Length >= 2)
                    {
                        // Sections are read once per station index within this region. The cache
                        // also holds the corrected first station, so later reads of index 0 get
                        // the corrected version.
                        var cache = new Dictionary<int, StationSecs>();
                        StationSecs S(int k)
                        {
                            if (!cache.TryGetValue(k, out var v))
                            {
                                Stats.TSections.Start();
                                v = Sections(applied[k], shapeCodes, linkCodes);
                                Stats.TSections.Stop();
                                // первое сечение не первой области сверяется со вторым
                                if (k == 0 && ri > 0 && sts.Length > 1) v = FixFirst(v, S(1));
                                cache[k] = v;
                            }
                            return v;
                        }
                        for (var si = 0; si < job.Segments.Count; si++)
                            foreach (var p in job.Segments[si].Parts.Where(pp => pp.Region == ri))
                                BuildPart(si, ri, p.From, p.To, sts, S, ms, ttr, target, built, linkMeshes);
                    }
                    pm.MeterProgress();
                }

                Stats.TLinks.Start();
                foreach (var kv in linkMeshes)
                {
                    // Each ribbon mesh becomes one surface. It gets the target's default
                    // properties and is recorded with the mesh's face area as its measure.
                    var surface = kv.Value.ToSurface();
                    if (surface == null) { Stats.MeshFails++; continue; }
                    surface.SetDatabaseDefaults(target);
                    ms.AppendEntity(surface);
                    ttr.AddNewlyCreatedDBObject(surface, true);
                    built.Add(new Built { E = surface, Seg = kv.Key.Item1, Region = -1, Code = kv.Key.Item2,
                                          Side = kv.Key.Item3, Solid = false, Measure = kv.Value.Area });
                }

                Stats.TLinks.Stop();

                Stats.TMerge.Start();
                // Touching solids of one segment, code and side are united as in RunJob. Station
                // properties are not rewritten here.
                foreach (var grp in built.Where(x => x.Solid).GroupBy(x => (x.Seg, x.Code, x.Side)).Where(g => g.Count() > 1).ToList())
                {
                    var extra = new List<Built>();
                    MergeTouching(grp.ToList(), ms, ttr, extra);
                    built.AddRange(extra);
                }
                built.RemoveAll(q => q.E.IsErased);

                Trace?.Invoke($"{job.CorridorName} | {job.BaselineName}: своих объектов {built.Count}, цепочек {Stats.Chains}, разрывов топологии {Stats.TopologyBreaks}, "
                              + $"незамкнутых фигур {Stats.OpenShapes}, сбоев сетки {Stats.MeshFails}");
                Stats.TMerge.Stop();
                Stats.TFinish.Start();
                FinishAll(target, ttr, built, job, solidDef, linkDef, res);
                ttrW?.Commit();
                str.Commit();
                Stats.TFinish.Stop();
            }
        }

        /// <summary>Тела и ленты связей одного куска участка; свойства пишет FinishAll.</summary>
        private static void BuildPart(int si, int ri, double a, double b, double[] sts, Func<int, StationSecs> at,
                                      BlockTableRecord ms, Transaction tr, Database db, List<Built> built,
                                      Dictionary<(int, string, string), MeshBuilder> linkMeshes)
        {
            // Interval ends are the part's start, every assembly station strictly inside it, and
            // its end. With sts [0, 10, 20] and a part over 5–15, the cuts are 5, 10 and 15,
            // located as (0, 0.5), (1, 0) and (1, 0.5).
            var cut = new List<double> { a };
            cut.AddRange(sts.Where(s => s > a + Tol && s < b - Tol));
            cut.Add(b);
            var where = cut.Select(s => Locate(sts, s)).ToList();

            // ключи фигур и связей со всех сечений куска; фигуры и связи собираются раздельно
            var shapeKeys = new HashSet<(int, int, string)>();
            var linkKeys = new HashSet<(int, int, string)>();
            // Keys are gathered from every referenced station, including the next one when
            // interpolating, so a figure present at only some stations still gets its chains.
            foreach (var (k, t) in where)
            {
                foreach (var key in at(k).Shapes.Keys) shapeKeys.Add(key);
                foreach (var key in at(k).Links.Keys) linkKeys.Add(key);
                if (t > 0) { foreach (var key in at(k + 1).Shapes.Keys) shapeKeys.Add(key); foreach (var key in at(k + 1).Links.Keys) linkKeys.Add(key); }
            }
            var chains = new Dictionary<string, List<List<Sec>>>();
            // Shape chains are grouped by code alone, so both sides of a code are built, and
            // optionally batched, together.
            foreach (var key in shapeKeys)
                foreach (var ch in Chains(key, where, at, true))
                {
                    if (!chains.TryGetValue(key.Item3, out var byCode)) chains[key.Item3] = byCode = new List<List<Sec>>();
                    byCode.Add(ch);
                }

            foreach (var chain in chains)
            {
                var code = chain.Key;
                var pieces = new List<(Solid3d S, string Side)>();
                var batched = false;
                // Batch mode meshes all chains of a code as separate shells of one mesh. The
                // result is accepted only if splitting it yields exactly one body per chain. Each
                // body's side is then found by proximity.
                if (Batch && chain.Value.Count > 1)
                {
                    var mb = new MeshBuilder();
                    foreach (var ln in chain.Value) { mb.NewShell(); mb.AddTube(ln); }
                    Solid3d sm;
                    if ((sm = mb.ToSolid()) != null)
                    {
                        Solid3d[] body;
                        try { body = sm.SeparateBody(); } catch (System.Exception) { body = new Solid3d[0]; }
                        var parts = new List<Solid3d> { sm };
                        parts.AddRange(body);
                        if (parts.Count == chain.Value.Count)
                        {
                            foreach (var pp in parts) pieces.Add((pp, NearestSide(pp, chain.Value)));
                            batched = true;
                            Stats.Batched++;
                        }
                        else { foreach (var pp in parts) pp.Dispose(); Stats.BatchMismatch++; }
                    }
                }
                if (!batched)
                    foreach (var ch in chain.Value)
                        foreach (var p in ChainSolids(ch, code, a, b))
                            pieces.Add((p, ch[0].Side));

                foreach (var (sp, side) in pieces)
                {
                    Stats.TVolume.Start();
                    var measure = Volume(sp);
                    Stats.TVolume.Stop();
                    // Bodies without volume are disposed before ever entering the database. The
                    // rest are appended, recorded with their volume and added to RegionVolumes.
                    if (measure <= 1e-9) { sp.Dispose(); continue; }
                    sp.SetDatabaseDefaults(db);
                    ms.AppendEntity(sp);
                    tr.AddNewlyCreatedDBObject(sp, true);
                    built.Add(new Built { E = sp, Seg = si, Region = ri, Code = code, Side = side, Solid = true, Measure = measure });
                    RegionVolumes[(ri, code)] = (RegionVolumes.TryGetValue((ri, code), out var rv) ? rv : 0) + measure;
                }
            }

            // связи: одна сетка на участок, код и сторону
            foreach (var key in linkKeys)
                foreach (var ch in Chains(key, where, at, false))
                {
                    // The ribbon's side comes from the chain's first section. Chains of one key
                    // can therefore land in meshes for different sides if the key's sections move
                    // across the baseline.
                    var lk = (si, key.Item3, ch[0].Side);
                    if (!linkMeshes.TryGetValue(lk, out var mb)) linkMeshes[lk] = mb = new MeshBuilder();
                    mb.AddRibbon(ch);
                }
        }
    }
}
