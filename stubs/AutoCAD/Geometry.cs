// Plain stand-in for the CAD host's geometry library: only the arithmetic this project uses.
using System.Collections;

namespace Autodesk.AutoCAD.Geometry
{
    public readonly struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(LengthSqrd);
        public double LengthSqrd => X * X + Y * Y;
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public static Vector2d operator *(Vector2d v, double k) => new(v.X * k, v.Y * k);
    }

    public readonly struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Vector2d operator -(Point2d a, Point2d b) => new(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d a, Vector2d v) => new(a.X + v.X, a.Y + v.Y);
    }

    public readonly struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static readonly Vector3d XAxis = new(1, 0, 0), YAxis = new(0, 1, 0), ZAxis = new(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { var l = Length; return l > 0 ? this / l : this; }
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public static Vector3d operator *(Vector3d v, double k) => new(v.X * k, v.Y * k, v.Z * k);
        public static Vector3d operator /(Vector3d v, double k) => new(v.X / k, v.Y / k, v.Z / k);
    }

    public readonly struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static readonly Point3d Origin = new(0, 0, 0);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    }

    /// <summary>Affine transform: a 3×3 part (rows) and a translation.</summary>
    public readonly struct Matrix3d
    {
        private readonly double[] _m;   // row-major 3×4; null is the identity
        private Matrix3d(double[] m) { _m = m; }
        public static Matrix3d Identity => default;

        /// <summary>
        /// Points are the only thing this stub transforms; the host's Matrix3d also composes by
        /// multiplication, inverts, and transforms vectors as well as points.
        /// </summary>
        internal Point3d Apply(Point3d p) => _m == null ? p : new Point3d(
            _m[0] * p.X + _m[1] * p.Y + _m[2] * p.Z + _m[3],
            _m[4] * p.X + _m[5] * p.Y + _m[6] * p.Z + _m[7],
            _m[8] * p.X + _m[9] * p.Y + _m[10] * p.Z + _m[11]);

        /// <summary>Maps the first coordinate system onto the second (axes taken as orthonormal).</summary>
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromX, Vector3d fromY, Vector3d fromZ,
            Point3d toOrigin, Vector3d toX, Vector3d toY, Vector3d toZ)
        {
            // p → toOrigin + Σ ((p − fromOrigin)·from_i) to_i
            var f = new[] { fromX, fromY, fromZ };
            var t = new[] { toX, toY, toZ };
            var m = new double[12];
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    double v = 0;
                    for (int i = 0; i < 3; i++) v += Comp(t[i], r) * Comp(f[i], c);
                    m[r * 4 + c] = v;
                }
                m[r * 4 + 3] = Comp(toOrigin - Point3d.Origin, r)
                    - (m[r * 4] * fromOrigin.X + m[r * 4 + 1] * fromOrigin.Y + m[r * 4 + 2] * fromOrigin.Z);
            }
            return new Matrix3d(m);
        }

        private static double Comp(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;
    }

    public sealed class Plane
    {
        public Plane(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal.GetNormal(); }
        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
        internal double Distance(Point3d p) => (p - PointOnPlane).DotProduct(Normal);
    }

    public sealed class Point3dCollection : IEnumerable<Point3d>
    {
        private readonly List<Point3d> _items = new();
        public int Count => _items.Count;
        public Point3d this[int i] => _items[i];
        public int Add(Point3d p) { _items.Add(p); return _items.Count - 1; }
        public IEnumerator<Point3d> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The collection is fixed once built here, with no Add or Remove, whereas the host's
    /// Int32Collection can grow and shrink after construction.
    /// </summary>
    public sealed class Int32Collection : IEnumerable<int>
    {
        private readonly List<int> _items;
        public Int32Collection() { _items = new List<int>(); }
        public Int32Collection(int[] values) { _items = new List<int>(values); }
        public int Count => _items.Count;
        public int this[int i] => _items[i];
        public IEnumerator<int> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    using Autodesk.AutoCAD.Geometry;

    public readonly struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }
}
