// Plain stand-in for the road-design host's model: alignments, profiles and corridors held as plain
// data that the host's part fills, and ExportSolids standing in for the host's own corridor-solid engine.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Civil.ApplicationServices
{
    /// <summary>The host's application object; nothing of it is called here.</summary>
    public static class CivilApplication { }
}

namespace Autodesk.Civil.DatabaseServices
{
    /// <summary>A polyline of XY vertices from a start station; offsets are positive to the right.</summary>
    public sealed class Alignment : Entity
    {
        public string Name { get; set; }
        public double StartingStation { get; set; }
        public List<Point2d> Vertices { get; set; } = new();
        public double EndingStation => StartingStation + Enumerable.Range(1, Vertices.Count - 1).Sum(i => (Vertices[i] - Vertices[i - 1]).Length);

        public void PointLocation(double station, double offset, ref double easting, ref double northing)
        {
            // Civil 3D throws for a station outside the alignment's range, where this stub
            // extrapolates instead.
            double s = station - StartingStation;
            int i = 0;
            // Past either end the first or last segment is extended.
            for (; i < Vertices.Count - 2 && s > (Vertices[i + 1] - Vertices[i]).Length; i++) s -= (Vertices[i + 1] - Vertices[i]).Length;
            var d = Vertices[i + 1] - Vertices[i];
            var u = d * (1 / d.Length);
            easting = Vertices[i].X + u.X * s + u.Y * offset;
            northing = Vertices[i].Y + u.Y * s - u.X * offset;
        }

        /// <summary>Projects onto the nearest segment; throws for a point beyond both ends.</summary>
        public void StationOffset(double easting, double northing, ref double station, ref double offset)
        {
            var p = new Point2d(easting, northing);
            double best = double.MaxValue, start = StartingStation, run = StartingStation;
            for (int i = 0; i + 1 < Vertices.Count; i++)
            {
                var d = Vertices[i + 1] - Vertices[i];
                var u = d * (1 / d.Length);
                var t = (p - Vertices[i]).DotProduct(u);
                var tc = Math.Clamp(t, 0, d.Length);
                var q = Vertices[i] + u * tc;
                if ((p - q).Length < best)
                {
                    if ((i == 0 && t < -1e-9) || (i + 2 == Vertices.Count && t > d.Length + 1e-9))
                        start = double.NaN;
                    else { start = run + tc; offset = (p - q).DotProduct(new Vector2d(u.Y, -u.X)); }
                    best = (p - q).Length;
                }
                run += d.Length;
            }
            if (double.IsNaN(start)) throw new Exception(ErrorStatus.InvalidInput, "Точка за пределами трассы.");
            station = start;
        }
    }

    /// <summary>(station, elevation) points, linear between them.</summary>
    public sealed class Profile : Entity
    {
        public List<Point2d> Points { get; set; } = new();

        /// <summary>
        /// Outside the profile this stub extrapolates along the end segment. It gives 0 for a
        /// profile with no points. Civil 3D throws for a station outside the profile's range.
        /// </summary>
        public double ElevationAt(double station)
        {
            for (int i = 0; i + 1 < Points.Count; i++)
                if (station <= Points[i + 1].X || i + 2 == Points.Count)
                    return Points[i].Y + (Points[i + 1].Y - Points[i].Y) * (station - Points[i].X) / (Points[i + 1].X - Points[i].X);
            return Points.Count == 1 ? Points[0].Y : 0;
        }
    }

    public sealed class Corridor : Entity
    {
        public string Name { get; set; }
        public BaselineCollection Baselines { get; set; } = new();

        public string[] GetShapeCodes() => Assemblies().SelectMany(a => a.Subassemblies)
            .SelectMany(s => s.Shapes).SelectMany(s => s.CorridorCodes).Distinct().ToArray();

        public string[] GetLinkCodes() => Assemblies().SelectMany(a => a.Subassemblies)
            .SelectMany(s => s.Links.Concat(s.Shapes.SelectMany(h => h.CalculatedLinks)))
            .SelectMany(l => l.CorridorCodes).Distinct().ToArray();

        private IEnumerable<AppliedAssembly> Assemblies() =>
            Baselines.SelectMany(b => b.BaselineRegions).SelectMany(r => r.AppliedAssemblies);
    }

    public sealed class BaselineCollection : List<Baseline> { }
    public sealed class BaselineRegionCollection : List<BaselineRegion> { }
    public sealed class AppliedSubassemblyCollection : List<AppliedSubassembly> { }

    public sealed class Baseline
    {
        public string Name { get; set; }
        public Alignment Alignment { get; set; }
        public Profile Profile { get; set; }
        public ObjectId AlignmentId => Alignment?.ObjectId ?? ObjectId.Null;
        public ObjectId ProfileId => Profile?.ObjectId ?? ObjectId.Null;
        private BaselineRegionCollection _regions = new();
        public BaselineRegionCollection BaselineRegions
        {
            get { foreach (var r in _regions) r.Baseline = this; return _regions; }
            set => _regions = value;
        }
        /// <summary>
        /// Always false here, whereas Civil 3D returns true for a baseline built on a feature line.
        /// </summary>
        public bool IsFeatureLineBased() => false;
    }

    public sealed class ExportCorridorSolidsParams
    {
        public bool ExportShapes { get; set; }
        public bool ExportLinks { get; set; }
        public bool CreateSolidForShape { get; set; }
        public bool SweepSolidForShape { get; set; }
        public IEnumerable<string> IncludedCodes { get; set; }
    }

    public sealed class BaselineRegion
    {
        public double StartStation { get; set; }
        public double EndStation { get; set; }
        private AppliedAssemblyCollection _assemblies = new();
        public AppliedAssemblyCollection AppliedAssemblies
        {
            get { foreach (var a in _assemblies) a.Baseline = Baseline; return _assemblies; }
            set => _assemblies = value;
        }
        // The baseline whose alignment and profile place the points; set when it lists its regions.
        internal Baseline Baseline { get; set; }

        public double[] SortedStations() => AppliedAssemblies.Stations().OrderBy(s => s).ToArray();

        public ObjectIdCollection ExportSolids(ExportCorridorSolidsParams p, Database db) =>
            ExportSolids(p, StartStation, EndStation, db);

        /// <summary>
        /// One closed tube per shape of each included code (shapes matched by order from station to
        /// station), and one open ribbon per link, through the outlines at the stations in the range;
        /// the ends are interpolated between neighbouring stations.
        /// </summary>
        public ObjectIdCollection ExportSolids(ExportCorridorSolidsParams p, double from, double to, Database db)
        {
            // CreateSolidForShape and SweepSolidForShape are never read, so every shape becomes a
            // mesh Solid3d whatever they hold. Civil 3D uses these flags to choose how shape
            // solids are built.
            var ids = new ObjectIdCollection();
            var asm = AppliedAssemblies.OrderBy(a => a.Station).ToList();
            if (asm.Count < 2) return ids;
            var at = new List<double> { from };
            at.AddRange(asm.Select(a => a.Station).Where(s => s > from + 1e-6 && s < to - 1e-6));
            at.Add(to);
            var def = CorridorExport.Definition(db);
            foreach (var code in p.IncludedCodes ?? Enumerable.Empty<string>())
            {
                // The k-th shape or link of the code at every station, until no station has one.
                void Each(Func<AppliedAssembly, int, List<Point2d>> get, Func<List<List<Point2d>>, Entity> make)
                {
                    for (int k = 0; ; k++)
                    {
                        var secs = at.Select(s => Section(asm, s, a => get(a, k))).ToList();
                        if (secs.All(x => x == null)) break;
                        if (secs.Any(x => x == null)) continue;
                        Add(db, ids, def, make(secs), code, secs, from, to);
                    }
                }
                if (p.ExportShapes) Each((a, k) => a.ShapeOutline(code, k), secs => new Solid3d { Mesh = Tube(secs, at) });
                if (p.ExportLinks) Each((a, k) => a.LinkPoints(code, k), secs => new Surface { Mesh = Ribbon(secs, at) });
            }
            return ids;
        }

        private static void Add(Database db, ObjectIdCollection ids, ObjectId def, Entity e, string code,
                                List<List<Point2d>> secs, double from, double to)
        {
            e.SetDatabaseDefaults(db);
            ids.Add(db.ModelSpace.AppendEntity(e));
            var side = secs[0].Average(q => q.X) < 0 ? "Left" : "Right";
            CorridorExport.Write(e, def, code, side, from, to);
        }

        // The outline at a station: the assembly's own there, else interpolated between its neighbours.
        private static List<Point2d> Section(List<AppliedAssembly> asm, double s, Func<AppliedAssembly, List<Point2d>> get)
        {
            int i = asm.FindLastIndex(a => a.Station <= s + 1e-6);
            if (i < 0) i = 0;
            var a = get(asm[i]);
            if (Math.Abs(asm[i].Station - s) <= 1e-6 || i + 1 == asm.Count || a == null) return a;
            var b = get(asm[i + 1]);
            if (b == null || b.Count != a.Count) return a;
            var t = (s - asm[i].Station) / (asm[i + 1].Station - asm[i].Station);
            return a.Select((q, j) => q + (b[j] - q) * t).ToList();
        }

        private Point3d World(double station, Point2d q)
        {
            double x = 0, y = 0;
            Baseline.Alignment.PointLocation(station, q.X, ref x, ref y);
            return new Point3d(x, y, (Baseline.Profile?.ElevationAt(station) ?? 0) + q.Y);
        }

        private List<Tri> Tube(List<List<Point2d>> secs, List<double> at)
        {
            var w = secs.Select((s, c) => s.Select(q => World(at[c], q)).ToList()).ToList();
            var mesh = Ribbon(secs, at, closed: true);
            int n = w[0].Count, m = w.Count - 1;
            for (int i = 1; i + 1 < n; i++)
            {
                mesh.Add(new Tri(w[0][0], w[0][i + 1], w[0][i]));
                mesh.Add(new Tri(w[m][0], w[m][i], w[m][i + 1]));
            }
            // The outline's direction is not known here: a tube facing inwards is turned over.
            return MeshOps.Mass(mesh).Volume >= 0 ? mesh : mesh.Select(t => new Tri(t.A, t.C, t.B)).ToList();
        }

        private List<Tri> Ribbon(List<List<Point2d>> secs, List<double> at, bool closed = false)
        {
            var w = secs.Select((s, c) => s.Select(q => World(at[c], q)).ToList()).ToList();
            var mesh = new List<Tri>();
            for (int c = 0; c + 1 < w.Count; c++)
                for (int i = 0; i < w[c].Count - (closed ? 0 : 1); i++)
                {
                    int j = (i + 1) % w[c].Count;
                    mesh.Add(new Tri(w[c][i], w[c][j], w[c + 1][j]));
                    mesh.Add(new Tri(w[c][i], w[c + 1][j], w[c + 1][i]));
                }
            return mesh;
        }
    }

    /// <summary>The property set that the host's engine puts on what it exports.</summary>
    internal static class CorridorExport
    {
        private const string Name = "Corridor Export";

        public static ObjectId Definition(Database db)
        {
            var dict = new DictionaryPropertySetDefinitions(db);
            if (dict.Has(Name, null)) return dict.GetAt(Name);
            var d = new PropertySetDefinition();
            foreach (var f in new[] { "Code Name", "Side", "Start Station", "End Station" })
                d.Definitions.Add(new PropertyDefinition { Name = f, DataType = DataType.Text, DefaultData = "" });
            dict.AddNewRecord(Name, d);
            return d.ObjectId;
        }

        public static void Write(Entity e, ObjectId def, string code, string side, double from, double to)
        {
            PropertyDataServices.AddPropertySet(e, def);
            var set = (PropertySet)PropertyDataServices.GetPropertySet(e, def).Obj;
            var values = new object[] { code, side, from.ToString("0.00"), to.ToString("0.00") };
            for (int i = 0; i < values.Length; i++) set.SetAt(i, values[i]);
        }
    }

    public sealed class AppliedAssemblyCollection : List<AppliedAssembly>
    {
        public double[] Stations() => this.Select(a => a.Station).ToArray();
    }

    public sealed class AppliedAssembly
    {
        public double Station { get; set; }
        public AppliedSubassemblyCollection Subassemblies { get; set; } = new();
        internal Baseline Baseline { get; set; }

        public AppliedSubassemblyCollection GetAppliedSubassemblies()
        {
            foreach (var pt in Subassemblies.SelectMany(s => s.Links.Concat(s.Shapes.SelectMany(h => h.CalculatedLinks)))
                                            .SelectMany(l => l.CalculatedPoints))
                pt.Assembly = this;
            return Subassemblies;
        }

        // The k-th shape of the code, as one closed outline of (offset, elevation) points.
        internal List<Point2d> ShapeOutline(string code, int k)
        {
            var sh = Subassemblies.SelectMany(s => s.Shapes).Where(s => s.CorridorCodes.Contains(code)).ElementAtOrDefault(k);
            if (sh == null) return null;
            var pts = new List<Point2d>();
            foreach (var q in sh.CalculatedLinks.SelectMany(l => l.CalculatedPoints).Select(c => c.Local))
                if (pts.Count == 0 || (q - pts[^1]).Length > 1e-9) pts.Add(q);
            if (pts.Count > 1 && (pts[0] - pts[^1]).Length <= 1e-9) pts.RemoveAt(pts.Count - 1);
            return pts.Count >= 3 ? pts : null;
        }

        internal List<Point2d> LinkPoints(string code, int k) =>
            Subassemblies.SelectMany(s => s.Links).Where(l => l.CorridorCodes.Contains(code)).ElementAtOrDefault(k)
                ?.CalculatedPoints.Select(c => c.Local).ToList();
    }

    public sealed class AppliedSubassembly
    {
        public List<CalculatedShape> Shapes { get; set; } = new();
        public List<CalculatedLink> Links { get; set; } = new();
    }

    public abstract class CalculatedSubentity
    {
        public List<string> CorridorCodes { get; set; } = new();
    }

    /// <summary>A closed outline made of links.</summary>
    public sealed class CalculatedShape : CalculatedSubentity
    {
        public List<CalculatedLink> CalculatedLinks { get; set; } = new();
    }

    public sealed class CalculatedLink : CalculatedSubentity
    {
        public List<CalculatedPoint> CalculatedPoints { get; set; } = new();
    }

    /// <summary>A point given as offset and elevation over the profile at its assembly's station.</summary>
    public sealed class CalculatedPoint : CalculatedSubentity
    {
        public CalculatedPoint(double offset, double elevation) { Local = new Point2d(offset, elevation); }
        internal Point2d Local { get; }
        internal AppliedAssembly Assembly { get; set; }

        public Point3d StationOffsetElevationToBaseline => new(Assembly.Station, Local.X, Local.Y);

        public Point3d XYZ
        {
            get
            {
                double x = 0, y = 0;
                var b = Assembly.Baseline;
                b.Alignment.PointLocation(Assembly.Station, Local.X, ref x, ref y);
                return new Point3d(x, y, (b.Profile?.ElevationAt(Assembly.Station) ?? 0) + Local.Y);
            }
        }
    }
}
