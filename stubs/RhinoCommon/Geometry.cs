// Stand-in for the CAD host's RhinoCommon library (Rhino.Geometry), which no registry serves: only
// the members that the plug-in, its example host and its tests call, each computing from its input
// with small brute-force algorithms.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;

namespace Rhino.Geometry
{
    /// <summary>
    /// Imitates RhinoCommon geometry with plain structs and classes that compute their results
    /// directly. Points, vectors, lines and boxes use their formulas; the plane fit decomposes the
    /// points' covariance; the sphere mesh is made of triangles and tests rays against it by face
    /// parity; and the R-tree checks every stored point on each search.
    /// </summary>
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public bool IsValid => Finite(X) && Finite(Y) && Finite(Z);
        public double DistanceTo(Point3d other) => (this - other).Length;
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        /// <summary>
        /// Coordinates are rounded to three decimals here, so printed points lose precision;
        /// RhinoCommon's Point3d.ToString writes the full values.
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"{X:0.###},{Y:0.###},{Z:0.###}");
        internal static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public double Length => Math.Sqrt(this * this);
        public static Vector3d operator *(Vector3d v, double f) => new Vector3d(v.X * f, v.Y * f, v.Z * f);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator -(Vector3d v) => v * -1;
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        internal Vector3d Unit => this * (1 / Length);
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public double Length => From.DistanceTo(To);
        public bool IsValid => From.IsValid && To.IsValid && Length > 0;
        public Vector3d UnitTangent => (To - From).Unit;
        public Point3d PointAt(double t) => From + (To - From) * t;
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });

        public double DistanceTo(Point3d testPoint, bool limitToFiniteSegment)
        {
            Vector3d d = To - From;
            double t = (testPoint - From) * d / (d * d);
            if (limitToFiniteSegment) t = Math.Max(0, Math.Min(1, t));
            return testPoint.DistanceTo(PointAt(t));
        }
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0 { get; set; }
        public double T1 { get; set; }
        internal double Clamp(double t) => Math.Max(Math.Min(T0, T1), Math.Min(Math.Max(T0, T1), t));
    }

    public struct Sphere
    {
        public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        public Point3d Position { get; }
        public Vector3d Direction { get; }
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            foreach (Point3d p in points) Union(new BoundingBox(p, p));
        }

        /// <summary>Min above Max: a box that holds nothing.</summary>
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Vector3d Diagonal => Max - Min;

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }
    }

    public enum PlaneFitResult { Failure = -1, Success = 0, Inconclusive = 1 }

    public struct Plane
    {
        /// <summary>The x axis follows xDirection; the y axis is yDirection made square to it.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection.Unit;
            ZAxis = Vector3d.CrossProduct(XAxis, yDirection).Unit;
            YAxis = Vector3d.CrossProduct(ZAxis, XAxis);
        }

        public static Plane WorldXY => new Plane(new Point3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; }
        public Vector3d YAxis { get; }
        public Vector3d ZAxis { get; }
        public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;

        /// <summary>
        /// Least-squares plane through the centroid, spanned by the two main axes of the points'
        /// scatter (Jacobi eigen-decomposition of their covariance). Collinear points fit any plane
        /// through their line: Inconclusive. Fewer than three points, or all in one place: Failure.
        /// </summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            plane = WorldXY;
            var pts = points.ToList();
            if (pts.Count < 3) return PlaneFitResult.Failure;
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            var a = new double[3, 3];
            foreach (Point3d p in pts)
            {
                double[] d = { p.X - c.X, p.Y - c.Y, p.Z - c.Z };
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++) a[i, j] += d[i] * d[j];
            }
            var v = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (Math.Abs(a[p, q]) < 1e-300) continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        double cos = 1 / Math.Sqrt(t * t + 1), sin = t * cos;
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = cos * akp - sin * akq; a[k, q] = sin * akp + cos * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = cos * apk - sin * aqk; a[q, k] = sin * apk + cos * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = cos * vkp - sin * vkq; v[k, q] = sin * vkp + cos * vkq;
                        }
                    }
            var order = Enumerable.Range(0, 3).OrderByDescending(i => a[i, i]).ToArray();
            Vector3d Axis(int i) => new Vector3d(v[0, order[i]], v[1, order[i]], v[2, order[i]]);
            double largest = a[order[0], order[0]];
            if (largest <= 1e-24) return PlaneFitResult.Failure;
            plane = new Plane(c, Axis(0), Axis(1));
            return a[order[1], order[1]] <= largest * 1e-12 ? PlaneFitResult.Inconclusive : PlaneFitResult.Success;
        }
    }

    /// <summary>An open or closed chain of points.</summary>
    public class Polyline : Point3dList
    {
        public Polyline() { }

        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
    }

    /// <summary>A curve along a polyline's points, measured by length.</summary>
    public class PolylineCurve
    {
        private readonly List<Line> _segments;

        internal PolylineCurve(Polyline polyline) { _segments = Enumerable.Range(0, polyline.Count - 1).Select(i => new Line(polyline[i], polyline[i + 1])).ToList(); }

        /// <summary>The point that lies this fraction of the whole length along the segments.</summary>
        public Point3d PointAtNormalizedLength(double length)
        {
            double left = length * _segments.Sum(s => s.Length);
            foreach (Line s in _segments)
            {
                if (left <= s.Length) return s.PointAt(s.Length > 0 ? left / s.Length : 0);
                left -= s.Length;
            }
            return _segments.Last().To;
        }
    }

    /// <summary>A triangle mesh: each face holds three vertex indices.</summary>
    public class Mesh
    {
        public List<Point3d> Vertices { get; } = new List<Point3d>();
        public List<int[]> Faces { get; } = new List<int[]>();

        /// <summary>A closed faceted sphere: xCount meridians, yCount bands, one vertex at each pole.</summary>
        public static Mesh CreateFromSphere(Sphere sphere, int xCount, int yCount)
        {
            var m = new Mesh();
            m.Vertices.Add(sphere.Center + new Vector3d(0, 0, sphere.Radius));
            for (int j = 1; j < yCount; j++)
                for (int i = 0; i < xCount; i++)
                {
                    double phi = Math.PI * j / yCount, theta = 2 * Math.PI * i / xCount;
                    m.Vertices.Add(sphere.Center + new Vector3d(Math.Sin(phi) * Math.Cos(theta), Math.Sin(phi) * Math.Sin(theta), Math.Cos(phi)) * sphere.Radius);
                }
            int south = m.Vertices.Count;
            m.Vertices.Add(sphere.Center + new Vector3d(0, 0, -sphere.Radius));
            int At(int j, int i) => j == 0 ? 0 : j == yCount ? south : 1 + (j - 1) * xCount + i % xCount;
            for (int j = 0; j < yCount; j++)
                for (int i = 0; i < xCount; i++)
                {
                    if (j > 0) m.Faces.Add(new[] { At(j, i), At(j + 1, i), At(j, i + 1) });
                    if (j < yCount - 1) m.Faces.Add(new[] { At(j, i + 1), At(j + 1, i), At(j + 1, i + 1) });
                }
            return m;
        }

        /// <summary>Every edge is shared by exactly two faces.</summary>
        public bool IsClosed => Faces.Count > 0 && Faces
            .SelectMany(f => new[] { (f[0], f[1]), (f[1], f[2]), (f[2], f[0]) })
            .GroupBy(e => (Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2)))
            .All(g => g.Count() == 2);

        /// <summary>
        /// Ray parity from the point and from six probes tolerance away along the axes:
        /// strictlyIn needs all of them inside, otherwise one is enough.
        /// </summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            var probes = new[] { new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), new Vector3d(0, 0, 1) }
                .SelectMany(d => new[] { d, -d }).Select(d => point + d * tolerance).Prepend(point);
            Func<Point3d, bool> inside = p => RayHits(p, new Vector3d(0.3141, 0.5926, 0.7535)).Count(t => t > 0) % 2 == 1;
            return strictlyIn ? probes.All(inside) : probes.Any(inside);
        }

        /// <summary>Möller–Trumbore: the ray parameter of every face hit, in units of the direction's length.</summary>
        internal IEnumerable<double> RayHits(Point3d origin, Vector3d direction)
        {
            foreach (int[] f in Faces)
            {
                Point3d a = Vertices[f[0]];
                Vector3d e1 = Vertices[f[1]] - a, e2 = Vertices[f[2]] - a;
                Vector3d p = Vector3d.CrossProduct(direction, e2);
                double det = e1 * p;
                if (Math.Abs(det) < 1e-15) continue;
                Vector3d s = origin - a, q = Vector3d.CrossProduct(s, e1);
                double u = s * p / det, v = direction * q / det;
                if (u < 0 || v < 0 || u + v > 1) continue;
                yield return e2 * q / det;
            }
        }
    }

    public abstract class Surface
    {
        public abstract bool ClosestPoint(Point3d testPoint, out double u, out double v);
        public abstract Point3d PointAt(double u, double v);
    }

    /// <summary>A rectangle on a plane; u and v are distances along the plane's x and y axes.</summary>
    public class PlaneSurface : Surface
    {
        private readonly Plane _plane;
        private readonly Interval _x, _y;

        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { _plane = plane; _x = xExtents; _y = yExtents; }

        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            u = _x.Clamp((testPoint - _plane.Origin) * _plane.XAxis);
            v = _y.Clamp((testPoint - _plane.Origin) * _plane.YAxis);
            return true;
        }

        public override Point3d PointAt(double u, double v) => _plane.PointAt(u, v);
    }

    public class RTreeEventArgs : EventArgs
    {
        public RTreeEventArgs(int id) { Id = id; }
        public int Id { get; }
    }

    /// <summary>A flat list searched whole; searches only read it, so they may run at once.</summary>
    public class RTree : IDisposable
    {
        private readonly List<KeyValuePair<int, Point3d>> _items = new List<KeyValuePair<int, Point3d>>();

        public bool Insert(Point3d point, int elementId)
        {
            _items.Add(new KeyValuePair<int, Point3d>(elementId, point));
            return true;
        }

        public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback)
        {
            bool found = false;
            foreach (var item in _items)
                if (item.Value.DistanceTo(sphere.Center) <= sphere.Radius)
                {
                    found = true;
                    callback(this, new RTreeEventArgs(item.Key));
                }
            return found;
        }

        public void Dispose() => _items.Clear();
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>The nearest hit at or after the ray's start, or -1 when the ray misses.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray) =>
            mesh.RayHits(ray.Position, ray.Direction).Where(t => t >= 0).DefaultIfEmpty(-1).Min();
    }
}

namespace Rhino.Collections
{
    using Rhino.Geometry;

    public class Point3dList : List<Point3d>
    {
        public Point3dList() { }
        public Point3dList(IEnumerable<Point3d> collection) : base(collection) { }
        public BoundingBox BoundingBox => new BoundingBox(this);

        public int ClosestIndex(Point3d testPoint)
        {
            int best = -1;
            double min = double.MaxValue;
            for (int i = 0; i < Count; i++)
            {
                double d = this[i].DistanceTo(testPoint);
                if (d < min) { min = d; best = i; }
            }
            return best;
        }
    }
}
