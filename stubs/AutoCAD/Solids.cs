// Plain stand-in for the CAD host's solids, surfaces and meshes: each holds a triangle mesh, and
// volumes, areas, slices, unions and parts are computed on it.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal readonly record struct Tri(Point3d A, Point3d B, Point3d C)
    {
        public double Area => (B - A).CrossProduct(C - A).Length / 2;
    }

    internal interface IMeshEntity
    {
        List<Tri> Mesh { get; set; }
    }

    internal static class MeshOps
    {
        private static (long, long, long) Key(Point3d p) =>
            ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));

        public static Extents3d Extents(List<Tri> mesh)
        {
            if (mesh.Count == 0) throw new Exception(ErrorStatus.InvalidInput, "Пустое тело.");
            var pts = mesh.SelectMany(t => new[] { t.A, t.B, t.C }).ToList();
            return new Extents3d(new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                                 new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
        }

        /// <summary>Volume and centroid of a closed mesh by the divergence theorem.</summary>
        public static (double Volume, Point3d Centroid) Mass(List<Tri> mesh)
        {
            if (mesh.Count == 0) return (0, Point3d.Origin);
            var r = mesh[0].A;
            double v = 0, cx = 0, cy = 0, cz = 0;
            foreach (var t in mesh)
            {
                var a = t.A - r; var b = t.B - r; var c = t.C - r;
                var dv = a.DotProduct(b.CrossProduct(c)) / 6;
                v += dv;
                // The tetrahedron (r, A, B, C) has its centroid at r + (a + b + c) / 4.
                cx += dv * (a.X + b.X + c.X) / 4; cy += dv * (a.Y + b.Y + c.Y) / 4; cz += dv * (a.Z + b.Z + c.Z) / 4;
            }
            return Math.Abs(v) < 1e-15 ? (0, r) : (v, new Point3d(r.X + cx / v, r.Y + cy / v, r.Z + cz / v));
        }

        /// <summary>The parts of the mesh whose triangles share vertices.</summary>
        public static List<List<Tri>> Parts(List<Tri> mesh)
        {
            var parent = Enumerable.Range(0, mesh.Count).ToArray();
            int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
            var owner = new Dictionary<(long, long, long), int>();
            for (int i = 0; i < mesh.Count; i++)
                foreach (var p in new[] { mesh[i].A, mesh[i].B, mesh[i].C })
                    if (owner.TryGetValue(Key(p), out var j)) parent[Find(i)] = Find(j);
                    else owner[Key(p)] = i;
            return Enumerable.Range(0, mesh.Count).GroupBy(Find).Select(g => g.Select(i => mesh[i]).ToList()).ToList();
        }

        /// <summary>
        /// Splits the mesh by the plane into its positive and negative parts; with close, each part
        /// is closed again over the cut by a fan of triangles on its cut edges.
        /// </summary>
        public static (List<Tri> Pos, List<Tri> Neg) Clip(List<Tri> mesh, Plane plane, bool close)
        {
            var pos = new List<Tri>(); var neg = new List<Tri>();
            var posCut = new List<(Point3d, Point3d)>(); var negCut = new List<(Point3d, Point3d)>();
            foreach (var t in mesh)
            {
                var p = new[] { t.A, t.B, t.C };
                var d = p.Select(q => { var x = plane.Distance(q); return Math.Abs(x) < 1e-9 ? 0 : x; }).ToArray();
                if (d.All(x => x == 0))
                {
                    // A face lying in the plane belongs to the part behind it.
                    ((t.B - t.A).CrossProduct(t.C - t.A).DotProduct(plane.Normal) > 0 ? neg : pos).Add(t);
                    continue;
                }
                Part(p, d, 1, pos, posCut);
                Part(p, d, -1, neg, negCut);
            }
            if (close) { Cap(posCut, pos); Cap(negCut, neg); }
            return (pos, neg);
        }

        private static void Part(Point3d[] p, double[] d, int side, List<Tri> tris, List<(Point3d, Point3d)> cut)
        {
            var poly = new List<(Point3d P, bool On)>();
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                double di = d[i] * side, dj = d[j] * side;
                if (di >= 0) poly.Add((p[i], di == 0));
                if (di * dj < 0) poly.Add((Cross(p[i], d[i], p[j], d[j]), true));
            }
            if (poly.Count < 3) return;
            for (int k = 1; k + 1 < poly.Count; k++) tris.Add(new Tri(poly[0].P, poly[k].P, poly[k + 1].P));
            for (int k = 0; k < poly.Count; k++)
            {
                var a = poly[k]; var b = poly[(k + 1) % poly.Count];
                if (a.On && b.On) cut.Add((a.P, b.P));
            }
        }

        // The crossing is computed from the edge's ends in a fixed order, so both faces of an edge
        // get the same point.
        private static Point3d Cross(Point3d a, double da, Point3d b, double db)
        {
            if ((a.X, a.Y, a.Z).CompareTo((b.X, b.Y, b.Z)) > 0) { (a, b) = (b, a); (da, db) = (db, da); }
            return a + (b - a) * (da / (da - db));
        }

        private static void Cap(List<(Point3d A, Point3d B)> cut, List<Tri> tris)
        {
            // One fan for each connected loop of cut edges, from the loop's mean point; each cap face
            // runs against its edge so that the part stays closed.
            var loops = Parts(cut.Select(e => new Tri(e.A, e.B, e.B)).ToList());
            foreach (var loop in loops)
            {
                var pts = loop.SelectMany(e => new[] { e.A, e.B }).ToList();
                var c = new Point3d(pts.Average(q => q.X), pts.Average(q => q.Y), pts.Average(q => q.Z));
                foreach (var e in loop) tris.Add(new Tri(c, e.B, e.A));
            }
        }

        /// <summary>Triangles from faces given as a count followed by that many vertex indices.</summary>
        public static List<Tri> FromFaces(IList<Point3d> v, Int32Collection faces, bool closed)
        {
            var polys = new List<int[]>();
            for (int i = 0; i < faces.Count; i += faces[i] + 1) polys.Add(faces.Skip(i + 1).Take(faces[i]).ToArray());
            if (closed) Orient(v, polys);
            return polys.SelectMany(f => Enumerable.Range(1, f.Length - 2).Select(k => new Tri(v[f[0]], v[f[k]], v[f[k + 1]]))).ToList();
        }

        /// <summary>
        /// A solid needs every edge shared by two faces. Its faces are turned to agree with their
        /// neighbours across each edge, and each part as a whole to face outwards.
        /// </summary>
        private static void Orient(IList<Point3d> v, List<int[]> polys)
        {
            var uses = new Dictionary<(int, int), List<int>>();
            for (int f = 0; f < polys.Count; f++)
                for (int k = 0; k < polys[f].Length; k++)
                {
                    int a = polys[f][k], b = polys[f][(k + 1) % polys[f].Length];
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    if (!uses.TryGetValue(key, out var l)) uses[key] = l = new List<int>();
                    l.Add(f);
                }
            if (uses.Values.Any(l => l.Count != 2)) throw new Exception(ErrorStatus.InvalidInput, "Сеть не замкнута.");
            bool Has(int[] p, int a, int b) => Enumerable.Range(0, p.Length).Any(k => p[k] == a && p[(k + 1) % p.Length] == b);
            var done = new bool[polys.Count];
            for (int s = 0; s < polys.Count; s++)
            {
                if (done[s]) continue;
                var part = new List<int>();
                var queue = new Queue<int>();
                queue.Enqueue(s);
                done[s] = true;
                while (queue.Count > 0)
                {
                    int f = queue.Dequeue();
                    part.Add(f);
                    for (int k = 0; k < polys[f].Length; k++)
                    {
                        int a = polys[f][k], b = polys[f][(k + 1) % polys[f].Length];
                        foreach (var g in uses[(Math.Min(a, b), Math.Max(a, b))].Where(g => !done[g]))
                        {
                            if (Has(polys[g], a, b)) Array.Reverse(polys[g]);
                            done[g] = true;
                            queue.Enqueue(g);
                        }
                    }
                }
                var tris = part.SelectMany(f => Enumerable.Range(1, polys[f].Length - 2)
                    .Select(k => new Tri(v[polys[f][0]], v[polys[f][k]], v[polys[f][k + 1]]))).ToList();
                if (Mass(tris).Volume < 0) foreach (var f in part) Array.Reverse(polys[f]);
            }
        }
    }

    public struct Solid3dMassProperties
    {
        public double Volume { get; internal set; }
        public Point3d Centroid { get; internal set; }
    }

    public enum BooleanOperationType { BoolUnite, BoolIntersect, BoolSubtract }

    public sealed class Solid3d : Entity, IMeshEntity
    {
        internal List<Tri> Mesh { get; set; } = new();
        List<Tri> IMeshEntity.Mesh { get => Mesh; set => Mesh = value; }

        public Solid3dMassProperties MassProperties
        {
            get { var (v, c) = MeshOps.Mass(Mesh); return new Solid3dMassProperties { Volume = v, Centroid = c }; }
        }

        public override Extents3d GeometricExtents => MeshOps.Extents(Mesh);

        private protected override void CloneGeometry() => Mesh = new List<Tri>(Mesh);

        /// <summary>The negative side goes to a new solid, this one keeps the positive side; null when the plane misses.</summary>
        public Solid3d Slice(Plane plane, bool getNegHalfToo)
        {
            var (pos, neg) = MeshOps.Clip(Mesh, plane, true);
            if (pos.Count == 0 || neg.Count == 0) return null;
            Mesh = pos;
            return new Solid3d { Mesh = neg };
        }

        /// <summary>Union only: this solid takes the other's faces and the other is left empty.</summary>
        public void BooleanOperation(BooleanOperationType operation, Solid3d solid)
        {
            if (operation != BooleanOperationType.BoolUnite) throw new Exception(ErrorStatus.NotImplementedYet);
            Mesh.AddRange(solid.Mesh);
            solid.Mesh = new List<Tri>();
        }

        /// <summary>Every part but the first is split off into a new solid.</summary>
        public Solid3d[] SeparateBody()
        {
            var parts = MeshOps.Parts(Mesh);
            Mesh = parts[0];
            return parts.Skip(1).Select(p => new Solid3d { Mesh = p }).ToArray();
        }

        /// <summary>The stand-in builds no lofts: the host's failure is its answer.</summary>
        public void CreateLoftedSolid(Entity[] crossSections, Entity[] guideCurves, Entity pathCurve, LoftOptions options) =>
            throw new Exception(ErrorStatus.NotImplementedYet, "Лофт не поддерживается.");
    }

    public sealed class SurfaceSliceResults
    {
        public Surface NegativeHalfSurface { get; internal set; }
        public Surface NewSurface { get; internal set; }
    }

    public class Surface : Entity, IMeshEntity
    {
        internal List<Tri> Mesh { get; set; } = new();
        List<Tri> IMeshEntity.Mesh { get => Mesh; set => Mesh = value; }

        public double GetArea() => Mesh.Sum(t => t.Area);

        public override Extents3d GeometricExtents => MeshOps.Extents(Mesh);

        private protected override void CloneGeometry() => Mesh = new List<Tri>(Mesh);

        public SurfaceSliceResults SliceByPlane(Plane plane)
        {
            var (pos, neg) = MeshOps.Clip(Mesh, plane, false);
            if (pos.Count == 0 || neg.Count == 0) return new SurfaceSliceResults();
            Mesh = pos;
            return new SurfaceSliceResults { NegativeHalfSurface = new Surface { Mesh = neg } };
        }

        public static Surface CreateFrom(Entity from) =>
            from is IMeshEntity m ? new Surface { Mesh = new List<Tri>(m.Mesh) }
                                  : throw new Exception(ErrorStatus.InvalidInput, "Объект не даёт поверхности.");
    }

    public sealed class MeshFaceterData
    {
        public int FaceterMeshType { get; set; }
        public double FaceterDevSurface { get; set; }
    }

    public sealed class MeshDataCollection
    {
        public Point3dCollection VertexArray { get; } = new();
        public Int32Collection FaceArray { get; internal set; } = new();
    }

    public sealed class SubDMesh : Entity
    {
        private readonly List<Point3d> _v = new();
        private Int32Collection _faces = new();

        public void SetSubDMesh(Point3dCollection vertexArray, Int32Collection indexArray, int smoothLevel)
        {
            _v.Clear();
            _v.AddRange(vertexArray);
            _faces = indexArray;
        }

        public Solid3d ConvertToSolid(bool convertAsSmooth, bool optimize) =>
            new() { Mesh = MeshOps.FromFaces(_v, _faces, true) };

        public Surface ConvertToSurface(bool convertAsSmooth, bool optimize) =>
            new() { Mesh = MeshOps.FromFaces(_v, _faces, false) };

        /// <summary>The solid's faces, as triangles.</summary>
        public static MeshDataCollection GetObjectMesh(Solid3d solid, MeshFaceterData faceter)
        {
            var r = new MeshDataCollection();
            var faces = new List<int>();
            foreach (var t in solid.Mesh)
            {
                faces.Add(3);
                foreach (var p in new[] { t.A, t.B, t.C }) faces.Add(r.VertexArray.Add(p));
            }
            r.FaceArray = new Int32Collection(faces.ToArray());
            return r;
        }
    }

    public sealed class Polyline : Entity
    {
        private readonly List<Point2d> _v = new();
        public int NumberOfVertices => _v.Count;
        public bool Closed { get; set; }
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) => _v.Insert(index, point);
        public Point2d GetPoint2dAt(int index) => _v[index];
        public void RemoveVertexAt(int index) => _v.RemoveAt(index);
        /// <summary>The stand-in builds no lofts, so the outline's placement is not kept.</summary>
        public void TransformBy(Matrix3d transform) { }
    }

    public sealed class LoftOptions { }

    public sealed class LoftOptionsBuilder
    {
        public bool Ruled { get; set; }
        public LoftOptions ToLoftOptions() => new();
    }
}

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    using Autodesk.AutoCAD.DatabaseServices;

    public sealed class Face
    {
        private readonly double _area;
        internal Face(double area) { _area = area; }
        public double GetArea() => _area;
    }

    public sealed class Complex { }

    /// <summary>Faces and connected parts of an entity that holds a mesh.</summary>
    public sealed class Brep : IDisposable
    {
        private readonly List<Tri> _mesh;
        public Brep(Entity entity)
        {
            _mesh = entity is IMeshEntity m ? m.Mesh : throw new Autodesk.AutoCAD.Runtime.Exception(
                Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
        }
        public IEnumerable<Face> Faces => _mesh.Select(t => new Face(t.Area));
        public IEnumerable<Complex> Complexes => MeshOps.Parts(_mesh).Select(_ => new Complex());
        public void Dispose() { }
    }
}
