/*
 * Integration tests for the Meshell commands. Each test builds a host document, imports OBJ lines,
 * and runs commands through the host's command line. It then checks the resulting meshes' face
 * counts and per-edge face counts. Most tests go through Run, so document creation, import and
 * script execution happen in that order.
 */
using System;
using System.IO;
using System.Linq;
using Meshell.Example;
using Rhino;
using Rhino.Geometry;
using Xunit;

// the host's document and command line are one per process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Meshell.Tests
{
    public class CommandTests
    {
        static readonly string[] Cube = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cube.obj"));

        // three wings on the edge x = 0, z = 0: two triangles, one triangle, two quads
        static readonly string[] Fan =
        {
            "v 0 0 0", "v 0 1 0", "v 1 0 0", "v 1 1 0", "v -1 0 0", "v 0 0 1", "v 0 1 1", "v 0 0 2", "v 0 1 2",
            "f 1 3 4", "f 1 4 2", "f 2 5 1", "f 1 2 7 6", "f 6 7 9 8",
        };

        // three surfaces on the edge x = 0, z = 0
        static readonly string[] FanSurfaces =
        {
            "v 0 0 0", "v 0 1 0", "v 1 0 0", "v 1 1 0", "v -1 0 0", "v -1 1 0", "v 0 0 1", "v 0 1 1",
            "o a", "f 1 3 4 2", "o b", "f 2 6 5 1", "o c", "f 1 2 8 7",
        };

        /// <summary>
        /// Each object is a separate array of OBJ lines, and each array is imported before the
        /// script runs, so the command sees all of them.
        /// </summary>
        static RhinoDoc Run(string script, params string[][] objects)
        {
            var doc = Program.Load();
            foreach (var obj in objects)
                Program.Import(doc, obj);
            RhinoApp.RunScript(script, false);
            return doc;
        }

        static Mesh[] Meshes(RhinoDoc doc) => doc.Objects.Select(o => o.Geometry).OfType<Mesh>().ToArray();

        /// <summary>
        /// Gives, for each topology edge, the number of faces meeting there: 1 marks a border, 2 a
        /// manifold edge, 3 or more a non-manifold junction.
        /// </summary>
        static int[] FacesPerEdge(Mesh mesh) =>
            Enumerable.Range(0, mesh.TopologyEdges.Count).Select(e => mesh.TopologyEdges.GetConnectedFaces(e).Length).ToArray();

        [Fact]
        public void MeshellManifolds_replaces_the_mesh_by_its_manifold_parts()
        {
            var doc = Run("MeshellManifolds", Fan);
            // Fan's five faces split into the lone triangle, the two-triangle pair and the
            // two-quad pair, so sorted sizes are 1, 2, 2.
            Assert.Equal(new[] { 1, 2, 2 }, Meshes(doc).Select(m => m.Faces.Count).OrderBy(n => n));
            // Three objects in all means the original mesh no longer remains beside its parts.
            Assert.Equal(3, doc.Objects.Count());
        }

        [Fact]
        public void MeshellAuto_makes_one_closed_selected_mesh_near_BaseSize()
        {
            var doc = Run("MeshellAuto BaseSize 0.25", Cube);
            var added = Assert.Single(doc.Objects, o => o.Geometry is Mesh);
            Assert.True(added.IsSelected);
            var mesh = (Mesh)added.Geometry;
            // Two faces on every edge means the result is closed, with no border or non-manifold
            // edge.
            Assert.All(FacesPerEdge(mesh), n => Assert.Equal(2, n));
            double mean = Enumerable.Range(0, mesh.TopologyEdges.Count).Average(e => mesh.TopologyEdges.EdgeLine(e).Length);
            Assert.InRange(mean, 0.2, 0.3);
            Assert.InRange(mesh.Faces.Count, 150, 300);
        }

        [Fact]
        public void Nothing_selected_changes_nothing()
        {
            var doc = Program.Load();
            Program.Import(doc, Fan);
            doc.Objects.UnselectAll();
            var output = new StringWriter();
            // Console output is redirected so the printed message can be checked.
            Console.SetOut(output);
            RhinoApp.RunScript("MeshellManifolds", false);
            RhinoApp.RunScript("MeshellAuto", false);
            Assert.Contains("Meshell: No mesh selected.", output.ToString());
            // The face count still equals Fan's five "f" lines, so neither command altered the
            // mesh.
            Assert.Equal(Fan.Count(l => l.StartsWith("f")), Assert.Single(Meshes(doc)).Faces.Count);
        }

        [Fact]
        public void Remesh_Off_keeps_the_stitched_faces_and_small_parts_go()
        {
            // a part of four faces, 0.04 wide: under 0.05 BaseSize² in area
            var small = new[] { "v 5 5 5", "v 5.04 5 5", "v 5.04 5.04 5", "v 5 5.04 5", "v 5.02 5.02 5", "f 1 2 5", "f 2 3 5", "f 3 4 5", "f 4 1 5" };
            var mesh = Meshes(Run("MeshellAuto BaseSize 0.25 Remesh Off", Cube, small)).Last();
            // 6 * 4 * 4 * 2 is 192: six sides with a four by four grid each, and two faces per
            // cell.
            Assert.Equal(6 * 4 * 4 * 2, mesh.Faces.Count);
            Assert.All(FacesPerEdge(mesh), n => Assert.Equal(2, n));
        }

        [Fact]
        public void Remeshed_parts_still_share_their_non_manifold_edge()
        {
            var mesh = Meshes(Run("MeshellAuto BaseSize 0.9", FanSurfaces)).Single();
            var junction = Enumerable.Range(0, mesh.TopologyEdges.Count).Where(e => mesh.TopologyEdges.GetConnectedFaces(e).Length == 3).ToList();
            // The shared edge runs from (0,0,0) to (0,1,0). Remeshing may split it, but the
            // three-face edges must still sum to length 1 to six decimals.
            Assert.Equal(1.0, junction.Sum(e => mesh.TopologyEdges.EdgeLine(e).Length), 6);
        }
    }
}
