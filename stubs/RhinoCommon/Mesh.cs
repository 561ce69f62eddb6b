// Plain stand-in for Rhino's RhinoCommon: a polygon mesh of triangles and quads with the editing,
// welding and topology queries that Meshell calls. Rhino's intersection, splitting and curve-pulling
// engine is not rebuilt: those calls report that they found nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public class Mesh : GeometryBase
    {
        internal readonly List<Point3f> V = new List<Point3f>();
        internal readonly List<MeshFace> F = new List<MeshFace>();
        Topology topology;

        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Faces = new MeshFaceList(this);
            FaceNormals = new MeshFaceNormalList(this);
            TopologyVertices = new MeshTopologyVertexList(this);
            TopologyEdges = new MeshTopologyEdgeList(this);
        }

        public override ObjectType ObjectType => ObjectType.Mesh;
        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshFaceNormalList FaceNormals { get; }
        public MeshTopologyVertexList TopologyVertices { get; }
        public MeshTopologyEdgeList TopologyEdges { get; }

        // built when first asked for; kept until faces change or vertices are added, merged or removed
        internal Topology Topo => topology ?? (topology = new Topology(this));
        internal void Changed() => topology = null;

        /// <summary>
        /// Only the face count and the index range are checked here; RhinoCommon's IsValid also
        /// rejects other defects.
        /// </summary>
        public bool IsValid => F.Count > 0 && F.All(f => new[] { f.A, f.B, f.C, f.D }.All(i => i >= 0 && i < V.Count));

        /// <summary>Covers the patch with a grid of quads, no edge longer than MaximumEdgeLength.</summary>
        public static Mesh CreateFromSurface(Surface surface, MeshingParameters parameters)
        {
            var c = surface.Corners;
            int nu = Divisions(Math.Max(c[0].DistanceTo(c[1]), c[3].DistanceTo(c[2])), parameters.MaximumEdgeLength);
            int nv = Divisions(Math.Max(c[1].DistanceTo(c[2]), c[0].DistanceTo(c[3])), parameters.MaximumEdgeLength);
            var mesh = new Mesh();
            for (int j = 0; j <= nv; j++)
                for (int i = 0; i <= nu; i++)
                    mesh.Vertices.Add(surface.PointAt((double)i / nu, (double)j / nv));
            for (int j = 0; j < nv; j++)
            {
                for (int i = 0; i < nu; i++)
                {
                    int k = j * (nu + 1) + i;
                    mesh.Faces.AddFace(k, k + 1, k + nu + 2, k + nu + 1);
                }
            }
            return mesh;
        }

        static int Divisions(double length, double maximum) =>
            maximum > 0 ? Math.Max(1, (int)Math.Ceiling(length / maximum - 1e-9)) : 1;

        // Not rebuilt: Rhino's closed-polyline mesher; it reports that it made nothing.
        public static Mesh CreateFromClosedPolyline(Polyline polyline) => null;

        public void Append(Mesh other)
        {
            int offset = V.Count;
            V.AddRange(other.V);
            F.AddRange(other.F.Select(f => f.Map(i => i + offset)));
            Changed();
        }

        public void Append(IEnumerable<Mesh> meshes)
        {
            foreach (var mesh in meshes)
                Append(mesh);
        }

        public void CopyFrom(Mesh other)
        {
            V.Clear();
            F.Clear();
            Append(other);
        }

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.Append(this);
            return copy;
        }

        public bool Compact()
        {
            Vertices.CullUnused();
            return true;
        }

        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(
            new Point3d(V.Min(p => p.X), V.Min(p => p.Y), V.Min(p => p.Z)),
            new Point3d(V.Max(p => p.X), V.Max(p => p.Y), V.Max(p => p.Z)));

        // Face normals are computed whenever they are read.
        public bool RebuildNormals() => true;

        /// <summary>Turns faces so that each connected piece runs one way across its two-face edges.</summary>
        public int UnifyNormals()
        {
            var t = Topo;
            var visited = new bool[F.Count];
            int flipped = 0;
            for (int start = 0; start < F.Count; start++)
            {
                if (visited[start])
                    continue;
                visited[start] = true;
                var queue = new Queue<int>(new[] { start });
                while (queue.Count > 0)
                {
                    int f = queue.Dequeue();
                    foreach (int e in t.FaceEdges[f])
                    {
                        if (t.EdgeFaces[e].Count != 2)
                            continue;
                        int g = t.EdgeFaces[e][0] == f ? t.EdgeFaces[e][1] : t.EdgeFaces[e][0];
                        if (visited[g])
                            continue;
                        visited[g] = true;
                        queue.Enqueue(g);
                        if (Direction(f, e) == Direction(g, e))
                        {
                            var face = F[g];
                            F[g] = face.IsQuad ? new MeshFace(face.D, face.C, face.B, face.A) : new MeshFace(face.C, face.B, face.A);
                            flipped++;
                        }
                    }
                }
            }
            Changed();
            return flipped;
        }

        // 1 when the face runs along topology edge e from its I to its J, -1 when the other way
        internal int Direction(int f, int e)
        {
            var face = F[f];
            var ends = Topo.EdgeVerts[e];
            for (int k = 0; k < face.Count; k++)
            {
                if (Topo.VertexTopo[face[k]] == ends.I)
                    return Topo.VertexTopo[face[(k + 1) % face.Count]] == ends.J ? 1 : -1;
            }
            return 0;
        }

        /// <summary>Per vertex: whether it lies on an edge that has one face.</summary>
        public bool[] GetNakedEdgePointStatus()
        {
            var t = Topo;
            var naked = new bool[V.Count];
            for (int e = 0; e < t.EdgeVerts.Count; e++)
            {
                if (t.EdgeFaces[e].Count == 1)
                    foreach (int i in t.TopoVerts[t.EdgeVerts[e].I].Concat(t.TopoVerts[t.EdgeVerts[e].J]))
                        naked[i] = true;
            }
            return naked;
        }

        /// <summary>Moves each vertex on a naked edge onto the nearest other naked vertex within distance.</summary>
        public bool MatchEdges(double distance, bool rachet)
        {
            var naked = GetNakedEdgePointStatus();
            var ids = Enumerable.Range(0, V.Count).Where(i => naked[i]).ToList();
            foreach (int i in ids)
            {
                int nearest = -1;
                foreach (int j in ids)
                {
                    if (j != i && (nearest < 0 || V[i].DistanceTo(V[j]) < V[i].DistanceTo(V[nearest])))
                        nearest = j;
                }
                if (nearest >= 0 && V[i].DistanceTo(V[nearest]) > 0 && V[i].DistanceTo(V[nearest]) <= distance)
                    V[i] = V[nearest];
            }
            Changed();
            return true;
        }

        internal double FaceArea(int f)
        {
            var face = F[f];
            double area = Vector3d.CrossProduct(V[face.B] - V[face.A], V[face.C] - V[face.A]).Length / 2;
            if (face.IsQuad)
                area += Vector3d.CrossProduct(V[face.C] - V[face.A], V[face.D] - V[face.A]).Length / 2;
            return area;
        }

        // Not rebuilt: Rhino's mesh splitting, self-intersection and curve-pulling engine.
        // Each reports that it found nothing.
        public Mesh[] Split(IEnumerable<Mesh> meshes, double tolerance, bool splitAtCoplanar, object textLog,
            CancellationToken cancel, IProgress<double> progress) => null;

        public bool GetSelfIntersections(double tolerance, out Polyline[] perforations, bool overlapsPolylines,
            out Polyline[] overlapsPolylinesResult, bool overlapsMesh, out Mesh overlapsMeshResult, object textLog,
            CancellationToken cancel, IProgress<double> progress)
        {
            perforations = overlapsPolylinesResult = null;
            overlapsMeshResult = null;
            return false;
        }

        public Mesh[] SplitWithProjectedPolylines(IEnumerable<PolylineCurve> curves, double tolerance) => null;

        public PolylineCurve PullCurve(Curve curve, double tolerance) => null;
    }

    public class MeshVertexList : IEnumerable<Point3f>
    {
        readonly Mesh m;

        internal MeshVertexList(Mesh mesh) { m = mesh; }

        public int Count => m.V.Count;
        public Point3f this[int index] => m.V[index];

        public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);

        public int Add(double x, double y, double z)
        {
            m.V.Add(new Point3f((float)x, (float)y, (float)z));
            m.Changed();
            return m.V.Count - 1;
        }

        public Point3d Point3dAt(int index) => m.V[index];

        /// <summary>Moves a vertex; the topology is kept.</summary>
        public bool SetVertex(int index, Point3f vertex)
        {
            m.V[index] = vertex;
            return true;
        }

        public bool SetVertex(int index, Point3d vertex) => SetVertex(index, (Point3f)vertex);

        public Point3d[] ToPoint3dArray() => m.V.Select(p => (Point3d)p).ToArray();

        /// <summary>Snaps the vertices that lie within distance of each other onto one point.</summary>
        public int Align(double distance, IEnumerable<bool> whichVertices)
        {
            var which = whichVertices?.ToArray();
            var order = Enumerable.Range(0, Count).Where(i => which == null || which[i]).OrderBy(i => m.V[i].X).ToArray();
            var snapped = new bool[Count];
            int n = 0;
            for (int a = 0; a < order.Length; a++)
            {
                var p = m.V[order[a]];
                for (int b = a + 1; !snapped[order[a]] && b < order.Length && m.V[order[b]].X - p.X <= distance; b++)
                {
                    if (!snapped[order[b]] && m.V[order[b]].DistanceTo(p) <= distance)
                    {
                        m.V[order[b]] = p;
                        snapped[order[b]] = true;
                        n++;
                    }
                }
            }
            m.Changed();
            return n;
        }

        /// <summary>Merges the vertices at identical points.</summary>
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            // Both flags are ignored, so vertices merge by position alone, and unused vertices are
            // then culled and renumbered; in RhinoCommon vertices with different normals stay
            // apart unless ignoreNormals is true.
            var first = new Dictionary<(float, float, float), int>();
            var map = new int[Count];
            for (int i = 0; i < Count; i++)
            {
                if (!first.TryGetValue(Topology.Key(m.V[i]), out map[i]))
                    first.Add(Topology.Key(m.V[i]), map[i] = i);
            }
            m.Faces.Replace(m.F.Select(f => f.Map(i => map[i])).ToList());
            CullUnused();
            return true;
        }

        /// <summary>Removes the vertices that no face uses.</summary>
        public int CullUnused()
        {
            var map = Enumerable.Repeat(-1, Count).ToArray();
            foreach (var f in m.F)
                map[f.A] = map[f.B] = map[f.C] = map[f.D] = 0;
            var kept = new List<Point3f>();
            for (int i = 0; i < Count; i++)
            {
                if (map[i] == 0)
                {
                    map[i] = kept.Count;
                    kept.Add(m.V[i]);
                }
            }
            int removed = Count - kept.Count;
            m.V.Clear();
            m.V.AddRange(kept);
            m.Faces.Replace(m.F.Select(f => f.Map(i => map[i])).ToList());
            return removed;
        }

        public IEnumerator<Point3f> GetEnumerator() => m.V.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly Mesh m;

        internal MeshFaceList(Mesh mesh) { m = mesh; }

        public int Count => m.F.Count;
        public MeshFace this[int index] => m.F[index];

        internal void Replace(List<MeshFace> faces)
        {
            m.F.Clear();
            m.F.AddRange(faces);
            m.Changed();
        }

        public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));

        public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));

        public int AddFace(MeshFace face)
        {
            m.F.Add(face);
            m.Changed();
            return m.F.Count - 1;
        }

        public bool ConvertQuadsToTriangles()
        {
            Replace(m.F.SelectMany(f => f.IsQuad ? new[] { new MeshFace(f.A, f.B, f.C), new MeshFace(f.A, f.C, f.D) } : new[] { f }).ToList());
            return true;
        }

        public bool GetZeroAreaFaces(out int[] whollyDegenerateFaces, out int[] partiallyDegenerateFaces)
        {
            whollyDegenerateFaces = Enumerable.Range(0, Count).Where(f => m.FaceArea(f) == 0).ToArray();
            // Always empty here; RhinoCommon lists in it the faces that are only partly
            // degenerate.
            partiallyDegenerateFaces = new int[0];
            return true;
        }

        public int DeleteFaces(IEnumerable<int> faceIndexes) => DeleteFaces(faceIndexes, true);

        /// <summary>Returns how many faces went; an index may repeat.</summary>
        public int DeleteFaces(IEnumerable<int> faceIndexes, bool compact)
        {
            var gone = new HashSet<int>(faceIndexes);
            int before = Count;
            Replace(m.F.Where((f, i) => !gone.Contains(i)).ToList());
            if (compact)
                m.Vertices.CullUnused();
            return before - Count;
        }

        /// <summary>Removes the faces that repeat another's vertices and returns them as a mesh.</summary>
        public Mesh ExtractDuplicateFaces()
        {
            var seen = new HashSet<string>();
            var duplicates = Enumerable.Range(0, Count)
                .Where(i => !seen.Add(string.Join(",", new[] { m.F[i].A, m.F[i].B, m.F[i].C, m.F[i].D }.Distinct().OrderBy(v => v))))
                .ToList();
            var extracted = new Mesh();
            extracted.V.AddRange(m.V);
            extracted.F.AddRange(duplicates.Select(i => m.F[i]));
            DeleteFaces(duplicates, false);
            return extracted;
        }

        /// <summary>Removes the faces with fewer than three different vertices.</summary>
        public int CullDegenerateFaces()
        {
            var corners = m.F.Select(f => new[] { f.A, f.B, f.C, f.D }.Distinct().ToArray()).ToList();
            Replace(corners.Where(c => c.Length >= 3).Select(c => c.Length == 3 ? new MeshFace(c[0], c[1], c[2]) : new MeshFace(c[0], c[1], c[2], c[3])).ToList());
            return corners.Count - Count;
        }

        /// <summary>The longest edge over the shortest height.</summary>
        public double GetFaceAspectRatio(int index)
        {
            var f = m.F[index];
            var corners = Enumerable.Range(0, f.Count).Select(k => m.V[f[k]]).ToList();
            double longest = corners.Select((p, k) => p.DistanceTo(corners[(k + 1) % corners.Count])).Max();
            return longest * longest / (2 * m.FaceArea(index));
        }

        public IEnumerator<MeshFace> GetEnumerator() => m.F.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceNormalList
    {
        readonly Mesh m;

        internal MeshFaceNormalList(Mesh mesh) { m = mesh; }

        /// <summary>The face's unit normal.</summary>
        public Vector3f this[int index]
        {
            get
            {
                var f = m.F[index];
                var n = f.IsQuad ? Vector3d.CrossProduct(m.V[f.C] - m.V[f.A], m.V[f.D] - m.V[f.B])
                                 : Vector3d.CrossProduct(m.V[f.B] - m.V[f.A], m.V[f.C] - m.V[f.A]);
                n.Unitize();
                return new Vector3f((float)n.X, (float)n.Y, (float)n.Z);
            }
        }
    }

    // Topology vertices group the mesh vertices at identical points; topology edges join them.
    internal class Topology
    {
        internal readonly int[] VertexTopo;
        internal readonly List<List<int>> TopoVerts = new List<List<int>>();
        internal readonly List<IndexPair> EdgeVerts = new List<IndexPair>();
        internal readonly List<List<int>> EdgeFaces = new List<List<int>>();
        internal readonly int[][] FaceEdges;
        List<int>[] vertexEdges;

        internal static (float, float, float) Key(Point3f p) => (p.X + 0f, p.Y + 0f, p.Z + 0f);

        internal Topology(Mesh m)
        {
            var at = new Dictionary<(float, float, float), int>();
            VertexTopo = new int[m.V.Count];
            for (int i = 0; i < m.V.Count; i++)
            {
                if (!at.TryGetValue(Key(m.V[i]), out int t))
                {
                    at.Add(Key(m.V[i]), t = TopoVerts.Count);
                    TopoVerts.Add(new List<int>());
                }
                TopoVerts[t].Add(i);
                VertexTopo[i] = t;
            }

            var edgeAt = new Dictionary<(int, int), int>();
            FaceEdges = new int[m.F.Count][];
            for (int f = 0; f < m.F.Count; f++)
            {
                var face = m.F[f];
                FaceEdges[f] = new int[face.Count];
                for (int k = 0; k < face.Count; k++)
                {
                    int a = VertexTopo[face[k]], b = VertexTopo[face[(k + 1) % face.Count]];
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    if (!edgeAt.TryGetValue(key, out int e))
                    {
                        edgeAt.Add(key, e = EdgeVerts.Count);
                        EdgeVerts.Add(new IndexPair(key.Item1, key.Item2));
                        EdgeFaces.Add(new List<int>());
                    }
                    EdgeFaces[e].Add(f);
                    FaceEdges[f][k] = e;
                }
            }
        }

        internal List<int>[] VertexEdges
        {
            get
            {
                if (vertexEdges == null)
                {
                    vertexEdges = TopoVerts.Select(_ => new List<int>()).ToArray();
                    for (int e = 0; e < EdgeVerts.Count; e++)
                    {
                        vertexEdges[EdgeVerts[e].I].Add(e);
                        vertexEdges[EdgeVerts[e].J].Add(e);
                    }
                }
                return vertexEdges;
            }
        }

        internal int Other(int e, int v) => EdgeVerts[e].I == v ? EdgeVerts[e].J : EdgeVerts[e].I;

        // after an edge swap the edges around a vertex are found anew
        internal void Swapped() => vertexEdges = null;
    }

    public class MeshTopologyVertexList
    {
        readonly Mesh m;

        internal MeshTopologyVertexList(Mesh mesh) { m = mesh; }

        public int Count => m.Topo.TopoVerts.Count;
        public Point3f this[int index] => m.V[m.Topo.TopoVerts[index][0]];
        public int TopologyVertexIndex(int vertexIndex) => m.Topo.VertexTopo[vertexIndex];
        public int[] MeshVertexIndices(int topologyVertexIndex) => m.Topo.TopoVerts[topologyVertexIndex].ToArray();
        public int[] ConnectedEdges(int topologyVertexIndex) => m.Topo.VertexEdges[topologyVertexIndex].ToArray();

        public int[] ConnectedTopologyVertices(int topologyVertexIndex) =>
            m.Topo.VertexEdges[topologyVertexIndex].Select(e => m.Topo.Other(e, topologyVertexIndex)).ToArray();

        public int[] ConnectedFaces(int topologyVertexIndex) =>
            m.Topo.VertexEdges[topologyVertexIndex].SelectMany(e => m.Topo.EdgeFaces[e]).Distinct().ToArray();
    }

    public class MeshTopologyEdgeList
    {
        readonly Mesh m;

        internal MeshTopologyEdgeList(Mesh mesh) { m = mesh; }

        public int Count => m.Topo.EdgeVerts.Count;
        public IndexPair GetTopologyVertices(int topologyEdgeIndex) => m.Topo.EdgeVerts[topologyEdgeIndex];
        public int[] GetConnectedFaces(int topologyEdgeIndex) => m.Topo.EdgeFaces[topologyEdgeIndex].ToArray();

        /// <summary>The face's edges in the face's order.</summary>
        public int[] GetEdgesForFace(int faceIndex) => (int[])m.Topo.FaceEdges[faceIndex].Clone();

        public int GetEdgeIndex(int topologyVertex1, int topologyVertex2) =>
            m.Topo.VertexEdges[topologyVertex1].Where(e => m.Topo.Other(e, topologyVertex1) == topologyVertex2).DefaultIfEmpty(-1).First();

        public Line EdgeLine(int topologyEdgeIndex)
        {
            var ends = m.Topo.EdgeVerts[topologyEdgeIndex];
            return new Line(m.TopologyVertices[ends.I], m.TopologyVertices[ends.J]);
        }

        /// <summary>Exactly two triangles that run along the edge in opposite directions.</summary>
        public bool IsSwappableEdge(int topologyEdgeIndex)
        {
            var faces = m.Topo.EdgeFaces[topologyEdgeIndex];
            return faces.Count == 2 && faces.All(f => m.F[f].IsTriangle)
                && m.Direction(faces[0], topologyEdgeIndex) == -m.Direction(faces[1], topologyEdgeIndex);
        }

        /// <summary>Replaces the edge by the one between the two opposite vertices; edge indices stay.</summary>
        public bool SwapEdge(int topologyEdgeIndex)
        {
            if (!IsSwappableEdge(topologyEdgeIndex))
                return false;
            var t = m.Topo;
            int e = topologyEdgeIndex, f1 = t.EdgeFaces[e][0], f2 = t.EdgeFaces[e][1];
            int k1 = Array.IndexOf(t.FaceEdges[f1], e), k2 = Array.IndexOf(t.FaceEdges[f2], e);
            // f1 runs a, b, c and f2 runs b, a, d; they become c, a, d and d, b, c
            int a = m.F[f1][k1], c = m.F[f1][(k1 + 2) % 3], b = m.F[f2][k2], d = m.F[f2][(k2 + 2) % 3];
            int bc = t.FaceEdges[f1][(k1 + 1) % 3], ca = t.FaceEdges[f1][(k1 + 2) % 3];
            int ad = t.FaceEdges[f2][(k2 + 1) % 3], db = t.FaceEdges[f2][(k2 + 2) % 3];
            m.F[f1] = new MeshFace(c, a, d);
            m.F[f2] = new MeshFace(d, b, c);
            t.FaceEdges[f1] = new[] { ca, ad, e };
            t.FaceEdges[f2] = new[] { db, bc, e };
            t.EdgeFaces[ad][t.EdgeFaces[ad].IndexOf(f2)] = f1;
            t.EdgeFaces[bc][t.EdgeFaces[bc].IndexOf(f1)] = f2;
            t.EdgeVerts[e] = new IndexPair(t.VertexTopo[c], t.VertexTopo[d]);
            t.Swapped();
            return true;
        }
    }
}
