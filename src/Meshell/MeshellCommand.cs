/*
 * Turns the selected surfaces, polysurfaces or meshes of a Rhino document into one triangle mesh
 * that is joined at small gaps and along intersections, then adds that mesh to the document and
 * selects it. RunCommand drives a fixed pipeline. It meshes each object, sorts the meshes by area
 * and appends them, then welds edges at growing tolerances. Next it splits the result into patches
 * with get_manifolds and copy_faces and pulls each patch's naked vertices onto the others. It then
 * recombines the patches and cuts along self-intersections. Finally it cleans up small parts,
 * short non-manifold edges, thin triangles and slivers, and can remesh each patch. The option
 * fields, filled at the selection prompt, and the doc field, stored at the start of RunCommand,
 * are shared state that nearly every helper reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Meshell
{
    /// <summary>
    /// ScriptRunner style lets the command call RhinoApp.RunScript while it runs, which match_edges
    /// relies on to invoke _MatchMeshEdge.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class MeshellCommand : Command
    {
        /// <summary>
        /// Stores the newly created object in the static Instance, so Instance refers to the last
        /// MeshellCommand constructed.
        /// </summary>
        public MeshellCommand()
        {
            Instance = this;
        }

        ///<summary>The only instance of the MeshellCommand command.</summary>
        public static MeshellCommand Instance { get; private set; }

        /// <summary>
        /// The name users type is MeshellAuto, not the class name.
        /// </summary>
        public override string EnglishName => "MeshellAuto";

        /// <summary>
        /// Returns Failure only when one of the selected objects cannot be meshed. Cancelling the
        /// prompt, an empty selection and a failed AddMesh all still return Success, and in those
        /// cases nothing is added to the document.
        /// </summary>
        protected override Result RunCommand(RhinoDoc document, RunMode mode)
        {
            // Two plug-ins are looked up by name and loaded if needed before any geometry work
            // starts. The results of LoadPlugIn are not checked, so a failed load does not stop
            // the command.
            Guid mt_id = PlugIn.IdFromName("MeshTools");
            if (!PlugIn.GetPlugInInfo(mt_id).IsLoaded)
            {
                PlugIn.LoadPlugIn(mt_id, true, false);
            }
            Guid mcmd_id = PlugIn.IdFromName("MeshCommands");
            if (!PlugIn.GetPlugInInfo(mcmd_id).IsLoaded)
            {
                PlugIn.LoadPlugIn(mcmd_id, true, false);
            }

            // Kept in a field because helpers such as match_edges add and delete temporary objects
            // in the document without receiving it as a parameter.
            doc = document;

            ObjRef[] obj_refs = select_surfaces();
            // A null array means the user cancelled at the prompt.
            if (obj_refs == null)
                return Result.Success;

            if (obj_refs.Length == 0)
                return Result.Success;

            // Each entry pairs a mesh with its surface area. Only the area is requested from
            // AreaMassProperties.Compute, and that area serves only as the sort key.
            var sorted_meshes = new List<Tuple<double, Mesh>>();
            foreach (ObjRef o in obj_refs)
            {
                var mesh = mesh_object(o);
                if (mesh != null)
                {
                    double area = AreaMassProperties.Compute(mesh, true, false, false, false).Area;
                    sorted_meshes.Add(new Tuple<double, Mesh>(area, mesh));
                }
                else
                {
                    RhinoApp.WriteLine("Meshell: Error while creating a mesh from one of the selected surfaces.");
                    // One object that cannot be meshed aborts the whole command before anything is
                    // appended, stitched or added to the document.
                    return Result.Failure;
                }
            }

            // Ascending order puts the smallest meshes first, so their faces get the lowest
            // indices in stitched_mesh.
            sorted_meshes = sorted_meshes.OrderBy(i => i.Item1).ToList();
            RhinoApp.WriteLine("Meshell: Meshed " + sorted_meshes.Count.ToString() + " surfaces.");

            doc.Objects.UnselectAll();

            // Create one mesh from all the meshes
            Mesh stitched_mesh = new Mesh();
            stitched_mesh.Append(sorted_meshes.Select(tuple => tuple.Item2));
            // Runs MatchEdges four times with a tolerance that grows tenfold each pass, so
            // near-coincident edges are matched before wider gaps are closed. With GapsTol 0.01, i
            // = 3, 2, 1, 0 gives 0.00001, 0.0001, 0.001 and finally 0.01.
            for (int i = 3; i >= 0 ; i--)
            {
                double tol = tol_gap_option.CurrentValue / Math.Pow(10, i);
                stitched_mesh.MatchEdges(tol, false);
            }
            // Welds the matched edges. Vertices within IntersectTol are aligned and merged,
            // zero-area and duplicate faces are removed, and quads are split into triangles.
            cleanup_mesh(stitched_mesh, tol_int_option.CurrentValue);
            RhinoApp.WriteLine("Meshell: Stitched tangential gaps.");

            // split non-manifold
            var mesh_parts = get_manifolds(stitched_mesh).Select(faces => copy_faces(stitched_mesh, faces, out _)).ToList();

            int mesh_count = mesh_parts.Count;
            RhinoApp.WriteLine("Meshell: Detected {0} manifolds.", mesh_count);

            // move edges of manifold parts onto surfaces
            for (int j = mesh_count - 1; j >= 0; j--)
            {
                // Visits every ordered pair of distinct parts, so N parts give N*(N-1) calls; for
                // 3 parts that is 6. pull_edges moves naked vertices of mesh_parts[k] onto
                // mesh_parts[j]. Parts are changed in place, so later calls see vertices already
                // moved by earlier ones.
                for (int k = mesh_count - 1; k >= 0; k--)
                {
                    if (j == k)
                        continue;
                    pull_edges(mesh_parts[j], mesh_parts[k]);
                }
            }
            RhinoApp.WriteLine("Meshell: Pulled edges to surfaces.");

            Mesh comb_mesh = new Mesh();
            // The pulled parts now slightly overlap their neighbours. Appending them into one mesh
            // lets resolve_self_intersections cut every part along those crossings in a single
            // step.
            comb_mesh.Append(mesh_parts);
            resolve_self_intersections(comb_mesh);
            RhinoApp.WriteLine("Meshell: Stitched non-manifolds.");

            // remove small disconnected parts from the mesh
            remove_small_manifolds(comb_mesh);

            // The cleanup order matters. Short non-manifold edges are collapsed first, then badly
            // shaped triangles at the seams are improved by edge swaps, then slivers along the
            // seams are deleted. A final remove_small_manifolds drops patches that the deletions
            // left small or isolated.
            collapse_short_nonmanifold_edges(comb_mesh);

            optimize_by_swapping_edges(comb_mesh);

            clean_artefacts_around_intersections(comb_mesh);

            remove_small_manifolds(comb_mesh);

            // The Remesh toggle defaults to On. When it is off, the cleaned mesh is added as it
            // stands.
            if (remesh_option.CurrentValue)
            {
                // remesh the manifolds to get a regular poly mesh
                int remesh_count = remesh_every_manifold(comb_mesh);
                RhinoApp.WriteLine("Meshell: Remeshed {0} manifolds into {1} faces.",
                                   remesh_count, comb_mesh.Faces.Count);
            }

            doc.Objects.UnselectAll();
            // A Guid.Empty result means the mesh was not added. The command still reports Success
            // and re-enables redraw in that case.
            Guid new_mesh_obj = doc.Objects.AddMesh(comb_mesh, null, null, false, false);
            if (new_mesh_obj == Guid.Empty)
            {
                RhinoApp.WriteLine("Meshell: Problem adding final mesh to the scene.");
            }
            else
            {
                doc.Objects.Select(new_mesh_obj);
                RhinoApp.WriteLine("Meshell: Done.");
            }

            doc.Views.EnableRedraw(true, true, true);
            return Result.Success;
        }

        /// <summary>
        /// The four options are bound by ref, so values the user types at the prompt are written
        /// straight into the option fields and read later by every helper. The geometry filter
        /// accepts surfaces and meshes. Group selection is off, and objects selected before the
        /// command starts are accepted.
        /// </summary>
        private ObjRef[] select_surfaces()
        {
            GetObject go = new GetObject();
            go.AddOptionToggle("Remesh", ref remesh_option);
            go.AddOptionDouble("BaseSize", ref base_size_option);
            go.AddOptionDouble("GapsTol", ref tol_gap_option);
            go.AddOptionDouble("IntersectTol", ref tol_int_option);
            go.SetCommandPrompt("Select surfaces, polysurfaces, or meshes");
            go.GeometryFilter = ObjectType.Surface |
                                ObjectType.Mesh;
            go.GroupSelect = false;
            go.EnablePreSelect(true, true);

            // GetMultiple(1, 0) asks for at least one object with no upper limit. Choosing an
            // option re-shows the prompt, and any result other than Cancel, Option or Object also
            // loops. The method only returns on cancel (null) or on a picked set.
            while (true)
            {
                GetResult res = go.GetMultiple(1, 0);
                if (res == GetResult.Cancel)
                    return null;
                if (res == GetResult.Option)
                    continue;
                if (res == GetResult.Object)
                {
                    RhinoApp.WriteLine("Selected " + go.ObjectCount.ToString() + " surfaces to mesh.");
                    return go.Objects();
                }
            }
        }

        /// <summary>
        /// Prefers a mesh the object already carries and duplicates it, so later in-place edits
        /// never touch the document's geometry. Otherwise it meshes the surface with edge lengths
        /// tied to BaseSize: with BaseSize 0.2 and GapsTol 0.01, edges run from 0.1 to 0.2 and the
        /// tolerance is max(0.01, 0.01) = 0.01. It returns null for objects with neither a mesh nor
        /// a surface, and for empty or invalid results.
        /// </summary>
        private Mesh mesh_object(ObjRef obj)
        {
            // initially use these values for meshing, but adapt by the object's size.
            MeshingParameters mp = new MeshingParameters(1.0, base_size_option.CurrentValue / 2.0)
            {
                JaggedSeams = false,
                ComputeCurvature = false,
                MinimumEdgeLength = base_size_option.CurrentValue / 2.0,
                MaximumEdgeLength = base_size_option.CurrentValue * 1.0,
                RefineAngle = 0.26179916666666664, // 15 degrees
                GridAspectRatio = 3.0,
                Tolerance = Math.Max(base_size_option.CurrentValue * 0.05, tol_gap_option.CurrentValue)
            };

            // some surfaces are already meshed, e.g. subd's
            // take the existing mesh if its available over re-creating it from the surface
            Mesh mesh; 
            if (obj.Mesh() != null)
            {
                mesh = obj.Mesh().DuplicateMesh();
            } else if (obj.Surface() != null)
            {
                mesh = Mesh.CreateFromSurface(obj.Surface(), mp);
            } else  
            {
                return null;
            }

            if (mesh.Faces.Count == 0 || !mesh.IsValid)
            {
                RhinoApp.WriteLine("Meshell: Preparing the mesh failed.");
                return null;
            }
            // Triangulating here matters because later steps such as pull_edges and weld_holes
            // read only corners 0 to 2 of each face.
            mesh.Faces.ConvertQuadsToTriangles();
            mesh.UnifyNormals();
            return mesh;
        }

        /// <summary>
        /// Separating-axis test on two axis-aligned boxes. The comparisons are strict, so boxes
        /// that only touch still overlap. For example, a.Max.X = 1 and b.Min.X = 1 do not trigger
        /// the first early return.
        /// </summary>
        private bool aabb_overlap(BoundingBox a, BoundingBox b)
        {
            if (a.Max.X < b.Min.X) return false; // a is left of b
            if (a.Min.X > b.Max.X) return false; // a is right of b
            if (a.Max.Y < b.Min.Y) return false; // a is above b
            if (a.Min.Y > b.Max.Y) return false; // a is below b
            if (a.Max.Z < b.Min.Z) return false; // a is in front of b
            if (a.Min.Z > b.Max.Z) return false; // a is behind b
            return true;
        }

        /// <summary>
        /// Carries the result of an RTree search from SearchCallback back to the caller through the
        /// search tag.
        /// </summary>
        private class SearchData
        {
            public SearchData()
            {
                Index = -1;
            }

            /// <summary>
            /// Starts at -1, which stays in place when the search reports no element.
            /// </summary>
            public int Index { get; set; }
        }

        /// <summary>
        /// Overwrites Index on every reported hit without cancelling the search. After a search,
        /// Index therefore holds the id of the last element reported, not necessarily the closest
        /// one.
        /// </summary>
        private static void SearchCallback(object sender, RTreeEventArgs e)
        {
            var search_data = e.Tag as SearchData;
            if (search_data != null)
            {
                search_data.Index = e.Id;
            }
        }

        /// <summary>
        /// Smaller meshes are cut by the larger meshes to prevent creation of new points
        /// through the Mesh.Split. This can help preserve the mesh densities.
        /// </summary>
        /// <returns>The split mesh, or the original mesh if splitting failed</returns>
        private Mesh split_mesh(Mesh mesh, List<Mesh> cutters)
        {
            // Splits with a tolerance of 1e-8 and without splitting at coplanar areas. The
            // original mesh is returned if Split yields nothing, if the pieces together have fewer
            // faces than the input, or if the reassembled mesh is invalid. Cleanup with tolerance
            // 0 skips vertex alignment and merging, so split pieces keep separate vertices along
            // the cuts.
            Mesh[] split = mesh.Split(cutters, 1e-8, false, null, CancellationToken.None, null);
            if (split == null || split.Length == 0)
                return mesh;
            // splitting must have failed, abort it
            if (split.Sum(s => s.Faces.Count) < mesh.Faces.Count)
                return mesh;

            Mesh new_mesh = new Mesh();
            new_mesh.Append(split);
            cleanup_mesh(new_mesh, 0.0);
            if (!new_mesh.IsValid)
            {
                return mesh;
            }
            new_mesh.Compact();
            return new_mesh;
        }

        /// <summary>
        /// Finds the curves where the mesh crosses itself within IntersectTol and splits the faces
        /// along them, so crossing parts share edges. The mesh is replaced in place with CopyFrom.
        /// It stays unchanged when the search fails, finds nothing, or the split would lose faces.
        /// </summary>
        void resolve_self_intersections(Mesh mesh)
        {
            // inject polylines into the mesh at intersections
            if (!mesh.GetSelfIntersections(tol_int_option.CurrentValue,
                out Polyline[] intersections, false, out _, false, out _, null, CancellationToken.None, null)
               )
                return;

            // if no intersections, don't do anything
            if (intersections == null || intersections.Length == 0)
                return;

            var pl_crvs = new List<PolylineCurve>();
            foreach (Polyline pl in intersections)
            {
                pl_crvs.Add(new PolylineCurve(pl));
            }

            Mesh new_mesh = new Mesh();
            new_mesh.Append(mesh.SplitWithProjectedPolylines(pl_crvs, tol_int_option.CurrentValue));
            // only accept the split if no faces were lost
            if (new_mesh.Faces.Count >= mesh.Faces.Count)
            {
                // Welding at twice IntersectTol merges the vertices the split created on both
                // sides of each cut. For example, IntersectTol 1e-8 aligns vertices within 2e-8.
                cleanup_mesh(new_mesh, tol_int_option.CurrentValue * 2.0);
                mesh.CopyFrom(new_mesh);
            }
        }

        /// <summary>
        /// Splits each mesh by the other, with splitting at coplanar areas enabled, and replaces
        /// each one in place only if its reassembled pieces keep at least the original face count
        /// and are valid after cleanup. It returns true whenever either split produced pieces, even
        /// if neither mesh was replaced. pts is returned empty.
        /// </summary>
        bool intersect_meshes(Mesh mesh1, Mesh mesh2, out List<Point3d> pts)
        {
            pts = new List<Point3d>();

            Mesh[] new_mesh1 = mesh1.Split(new Mesh[] { mesh2 },
                                                       tol_int_option.CurrentValue, true, null, CancellationToken.None, null);
            Mesh[] new_mesh2 = mesh2.Split(new Mesh[] { mesh1 },
                                                       tol_int_option.CurrentValue, true, null, CancellationToken.None, null);
            if (new_mesh1 == null && new_mesh2 == null)
            {
                return false;
            }
            // This check returns false when both splits produced no pieces, whether as null or as
            // an empty array.
            if ((new_mesh1 == null || new_mesh1.Length == 0) && (new_mesh2 == null || new_mesh2.Length == 0))
            {
                return false;
            }
            if (new_mesh1 != null)
            {
                Mesh mesh = new Mesh();
                mesh.Append(new_mesh1);
                if (mesh.Faces.Count >= mesh1.Faces.Count)
                {
                    cleanup_mesh(mesh, tol_int_option.CurrentValue);
                    if (mesh.IsValid)
                        mesh1.CopyFrom(mesh);
                }
            }
            if (new_mesh2 != null)
            {
                Mesh mesh = new Mesh();
                mesh.Append(new_mesh2);
                if (mesh.Faces.Count >= mesh2.Faces.Count)
                {
                    cleanup_mesh(mesh, tol_int_option.CurrentValue);
                    if (mesh.IsValid)
                        mesh2.CopyFrom(mesh);
                }
            }
            
            return true;
        }

        /// <summary>
        /// Intersect 2 meshes with an alternative method
        /// <para> Sometimes the regular method fails on meshes with holes </para>
        /// </summary>
        bool intersect_meshes_alt(Mesh mesh1, Mesh mesh2, out List<Point3d> pts)
        {
            bool intersected = Intersection.MeshMesh(new List<Mesh> { mesh1, mesh2 }, tol_int_option.CurrentValue,
                out Polyline[] intersections, true, out Polyline[] overlaps, false, out _, null, CancellationToken.None, null);
            pts = new List<Point3d>();

            bool remesh1 = false;
            bool remesh2 = false;

            // Overlap polylines alone do not count; at least one intersection polyline is required
            // before any splitting happens.
            if (!intersected || intersections == null || intersections.Length == 0)
            {
                return false;
            }

            if (overlaps != null)
            {
                intersections = intersections.Concat(overlaps).ToArray();
            }

            var pl_crvs = new List<PolylineCurve>();
            foreach (Polyline pl in intersections)
            {
                pl_crvs.Add(new PolylineCurve(pl));
            }

            Mesh[] new_mesh1 = mesh1.SplitWithProjectedPolylines(pl_crvs, tol_int_option.CurrentValue);
            Mesh mesh = new Mesh();
            mesh.Append(new_mesh1);
            if (mesh.Faces.Count >= mesh1.Faces.Count)
            {
                mesh.Faces.ConvertQuadsToTriangles();
                mesh.UnifyNormals();
                if (mesh.IsValid)
                    remesh1 = true;
            }

            Mesh[] new_mesh2 = mesh2.SplitWithProjectedPolylines(pl_crvs, tol_int_option.CurrentValue);
            Mesh mesh_2 = new Mesh();
            mesh_2.Append(new_mesh2);
            if (mesh_2.Faces.Count >= mesh2.Faces.Count)
            {
                mesh_2.Faces.ConvertQuadsToTriangles();
                mesh_2.UnifyNormals();
                if (mesh_2.IsValid)
                    remesh2 = true;
            }

            // Both meshes are replaced together or not at all, so the two sides of each cut stay
            // consistent with each other.
            if (remesh1 && remesh2)
            {
                mesh1.CopyFrom(mesh);
                mesh2.CopyFrom(mesh_2);
                foreach (Polyline pl in intersections)
                {
                    pts.AddRange(pl);
                }
                return true;
            } else
            {
                return intersect_meshes(mesh1, mesh2, out pts);
            }
        }

        /// <summary>
        /// Builds an RTree of the mesh vertex positions and searches a sphere of radius tol around
        /// each point. An index is added only when Search returns true. That index is the last
        /// vertex the callback reported, or -1 if no vertex lay inside the sphere.
        /// </summary>
        List<int> closest_vertices(Mesh mesh, IEnumerable<Point3d> pts, double tol)
        {
            List<int> indices = new List<int>();
            var tree = RTree.CreateFromPointArray(mesh.Vertices.ToPoint3dArray());
            foreach (Point3d pt in pts)
            {
                var search_data = new SearchData();
                if (tree.Search(new Sphere(pt, tol), SearchCallback, search_data))
                {
                    indices.Add(search_data.Index);
                }
            }
            return indices;
        }

        /// <summary>
        /// Match the gaps between the outer edges of 2 meshes
        /// <para> Uses the MatchMeshEdge command on temporary document objects </para>
        /// </summary>
        void match_edges(Mesh mesh1, Mesh mesh2)
        {
            var bbox1 = mesh1.GetBoundingBox(true);
            bbox1.Inflate(tol_gap_option.CurrentValue);
            var bbox2 = mesh2.GetBoundingBox(true);
            bbox2.Inflate(tol_gap_option.CurrentValue);
            if (!aabb_overlap(bbox1, bbox2))
            {
                return;
            }

            var id1 = doc.Objects.AddMesh(mesh1);
            var id2 = doc.Objects.AddMesh(mesh2);
            if (Guid.Empty == id1 || Guid.Empty == id2)
            {
                if (Guid.Empty != id1)
                    doc.Objects.Delete(id1, false);
                if (Guid.Empty != id2)
                    doc.Objects.Delete(id2, false);
                return;
            }

            // The scripted command acts on the current selection, so everything else is deselected
            // first.
            doc.Objects.UnselectAll();
            doc.Objects.Select(id1);
            doc.Objects.Select(id2);
            RhinoApp.RunScript("_MatchMeshEdge _Enter", false);
            var ro1 = new ObjRef(doc, id1);
            var ro2 = new ObjRef(doc, id2);
            if (ro1.Mesh().Faces.Count >= mesh1.Faces.Count)
                mesh1.CopyFrom(ro1.Mesh());
            if (ro2.Mesh().Faces.Count >= mesh2.Faces.Count)
                mesh2.CopyFrom(ro2.Mesh());
            doc.Objects.Delete(id1, false);
            doc.Objects.Delete(id2, false);
        }

        /// <summary>
        /// Takes a topology vertex index. is_vertex_on_nonmanifold_edge does the same test for a
        /// mesh vertex index by converting it first.
        /// </summary>
        bool is_topo_vertex_on_nonmanifold_edge(Mesh mesh, int topo_vtx)
        {
            // if any of the edges connected to this vertex is nonmanifold, then true
            return mesh.TopologyVertices.ConnectedEdges(topo_vtx).Any(e => mesh.TopologyEdges.GetConnectedFaces(e).Length > 2);
        }

        /// <summary>
        /// Faces are first mapped to their patch index. Up to 10 passes then swap the diagonal
        /// between two triangles of the same patch when both edge ends touch a non-manifold seam
        /// and the two aspect ratios differ by more than a factor of 10. For example, ratios 12 and
        /// 1 qualify, but 5 and 1 do not. Swaps are collected during a scan and applied afterwards,
        /// and a face can take part in at most one swap per pass.
        /// </summary>
        void optimize_by_swapping_edges(Mesh mesh)
        {
            // First build a manifold index list per face index
            List<int> faces2manifolds = Enumerable.Repeat(-1, mesh.Faces.Count).ToList();
            var manifolds = get_manifolds(mesh);
            for (int i = 0; i < manifolds.Count; i++)
            {
                for (int j = 0; j < manifolds[i].Count; j++)
                {
                    faces2manifolds[manifolds[i][j]] = i;
                }
            }

            int range = 10;
            int n = 0;
            int r = 0;
            for (; r < range; r++)
            {
                List<bool> processed_faces = Enumerable.Repeat(false, mesh.Faces.Count).ToList();
                List<int> edges_swapped = new List<int>();

                for (int e = 0; e < mesh.TopologyEdges.Count; e++)
                {
                    var ti = mesh.TopologyEdges.GetTopologyVertices(e);
                    int[] cf = mesh.TopologyEdges.GetConnectedFaces(e);
                    bool both_faces_triangle = false;
                    double ar1 = 0, ar2 = 0;
                    if (cf.Length == 2)
                    {
                        if (mesh.Faces[cf[0]].IsTriangle)
                        {
                            if (mesh.Faces[cf[1]].IsTriangle)
                            {
                                both_faces_triangle = true;
                                // The tiny 1e-100 offset keeps ar1 / ar2 finite when an aspect
                                // ratio is zero.
                                ar1 = mesh.Faces.GetFaceAspectRatio(cf[0]) + 1e-100;
                                ar2 = mesh.Faces.GetFaceAspectRatio(cf[1]) + 1e-100;
                            }
                        }
                    }

                    // (1) only edges between faces of the same manifold
                    // (2) if both end vertices touch a non-manifold edge
                    // (3) if the edge is swappable
                    if (both_faces_triangle && faces2manifolds[cf[0]] == faces2manifolds[cf[1]] &&
                        !processed_faces[cf[0]] && !processed_faces[cf[1]] &&
                        is_topo_vertex_on_nonmanifold_edge(mesh, ti.I) && 
                        is_topo_vertex_on_nonmanifold_edge(mesh, ti.J) && 
                       mesh.TopologyEdges.IsSwappableEdge(e))
                    {
                        if ((ar1 / ar2 < 0.1) || (ar1 / ar2 > 10))
                        {
                            edges_swapped.Add(e);
                            processed_faces[cf[0]] = true;
                            processed_faces[cf[1]] = true;
                            n++;
                        }
                    }
                }

                // Stops as soon as a pass finds nothing to swap. The logged r is then the number
                // of passes that did swap, or 10 if every pass did.
                if (edges_swapped.Count == 0)
                    break;
                foreach (int e in edges_swapped)
                {
                    mesh.TopologyEdges.SwapEdge(e);
                }
            }
            RhinoApp.WriteLine("Meshell: Swapped " + n.ToString() + " edges in " + r.ToString() + " iterations");
        }

        /// <summary>
        /// Decides whether the topology vertex may slide along topo_edge during a collapse. Its
        /// other edges with exactly two faces are ignored. Any other edge makes the vertex stuck if
        /// it has fewer than two faces, has a face count different from target_faces, or is not
        /// parallel or antiparallel to topo_edge within 5 degrees. The vertex is free only when
        /// exactly one such continuing edge exists. Zero such edges means a seam end, and two or
        /// more means a junction.
        /// </summary>
        bool is_vertex_stuck(Mesh mesh, int topo_vtx, int topo_edge, int target_faces)
        {
            // if any of the edges connected to this vertex is boundary, then the vertex is stuck
            int[] connected_edges = mesh.TopologyVertices.ConnectedEdges(topo_vtx);
            var edge_tan = mesh.TopologyEdges.EdgeLine(topo_edge).UnitTangent;

            int boundary_count = 0;
            foreach (int other_e in connected_edges)
            {
                if (other_e == topo_edge)
                    continue;

                int[] cf = mesh.TopologyEdges.GetConnectedFaces(other_e);
                // if the edge is manifold, no problem
                if (cf.Length == 2)
                    continue;

                // if edge has only 1 or no connected faces, we can't ever collapse it
                if (cf.Length < 2)
                    return true;

                // if the edge connects a different number of faces, the vertex is stuck
                if (cf.Length != target_faces)
                    return true;

                // if the non-manifold edges are not collinear, the vertex is stuck
                if (mesh.TopologyEdges.EdgeLine(other_e).UnitTangent.IsParallelTo(edge_tan, 5.0 * Math.PI / 180.0) == 0)
                    return true;

                boundary_count++;
            }

            // the vertex can only move if exactly one matching edge continues the line
            return (boundary_count != 1);
        }

        /// <summary>
        /// Requires every face on the edge to be a triangle. It also requires the number of
        /// vertices adjacent to both ends to equal the number of faces on the edge. Each triangle
        /// supplies one opposite vertex, so a three-face seam edge with three opposite vertices and
        /// no other shared neighbour passes (3 == 3). An extra shared neighbour would cause folded
        /// or duplicate edges after the collapse.
        /// </summary>
        bool is_edge_collapsable(Mesh mesh, int edge_id)
        {
            // the edge is boundary or an edge with 3 faces (e.g. three quarter pipe cuts)
            IndexPair vti = mesh.TopologyEdges.GetTopologyVertices(edge_id);
            int[] cf = mesh.TopologyEdges.GetConnectedFaces(edge_id);

            // not triangles
            if (!cf.All(t => mesh.Faces[t].IsTriangle))
            {
                return false;
            }

            var vc1 = mesh.TopologyVertices.ConnectedTopologyVertices(vti.I);
            var vc2 = mesh.TopologyVertices.ConnectedTopologyVertices(vti.J);
            var common_v = vc1.Intersect(vc2).ToArray();
            // when edge is collapsed, each connected face will have 2 matching vertices
            return (common_v.Length == cf.Length);
        }

        /// <summary>
        /// For each triangle around either end that does not contain both ends, it moves the single
        /// end it contains to collapsed_pos and compares the cross-product normals before and
        /// after. A dot product of zero or less means the face would flip or become degenerate, and
        /// the collapse is rejected. Triangles containing both ends are skipped because the caller
        /// deletes them.
        /// </summary>
        bool will_edge_collapse_be_ok(Mesh mesh, int edge_id, Point3f collapsed_pos)
        {
            IndexPair vti = mesh.TopologyEdges.GetTopologyVertices(edge_id);

            List<int> connected_faces = mesh.TopologyVertices.ConnectedFaces(vti.I).Union(
                                        mesh.TopologyVertices.ConnectedFaces(vti.J)).Distinct().ToList();

            foreach (int fa in connected_faces)
            {
                MeshFace f = mesh.Faces[fa];
                int v1 = mesh.TopologyVertices.TopologyVertexIndex(f.A);
                int v2 = mesh.TopologyVertices.TopologyVertexIndex(f.B);
                int v3 = mesh.TopologyVertices.TopologyVertexIndex(f.C);

                var intersect_count = new int[] { v1, v2, v3 }.Intersect(vti).Count();

                if (intersect_count != 2)
                {
                    Point3f pt1 = mesh.Vertices[f.A];
                    Point3f pt2 = mesh.Vertices[f.B];
                    Point3f pt3 = mesh.Vertices[f.C];

                    Vector3d nrm_p = Vector3d.CrossProduct(pt2 - pt1, pt3 - pt1);

                    if (v1 == vti.I || v1 == vti.J)
                    {
                        pt1 = collapsed_pos;
                    }
                    else if (v2 == vti.I || v2 == vti.J)
                    {
                        pt2 = collapsed_pos;
                    }
                    else if (v3 == vti.I || v3 == vti.J)
                    {
                        pt3 = collapsed_pos;
                    }

                    Vector3d nrm_np = Vector3d.CrossProduct(pt2 - pt1, pt3 - pt1);

                    if (Vector3d.Multiply(nrm_p, nrm_np) <= 0.0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The base tolerance is 0.4 * BaseSize, used at four scales. BaseSize 0.2 gives 0.00008,
        /// 0.0008, 0.008 and 0.08. At each scale, passes repeat until none deletes a face. Each
        /// pass collapses short, collapsable non-manifold edges by moving the free end or ends,
        /// using is_vertex_stuck to choose which end moves. The faces of each collapsed edge are
        /// deleted, and cleanup at 1e-12 merges the now-coincident vertices.
        /// </summary>
        void collapse_short_nonmanifold_edges(Mesh mesh)
        {
            int collapsed_n = 0;
            double base_tol = base_size_option.CurrentValue * 0.4;
            for (int i = 3; i >= 0; i--)
            {
                double tol = base_tol / Math.Pow(10, i);
                while (true)
                {
                    // Topology data is not refreshed during a pass. Marking both ends of each
                    // collapsed edge keeps a vertex from being moved twice before the faces are
                    // deleted and the mesh is cleaned.
                    bool[] modified_verts = new bool[mesh.TopologyVertices.Count];
                    var faces_to_delete = new List<int>();

                    for (int eid = 0; eid < mesh.TopologyEdges.Count; eid++)
                    {
                        int[] cf = mesh.TopologyEdges.GetConnectedFaces(eid);
                        if (cf.Length > 2)
                        {
                            var vti = mesh.TopologyEdges.GetTopologyVertices(eid);
                            var p1 = mesh.TopologyVertices[vti.I];
                            var p2 = mesh.TopologyVertices[vti.J];
                            // collapse this edge if condition is true
                            if (is_edge_collapsable(mesh, eid) && p1.DistanceTo(p2) < tol)
                            {
                                bool vert_i_stuck = is_vertex_stuck(mesh, vti.I, eid, cf.Length) || modified_verts[vti.I];
                                bool vert_j_stuck = is_vertex_stuck(mesh, vti.J, eid, cf.Length) || modified_verts[vti.J];
                                if (!vert_i_stuck && !vert_j_stuck)
                                {
                                    // both ends move to the middle of the edge
                                    Point3f mid_pt = (p1 + p2) * 0.5f;
                                    if (will_edge_collapse_be_ok(mesh, eid, mid_pt))
                                    {
                                        // collapsed_n counts moved ends: 2 when both move to the
                                        // midpoint, 1 when one end moves onto the other. An edge
                                        // whose two ends are both stuck is left alone.
                                        collapsed_n += 2;
                                        faces_to_delete.AddRange(cf);
                                        // Every mesh vertex that shares the topology vertex is
                                        // moved, so coincident copies along seams stay together.
                                        foreach (int vi in mesh.TopologyVertices.MeshVertexIndices(vti.I))
                                        {
                                            mesh.Vertices.SetVertex(vi, mid_pt);
                                        }
                                        foreach (int vi in mesh.TopologyVertices.MeshVertexIndices(vti.J))
                                        {
                                            mesh.Vertices.SetVertex(vi, mid_pt);
                                        }
                                        modified_verts[vti.I] = true;
                                        modified_verts[vti.J] = true;
                                    }
                                }
                                else if (!vert_i_stuck && vert_j_stuck)
                                {
                                    // move the first end onto the stuck second end
                                    if (will_edge_collapse_be_ok(mesh, eid, p2))
                                    {
                                        collapsed_n++;
                                        faces_to_delete.AddRange(cf);
                                        foreach (int vi in mesh.TopologyVertices.MeshVertexIndices(vti.I))
                                        {
                                            mesh.Vertices.SetVertex(vi, p2);
                                        }
                                        modified_verts[vti.I] = true;
                                        modified_verts[vti.J] = true;
                                    }
                                }
                                else if (vert_i_stuck && !vert_j_stuck && will_edge_collapse_be_ok(mesh, eid, p1))
                                {
                                    // move the second end onto the stuck first end
                                    collapsed_n++;
                                    faces_to_delete.AddRange(cf);
                                    foreach (int vi in mesh.TopologyVertices.MeshVertexIndices(vti.J))
                                    {
                                        mesh.Vertices.SetVertex(vi, p1);
                                    }
                                    modified_verts[vti.I] = true;
                                    modified_verts[vti.J] = true;
                                }
                            }
                        }
                    }

                    if (faces_to_delete.Count <= 0)
                        break;
                    mesh.Faces.DeleteFaces(faces_to_delete);
                    cleanup_mesh(mesh, 1e-12);
                }
            }
            RhinoApp.WriteLine($"Meshell: Collapsed {collapsed_n} manifold vertices");
        }

        /// <summary>
        /// Normalizes a mesh after edits. It triangulates, deletes zero-area faces, and aligns
        /// vertices within tol and combines identical ones only when tol is above 0. It then
        /// removes duplicate and degenerate faces, drops unused vertices and compacts. Compacting
        /// renumbers faces and vertices, so callers must not reuse index lists gathered before the
        /// call.
        /// </summary>
        void cleanup_mesh(Mesh mesh, double tol)
        {
            mesh.Faces.ConvertQuadsToTriangles();
            mesh.Faces.GetZeroAreaFaces(out int[] zero_face_ids, out _);
            mesh.Faces.DeleteFaces(zero_face_ids);            
            if (tol > 0)
            {
                mesh.Vertices.Align(tol, null);
                mesh.Vertices.CombineIdentical(true, true);
            }            
            mesh.Faces.ExtractDuplicateFaces();
            mesh.Faces.CullDegenerateFaces();
            mesh.Vertices.CullUnused();
            mesh.Compact();
            mesh.Faces.ConvertQuadsToTriangles();
        }

        /// <summary>
        /// Get the area of a face given the face index
        /// </summary>
        double face_area(Mesh mesh, int face_id)
        {
            MeshFace face = mesh.Faces[face_id];
            var pts = new Point3d[4];
            pts[0] = mesh.Vertices[face.A];
            pts[1] = mesh.Vertices[face.B];
            pts[2] = mesh.Vertices[face.C];
            double a = pts[0].DistanceTo(pts[1]);
            double b = pts[1].DistanceTo(pts[2]);
            double c = pts[2].DistanceTo(pts[0]);
            double s = 0.5 * (a + b + c);
            double area = Math.Sqrt(s * (s - a) * (s - b) * (s - c));
            if (face.IsQuad)
            {
                pts[3] = mesh.Vertices[face.D];
                a = c;
                b = pts[2].DistanceTo(pts[3]);
                c = pts[3].DistanceTo(pts[0]);
                s = 0.5 * (a + b + c);
                area += Math.Sqrt(s * (s - a) * (s - b) * (s - c));
            }
            return area;
        }

        /// <summary>
        /// Flood-fills faces breadth-first, starting from the lowest unvisited face index. It
        /// crosses only edges that are swappable and have exactly two faces, so naked edges and
        /// non-manifold seams bound each patch. Every face ends up in exactly one list. A face can
        /// be queued more than once, and the visited check on dequeue skips the repeats.
        /// </summary>
        List<List<int>> get_manifolds(Mesh mesh)
        {
            var manifolds = new List<List<int>>();
            var visited_faces = new bool[mesh.Faces.Count];
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                if (visited_faces[i])
                    continue;
                var manifold = new List<int>();
                var face_queue = new Queue<int>();
                face_queue.Enqueue(i);
                while (face_queue.Count > 0)
                {
                    int face_id = face_queue.Dequeue();
                    if (visited_faces[face_id])
                        continue;
                    visited_faces[face_id] = true;
                    manifold.Add(face_id);
                    var edge_ids = mesh.TopologyEdges.GetEdgesForFace(face_id);
                    foreach (int eid in edge_ids)
                    {
                        // the edge is manifold and not boundary?
                        if (mesh.TopologyEdges.IsSwappableEdge(eid))
                        {
                            int[] cf = mesh.TopologyEdges.GetConnectedFaces(eid);
                            if (cf.Length == 2)
                            {
                                foreach (int fid in cf)
                                {
                                    if (!visited_faces[fid])
                                        face_queue.Enqueue(fid);
                                }
                            }
                        }
                    }
                }
                manifolds.Add(manifold);
            }
            return manifolds;
        }

        /// <summary>
        /// Deletes whole patches whose summed face area is below 0.05 * BaseSize squared, or that
        /// have fewer than 3 faces. BaseSize 0.2 gives a limit of 0.002. The true argument compacts
        /// the mesh after deletion.
        /// </summary>
        void remove_small_manifolds(Mesh mesh)
        {
            var manifolds = get_manifolds(mesh);
            var faces_to_remove = new List<int>();
            double min_area = 0.05 * base_size_option.CurrentValue * base_size_option.CurrentValue;
            foreach (List<int> faces in manifolds)
            {
                double m_area = faces.Sum(fi => face_area(mesh, fi));
                
                if (m_area < min_area || faces.Count < 3)
                {
                    faces_to_remove.AddRange(faces);
                }
            }
            if (faces_to_remove.Count > 0)
            {
                int removed_n = mesh.Faces.DeleteFaces(faces_to_remove, true);
                RhinoApp.WriteLine($"Meshell: Removed {removed_n} faces from small manifold parts.");
            }
        }

        /// <summary>
        /// Uses the fast, non-accurate bounding boxes, inflated by tol on all sides, so boxes that
        /// are close but apart by less than about 2*tol still count as intersecting.
        /// </summary>
        bool do_boxes_intersect(Mesh mesh1, Mesh mesh2, double tol)
        {
            var bbox_1 = mesh1.GetBoundingBox(false);
            var bbox_2 = mesh2.GetBoundingBox(false);
            bbox_1.Inflate(tol);
            bbox_2.Inflate(tol);
            return aabb_overlap(bbox_1, bbox_2);
        }

        /// <summary>
        /// Moves naked vertices of `from` a short way outward onto the surface of `to`. Each
        /// candidate gets a direction from its adjacent triangle edges. A line of length GapsTol is
        /// cast from just behind the vertex along that direction. The first hit is used if the hit
        /// face's normal is within 55 degrees of the direction or its reverse. Vertices are placed
        /// slightly past the hit point.
        /// </summary>
        void pull_edges(Mesh to, Mesh from)
        {
            #region Perform edge pulling calculations
            from.RebuildNormals();
            to.RebuildNormals();
            // A naked vertex stays a candidate only if no vertex of `to` lies within 2 *
            // IntersectTol. The callback clears the flag on the first hit and cancels the search.
            // Vertices already touching `to` are therefore left in place.
            var can_pull_vertex = from.GetNakedEdgePointStatus();
            var tree = RTree.CreateFromPointArray(to.Vertices.ToPoint3dArray());
            for (int i = 0; i < from.Vertices.Count; i++)
            {
                if (can_pull_vertex[i])
                {
                    tree.Search(new Sphere(from.Vertices.Point3dAt(i), 2.0 * tol_int_option.CurrentValue), (sender, e) => {
                        can_pull_vertex[i] = false;
                        e.Cancel = true;
                    });
                }
            }

            var vertex_vectors = new Dictionary<int, Vector3d>();
            for (int i = 0; i < from.Faces.Count; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int fvi = from.Faces[i][k];
                    int fvi_1 = from.Faces[i][(k + 1) % 3];
                    int fvi_2 = from.Faces[i][(k + 2) % 3];
                    // For each triangle edge with a candidate end, the vector is the face normal
                    // crossed with the edge direction. It is flipped if it points toward the third
                    // corner, so it lies in the face plane and points away from the triangle.
                    // These unit vectors are summed per candidate vertex.
                    if (can_pull_vertex[fvi] || can_pull_vertex[fvi_1])
                    {
                        var c_pt = from.Vertices.Point3dAt(fvi);
                        var c_pt_n = from.Vertices.Point3dAt(fvi_1);
                        var vec = c_pt - c_pt_n;
                        vec.Unitize();
                        var face_nrm = Vector3d.CrossProduct(from.FaceNormals[i], vec);
                        face_nrm.Unitize();
                        var check_nrm = from.Vertices.Point3dAt(fvi_2) - (c_pt + c_pt_n) * 0.5;
                        if (Vector3d.Multiply(face_nrm, check_nrm) > 0.0)
                            face_nrm.Reverse();
                        if (can_pull_vertex[fvi])
                        {
                            if (!vertex_vectors.ContainsKey(fvi))
                            {
                                vertex_vectors.Add(fvi, new Vector3d());
                            }
                            vertex_vectors[fvi] += face_nrm;
                        }
                        if (can_pull_vertex[fvi_1])
                        {
                            if (!vertex_vectors.ContainsKey(fvi_1))
                            {
                                vertex_vectors.Add(fvi_1, new Vector3d());
                            }
                            vertex_vectors[fvi_1] += face_nrm;
                        }
                    }
                }
            }

            // intact_tol is the overshoot past the target surface. IntersectTol 1e-8 and GapsTol
            // 0.01 give max(2e-8, 0.001) = 0.001. The overlap this leaves is what
            // resolve_self_intersections later cuts along.
            double maxdist = tol_gap_option.CurrentValue;
            double intact_tol = Math.Max(tol_int_option.CurrentValue * 2.0, tol_gap_option.CurrentValue * 0.1);
            var pull_vertices = new Dictionary<int, Point3d>();
            foreach (var id_vec in vertex_vectors)
            {
                var np = from.Vertices.Point3dAt(id_vec.Key);
                var vec = id_vec.Value;

                // The summed vector is not unitized, so the back-off before the cast and the
                // overshoot after the hit scale with its length. The cast line itself is exactly
                // maxdist long.
                var ints = Intersection.MeshLineSorted(to, new Line(np-vec*tol_int_option.CurrentValue*2.0,vec,maxdist), out int[] face_ids);
                if (ints.Length > 0 && face_ids.Length > 0)
                {
                    if (vec.IsParallelTo(to.FaceNormals[face_ids[0]], 55.0 * Math.PI / 180.0) != 0)
                    {
                        pull_vertices.Add(id_vec.Key, ints[0] + vec * intact_tol);
                    }
                }
            }

            // Moves are applied only after all directions are computed, so every cast uses the
            // original vertex positions. If SetVertex reports failure, the old point is written
            // back.
            foreach (var id_pt in pull_vertices)
            {
                var old_pt = from.Vertices.Point3dAt(id_pt.Key);
                if (!from.Vertices.SetVertex(id_pt.Key, id_pt.Value))
                {
                    from.Vertices.SetVertex(id_pt.Key, old_pt);
                }
            }
            #endregion
        }

        /// <summary>
        /// Fills the holes left from the edge pulling with new faces
        /// </summary>
        /// <param name="to">Mesh the edges were pulled onto</param>
        /// <param name="from">Mesh whose edges were pulled</param>
        /// <param name="vertices">Pulled vertices of the from mesh</param>
        void weld_holes(Mesh to, Mesh from, Dictionary<int, Vector3d> vertices)
        {
            var meshes = new List<Mesh>();
            var faces_to_delete = new List<int>();
            var polylines = new List<PolylineCurve>();
            double pull_tol = 2.0 * Math.Max(tol_int_option.CurrentValue * 2.0, tol_gap_option.CurrentValue * 0.01);

            for (int i = 0; i < from.Faces.Count; i++)
            {

                var new_hole = new Polyline();
                for (int k = 0; k < 3; k++)
                {
                    int v1id = from.Faces[i][k];
                    int v2id = from.Faces[i][(k + 1) % 3];
                    new_hole.Add(from.Vertices.Point3dAt(v1id));
                    if (vertices.ContainsKey(v1id) && vertices.ContainsKey(v2id))
                    {
                        var old_crv = new PolylineCurve(new[] { from.Vertices.Point3dAt(v1id), from.Vertices.Point3dAt(v2id) });
                        var pulled_edge = to.PullCurve(old_crv, pull_tol);

                        if (pulled_edge != null && pulled_edge.PointCount > 2)
                        {
                            polylines.Add(pulled_edge);
                            for (int j = 1; j < pulled_edge.PointCount - 1; j++)
                            {
                                new_hole.Add(pulled_edge.Point(j));
                            }
                        }
                    }
                }

                if (new_hole.Count == 3)
                {
                    new_hole.Add(new_hole[0]);
                    if (new_hole.IsClosed)
                    {
                        var hole_mesh = Mesh.CreateFromClosedPolyline(new_hole);
                        if (hole_mesh != null && hole_mesh.IsValid)
                        {
                            meshes.Add(hole_mesh);
                            faces_to_delete.Add(i);
                        }
                    }
                }
            }

            // Faces are deleted without compaction, and the replacement meshes are appended. The
            // final cleanup then welds the replacements to their neighbours and compacts.
            faces_to_delete.Sort();
            from.Faces.DeleteFaces(faces_to_delete, false);
            foreach (Mesh mesh in meshes)
                from.Append(mesh);

            cleanup_mesh(from, tol_int_option.CurrentValue);
        }

        /// <summary>
        /// Runs up to 100 passes and deletes thin triangles along seams until a pass finds none.
        /// Each triangle is classified by how many of its edges are naked (one face) and how many
        /// are non-manifold (more than two faces). Its heights over each edge are compared with 1.1
        /// * GapsTol, which is 0.011 for GapsTol 0.01. Deleting with compaction can expose new
        /// slivers, which the next pass catches.
        /// </summary>
        void clean_artefacts_around_intersections(Mesh mesh)
        {
            int faces_removed = 0;
            int n = 0;
            for (; n < 100; n++)
            {
                var faces_to_remove = new List<int>();
                var is_boundary = mesh.GetNakedEdgePointStatus();
                double min_hscale = tol_gap_option.CurrentValue * 1.1;

                for (int i = 0; i < mesh.Faces.Count; i++)
                {
                    var v1id = mesh.TopologyVertices.TopologyVertexIndex(mesh.Faces[i][0]);
                    var v2id = mesh.TopologyVertices.TopologyVertexIndex(mesh.Faces[i][1]);
                    var v3id = mesh.TopologyVertices.TopologyVertexIndex(mesh.Faces[i][2]);
                    int e1id = mesh.TopologyEdges.GetEdgeIndex(v1id, v2id);
                    int e2id = mesh.TopologyEdges.GetEdgeIndex(v2id, v3id);
                    int e3id = mesh.TopologyEdges.GetEdgeIndex(v3id, v1id);
                    int ec1 = mesh.TopologyEdges.GetConnectedFaces(e1id).Length;
                    int ec2 = mesh.TopologyEdges.GetConnectedFaces(e2id).Length;
                    int ec3 = mesh.TopologyEdges.GetConnectedFaces(e3id).Length;

                    int boundary_c = (ec1 == 1 ? 1 : 0) + (ec2 == 1 ? 1 : 0) + (ec3 == 1 ? 1 : 0);
                    int non_manif_c = (ec1 > 2 ? 1 : 0) + (ec2 > 2 ? 1 : 0) + (ec3 > 2 ? 1 : 0);
                    int non_manif_vc = (is_vertex_on_nonmanifold_edge(mesh, mesh.Faces[i][0]) ? 1 : 0) + (is_vertex_on_nonmanifold_edge(mesh, mesh.Faces[i][1]) ? 1 : 0) + (is_vertex_on_nonmanifold_edge(mesh, mesh.Faces[i][2]) ? 1 : 0);
                    
                    // A triangle whose three edges are all naked is isolated and is removed
                    // without the height test.
                    if (boundary_c == 3)
                    {
                        // connected to some very small mesh part
                        faces_to_remove.Add(i);
                        continue;
                    }

                    // calculate the face heights over each of its edges
                    double h = 2.0 * face_area(mesh, i);
                    double hs1 = h / mesh.TopologyEdges.EdgeLine(e2id).Length;
                    double hs2 = h / mesh.TopologyEdges.EdgeLine(e3id).Length;
                    double hs3 = h / mesh.TopologyEdges.EdgeLine(e1id).Length;

                    // if all edges are manifold
                    if (non_manif_c == 0)
                    {
                        // Here no edge is non-manifold, two edges are naked and at least one
                        // corner touches a seam. Any height below the limit removes the face.
                        if (non_manif_vc > 0 && boundary_c == 2)
                        {
                            // but the vertex opposite to the boundary edge is on a nonmanifold edge
                            if (hs1 < min_hscale || hs2 < min_hscale || hs3 < min_hscale)
                            {
                                faces_to_remove.Add(i);
                                continue;
                            }
                        }
                    }
                    // if triangle height over the nonmanifold edge is too small
                    // and the opposite vertex is on the boundary
                    else if (non_manif_c == 1 && boundary_c != 1)
                    {
                        // Exactly one non-manifold edge, and not exactly one naked edge. The face
                        // is removed when its height over the non-manifold edge is below the limit
                        // and the opposite corner lies on a naked edge.
                        if (ec1 > 2 && is_boundary[mesh.Faces[i][2]] && hs3 < min_hscale || ec2 > 2 && is_boundary[mesh.Faces[i][0]] && hs1 < min_hscale || ec3 > 2 && is_boundary[mesh.Faces[i][1]] && hs2 < min_hscale)
                        {
                            faces_to_remove.Add(i);
                            continue;
                        }
                    }                    
                    else if (non_manif_c >= 1 && boundary_c == 1)
                    {
                        // At least one non-manifold edge and exactly one naked edge. The face is
                        // removed when its height over the naked edge is below the limit.
                        if (ec1 == 1 && hs3 < min_hscale || ec2 == 1 && hs1 < min_hscale || ec3 == 1 && hs2 < min_hscale)
                        {
                            faces_to_remove.Add(i);
                            continue;
                        }
                    }
                }

                if (faces_to_remove.Count == 0)
                    break;
                faces_removed += mesh.Faces.DeleteFaces(faces_to_remove, true);
            }
            RhinoApp.WriteLine("Meshell: Deleted " + faces_removed.ToString() + " artefact faces around intersections in " + n.ToString() + " iterations");
        }

        /// <summary>
        /// Remesh every manifold part of the mesh
        /// </summary>
        /// <returns>return number of remeshed manifolds</returns>
        int remesh_every_manifold(Mesh mesh)
        {
            var manifolds = get_manifolds(mesh);
            var remeshed_manifolds = new List<Mesh>();
            foreach (List<int> faces in manifolds)
            {
                List<int> fixed_v;
                Mesh faces_copy = copy_faces(mesh, faces, out fixed_v);
                remesh_uniform(faces_copy, fixed_v);
                remeshed_manifolds.Add(faces_copy);
            }
            Mesh new_mesh = new Mesh();
            new_mesh.Append(remeshed_manifolds);
            cleanup_mesh(new_mesh, tol_int_option.CurrentValue * 2.0);
            mesh.CopyFrom(new_mesh);
            return remeshed_manifolds.Count;
        }

        bool is_vertex_on_nonmanifold_edge(Mesh mesh, int vtx)
        {
            // if any of the edges connected to this vertex is nonmanifold, then true
            var topo_vtx = mesh.TopologyVertices.TopologyVertexIndex(vtx);
            // A vertex counts as non-manifold when any edge at its topology vertex has more than
            // two faces.
            return mesh.TopologyVertices.ConnectedEdges(topo_vtx).Any(
                edge => mesh.TopologyEdges.GetConnectedFaces(edge).Length > 2);
        }

        /// <summary>
        /// Builds a new mesh from the listed faces of orig. A dictionary maps each old vertex index
        /// to a new one created on first use, so faces that share vertices still share them.
        /// Negative face ids are skipped. fixed_vertices receives the new indices of vertices that
        /// lie on a non-manifold edge in orig.
        /// </summary>
        Mesh copy_faces(Mesh orig, List<int> faces, out List<int> fixed_vertices)
        {
            Mesh new_mesh = new Mesh();
            var indices = new Dictionary<int, int>();
            fixed_vertices = new List<int>();

            foreach (int fid in faces)
            {
                if (fid < 0)
                    continue;

                MeshFace mf = orig.Faces[fid];
                if (!indices.ContainsKey(mf.A))
                {
                    indices.Add(mf.A, new_mesh.Vertices.Add(orig.Vertices.Point3dAt(mf.A)));
                    if (is_vertex_on_nonmanifold_edge(orig, mf.A))
                        fixed_vertices.Add(indices[mf.A]);
                }
                if (!indices.ContainsKey(mf.B))
                {
                    indices.Add(mf.B, new_mesh.Vertices.Add(orig.Vertices.Point3dAt(mf.B)));
                    if (is_vertex_on_nonmanifold_edge(orig, mf.B))
                        fixed_vertices.Add(indices[mf.B]);
                }
                if (!indices.ContainsKey(mf.C))
                {
                    indices.Add(mf.C, new_mesh.Vertices.Add(orig.Vertices.Point3dAt(mf.C)));
                    if (is_vertex_on_nonmanifold_edge(orig, mf.C))
                        fixed_vertices.Add(indices[mf.C]);
                }
                if (mf.IsQuad && !indices.ContainsKey(mf.D))
                {
                    indices.Add(mf.D, new_mesh.Vertices.Add(orig.Vertices.Point3dAt(mf.D)));
                    if (is_vertex_on_nonmanifold_edge(orig, mf.D))
                        fixed_vertices.Add(indices[mf.D]);
                }
                
                if (mf.IsTriangle)
                {
                    new_mesh.Faces.AddFace(indices[mf.A], indices[mf.B], indices[mf.C]);
                } else if (mf.IsQuad)
                {
                    new_mesh.Faces.AddFace(indices[mf.A], indices[mf.B], indices[mf.C], indices[mf.D]);
                }   
            }
            return new_mesh;
        }

        /// <summary>
        /// Returns false without remeshing if the mesh is invalid or empty, or if Mesher.Mesh
        /// rejects a face. In that case the mesh is left triangulated but otherwise unchanged.
        /// Vertices are added in Rhino's order, so face indices carry over directly. -1 marks the
        /// missing fourth corner, and after triangulation every face gets it.
        /// </summary>
        bool remesh_uniform(Mesh mesh, List<int> fixed_vertices = null)
        {
            if (!mesh.IsValid || mesh.Faces.Count == 0)
                return false;
            mesh.Faces.ConvertQuadsToTriangles();

            var nm_mesh = new Mesher.Mesh();
            nm_mesh.reserve(mesh.Vertices.Count, mesh.TopologyEdges.Count, mesh.Faces.Count);
            foreach (Point3f p in mesh.Vertices)
            {
                nm_mesh.add_vertex(p.X, p.Y, p.Z);
            }
            foreach (MeshFace f in mesh.Faces)
            {
                if (!nm_mesh.add_face(f.A, f.B, f.C, f.IsQuad ? f.D : -1))
                {
                    RhinoApp.WriteLine("Meshell: A mesh part too complex to remesh. Skipping it...");
                    return false;
                }    
            }
            
            if (fixed_vertices != null)
            {
                for (int i = 0; i < fixed_vertices.Count; i++)
                {
                    if (fixed_vertices[i] >= 0)
                        nm_mesh.lock_vertex(fixed_vertices[i]);
                }
            }
            // Uses BaseSize as the size argument. The locked seam vertices keep their positions,
            // which is what lets remesh_every_manifold weld neighbouring patches back together.
            nm_mesh.uniform_remeshing(base_size_option.CurrentValue, 20);
            var remeshed_mesh = new Mesh();
            for (int i = 0; i < nm_mesh.n_vertices(); i++)
            {
                var vtx = nm_mesh.get_vertex(i);
                remeshed_mesh.Vertices.Add(vtx[0], vtx[1], vtx[2]);
            }
            // Only three corners are read back per face, so the result contains triangles only. It
            // replaces the input only if it is valid after unifying normals.
            for (int i = 0; i < nm_mesh.n_faces(); i++)
            {
                var fac = nm_mesh.get_face(i);
                remeshed_mesh.Faces.AddFace(fac[0], fac[1], fac[2]);
            }
            remeshed_mesh.UnifyNormals();
            if (!remeshed_mesh.IsValid)
                return false;

            mesh.CopyFrom(remeshed_mesh);
            return true;
        }

        /// <summary>
        /// These option fields belong to the command instance, so values typed at the prompt carry
        /// over to later runs of the same command object. Defaults are BaseSize 0.2, GapsTol 0.01,
        /// IntersectTol 1e-8 and Remesh On.
        /// </summary>
        Rhino.RhinoDoc doc;  // set in RunCommand()

        // edge length option
        Rhino.Input.Custom.OptionDouble base_size_option = new OptionDouble(0.2, 1e-6, 1e6);

        // edge splitting options
        Rhino.Input.Custom.OptionDouble tol_gap_option = new OptionDouble(0.01, 0, 1e6);
        /// <summary>
        /// IntersectTol sets the self-intersection and split tolerance, the clearance in pull_edges
        /// and several weld tolerances at 2 * IntersectTol.
        /// </summary>
        Rhino.Input.Custom.OptionDouble tol_int_option = new OptionDouble(1E-8, 0, 1e6);

        // remesh toggle
        Rhino.Input.Custom.OptionToggle remesh_option = new OptionToggle(true, "Off", "On");
    }
}
