// Plain stand-in for Rhino's RhinoCommon: points, vectors and the small geometry types that
// Meshell uses, a bilinear patch as the only surface, a point search and a line/mesh intersection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double DistanceTo(Point3d other) => (this - other).Length;

        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public static explicit operator Point3f(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);
    }

    public struct Point3f
    {
        public float X, Y, Z;

        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }

        public double DistanceTo(Point3f other) => ((Point3d)this).DistanceTo(other);

        public static Point3f operator +(Point3f a, Point3f b) => new Point3f(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3f operator *(Point3f p, float t) => new Point3f(p.X * t, p.Y * t, p.Z * t);
        public static Vector3f operator -(Point3f a, Point3f b) => new Vector3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public struct Vector3f
    {
        public float X, Y, Z;

        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);
    }

    public struct Vector3d
    {
        public double X, Y, Z;

        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public bool Unitize()
        {
            double length = Length;
            if (length == 0)
                return false;
            this = this * (1.0 / length);
            return true;
        }

        public bool Reverse()
        {
            this = this * -1.0;
            return true;
        }

        /// <summary>1 when parallel, -1 when anti-parallel within the angle, else 0.</summary>
        public int IsParallelTo(Vector3d other, double angleTolerance)
        {
            double lengths = Length * other.Length;
            if (lengths == 0)
                return 0;
            double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Multiply(this, other) / lengths)));
            return angle <= angleTolerance ? 1 : angle >= Math.PI - angleTolerance ? -1 : 0;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>The dot product.</summary>
        public static double Multiply(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;

        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public void Inflate(double amount)
        {
            var d = new Vector3d(amount, amount, amount);
            Min -= d;
            Max += d;
        }
    }

    public struct Line
    {
        public Point3d From, To;

        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public Line(Point3d start, Vector3d direction, double length)
        {
            direction.Unitize();
            From = start;
            To = start + direction * length;
        }

        public double Length => From.DistanceTo(To);

        public Vector3d UnitTangent
        {
            get
            {
                var v = To - From;
                v.Unitize();
                return v;
            }
        }

        public Point3d PointAt(double t) => From + (To - From) * t;
    }

    public struct Sphere
    {
        public Point3d Center;
        public double Radius;

        public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
    }

    public struct IndexPair : IEnumerable<int>
    {
        public int I, J;

        public IndexPair(int i, int j) { I = i; J = j; }

        public IEnumerator<int> GetEnumerator() => new[] { I, J }.AsEnumerable().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A triangle (C == D) or a quad of mesh vertex indices.</summary>
    public struct MeshFace
    {
        public int A, B, C, D;

        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }

        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        public int this[int index] => index == 0 ? A : index == 1 ? B : index == 2 ? C : D;

        internal int Count => IsQuad ? 4 : 3;
        internal MeshFace Map(Func<int, int> map) => new MeshFace(map(A), map(B), map(C), map(D));
    }

    public class Polyline : List<Point3d>
    {
        public bool IsClosed => Count > 3 && this[0].DistanceTo(this[Count - 1]) == 0;
    }

    public abstract class GeometryBase
    {
        public abstract ObjectType ObjectType { get; }
    }

    public abstract class Curve : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Curve;
    }

    public class PolylineCurve : Curve
    {
        readonly Point3d[] points;

        public PolylineCurve(IEnumerable<Point3d> points) { this.points = points.ToArray(); }

        public int PointCount => points.Length;
        public Point3d Point(int index) => points[index];
    }

    /// <summary>The stand-in's only surface: a bilinear patch through four corners.</summary>
    public class Surface : GeometryBase
    {
        internal readonly Point3d[] Corners;

        public Surface(Point3d a, Point3d b, Point3d c, Point3d d) { Corners = new[] { a, b, c, d }; }

        public override ObjectType ObjectType => ObjectType.Surface;

        internal Point3d PointAt(double u, double v) =>
            Corners[0] * ((1 - u) * (1 - v)) + Corners[1] * (u * (1 - v)) + Corners[2] * (u * v) + Corners[3] * ((1 - u) * v);
    }

    public class MeshingParameters
    {
        /// <summary>
        /// Only the minimum edge length is kept here; RhinoCommon also sets its other meshing
        /// values from density.
        /// </summary>
        public MeshingParameters(double density, double minimumEdgeLength) { MinimumEdgeLength = minimumEdgeLength; }

        public bool JaggedSeams { get; set; }
        public bool ComputeCurvature { get; set; }
        public double MinimumEdgeLength { get; set; }
        public double MaximumEdgeLength { get; set; }
        public double RefineAngle { get; set; }
        public double GridAspectRatio { get; set; }
        public double Tolerance { get; set; }
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }

        /// <summary>
        /// Only Area is filled here and the flags are ignored; RhinoCommon also computes centroids
        /// and moments as the flags ask.
        /// </summary>
        public static AreaMassProperties Compute(Mesh mesh, bool area, bool firstMoments, bool secondMoments, bool productMoments) =>
            new AreaMassProperties { Area = Enumerable.Range(0, mesh.Faces.Count).Sum(mesh.FaceArea) };
    }

    public class RTreeEventArgs : EventArgs
    {
        public int Id { get; internal set; }
        public object Tag { get; internal set; }
        public bool Cancel { get; set; }
    }

    /// <summary>Searches the points it was made from, one by one.</summary>
    public class RTree
    {
        Point3d[] points;

        public static RTree CreateFromPointArray(IEnumerable<Point3d> points) => new RTree { points = points.ToArray() };

        public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback) => Search(sphere, callback, null);

        public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback, object tag)
        {
            var e = new RTreeEventArgs { Tag = tag };
            for (int i = 0; i < points.Length && !e.Cancel; i++)
            {
                if (points[i].DistanceTo(sphere.Center) <= sphere.Radius)
                {
                    e.Id = i;
                    callback(this, e);
                }
            }
            return true;
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        // Rhino's mesh/mesh intersection engine is not rebuilt: it reports that it found nothing.
        public static bool MeshMesh(IEnumerable<Mesh> meshes, double tolerance, out Polyline[] intersections, bool overlapsPolylines,
            out Polyline[] overlapsPolylinesResult, bool overlapsMesh, out Mesh overlapsMeshResult, object textLog,
            CancellationToken cancel, IProgress<double> progress)
        {
            intersections = overlapsPolylinesResult = null;
            overlapsMeshResult = null;
            return false;
        }

        /// <summary>Where the line segment crosses the mesh's faces, sorted from its start.</summary>
        public static Point3d[] MeshLineSorted(Mesh mesh, Line line, out int[] faceIds)
        {
            var hits = new List<Tuple<double, int>>();
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                var face = mesh.Faces[f];
                double t = Crossing(line, mesh.Vertices[face.A], mesh.Vertices[face.B], mesh.Vertices[face.C]);
                if (t < 0 && face.IsQuad)
                    t = Crossing(line, mesh.Vertices[face.A], mesh.Vertices[face.C], mesh.Vertices[face.D]);
                if (t >= 0)
                    hits.Add(Tuple.Create(t, f));
            }
            hits.Sort();
            faceIds = hits.Select(h => h.Item2).ToArray();
            return hits.Select(h => line.PointAt(h.Item1)).ToArray();
        }

        // the line's parameter (0 to 1) where it crosses the triangle, or -1
        static double Crossing(Line line, Point3d a, Point3d b, Point3d c)
        {
            Vector3d dir = line.To - line.From, e1 = b - a, e2 = c - a;
            var p = Vector3d.CrossProduct(dir, e2);
            double det = Vector3d.Multiply(e1, p);
            if (Math.Abs(det) < 1e-15)
                return -1;
            var s = line.From - a;
            double u = Vector3d.Multiply(s, p) / det;
            var q = Vector3d.CrossProduct(s, e1);
            double v = Vector3d.Multiply(dir, q) / det;
            double t = Vector3d.Multiply(e2, q) / det;
            return u < 0 || v < 0 || u + v > 1 || t < 0 || t > 1 ? -1 : t;
        }
    }
}
