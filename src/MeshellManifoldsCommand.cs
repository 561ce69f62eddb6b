/*
 * Splits a chosen mesh into connected pieces and replaces it with them in the document. RunCommand
 * asks for one mesh via select_mesh, then get_manifold_meshes groups face indices with
 * get_manifolds and rebuilds each group as a standalone mesh through copy_faces. Faces are grouped
 * by a flood fill that only crosses edges shared by exactly two faces, so an edge touched by one
 * face, or by three or more, ends a group. Each piece is added to the document before the original
 * object is deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.Geometry;

namespace Meshell
{
	[System.Runtime.InteropServices.Guid("a207bd94-63b6-4790-a2d5-1edd686d8a01")]
	[CommandStyle(Style.ScriptRunner)]
    public class MeshellManifoldsCommand : Command
    {
        public MeshellManifoldsCommand()
        {
            Instance = this;
        }

        ///<summary>The only instance of the MeshellManifoldsCommand command.</summary>
        public static MeshellManifoldsCommand Instance { get; private set; }

        public override string EnglishName => "MeshellManifolds";

		protected override Result RunCommand(RhinoDoc document, RunMode mode)
		{
			var mesh_ref = select_mesh();

			// A null reference means the prompt was cancelled or gave no object; the command still
			// returns Success and leaves the document unchanged.
			if (mesh_ref == null)
			{
				RhinoApp.WriteLine("Meshell: No mesh selected.");
				return Result.Success;
			}

			var new_meshes = get_manifold_meshes(mesh_ref.Mesh());
			RhinoApp.WriteLine("Meshell: Found {0} manifolds.", new_meshes.Count);

			foreach (var gm in new_meshes)
			{
				// A failed add is only reported; the loop goes on and the original is still
				// deleted below.
				if (document.Objects.AddMesh(gm) == Guid.Empty)
					RhinoApp.WriteLine("Meshell: Problem adding a manifold mesh to the scene.");
			}

			document.Objects.Delete(mesh_ref, true);
			document.Views.EnableRedraw(true, true, true);

			return Result.Success;
		}

		private ObjRef select_mesh()
		{
			// Select a mesh

			GetObject go = new GetObject();
			go.SetCommandPrompt("Select a mesh to extract manifolds from");
			go.GeometryFilter = ObjectType.Mesh;
			go.GroupSelect = false;
			go.EnablePreSelect(true, true);
			go.DeselectAllBeforePostSelect = true;

			go.Get();

			// go.Object(0) is only read after a successful pick.
			if (go.CommandResult() == Result.Success)
			{
				if (go.Object(0).Object() != null)
					return go.Object(0);
			}

			return null;
		}

		private List<List<int>> get_manifolds(Mesh mesh)
        {
			var manifolds = new List<List<int>>();
			// This array is shared across all start faces, so each face lands in exactly one group
			// and the groups together cover every face index.
			var visited = new bool[mesh.Faces.Count];

			for (int startFace = 0; startFace < mesh.Faces.Count; startFace++)
			{
				if (!visited[startFace])
				{
					List<int> manifold = new List<int>();
					var queue = new Queue<int>();
					queue.Enqueue(startFace);

					// Perform a floodfill search for connected faces
					while (queue.Count > 0)
					{
						int currentFace = queue.Dequeue();
						// A face can be queued more than once from different edges before it is
						// dequeued; this check keeps it from being added twice.
						if (!visited[currentFace])
						{
							visited[currentFace] = true;
							manifold.Add(currentFace);

							int[] edge_ids = mesh.TopologyEdges.GetEdgesForFace(currentFace);

							// Traverse through the edges of the current face
							foreach (int edgeIndex in edge_ids)
							{
								int[] face_ids = mesh.TopologyEdges.GetConnectedFaces(edgeIndex);

								// Search for faces which share this edge
								if (face_ids.Length == 2)
								{
									foreach (var face in face_ids)
										if (!visited[face])
										{
											queue.Enqueue(face);
										}
								}
							}
						}
					}

					manifolds.Add(manifold);
				}
			}

			return manifolds;
		}

		private List<Mesh> get_manifold_meshes(Mesh mesh)
        {
			var manifolds = get_manifolds(mesh);
			return manifolds.Select(seg => copy_faces(mesh, seg)).ToList();
        }

		private Mesh copy_faces(Mesh orig, List<int> faces)
        {
			// Maps vertex indices in orig to indices in copy, so a vertex shared by several faces
			// of the group is added once and reused.
			var orig_to_copy = new Dictionary<int, int>();

			var copy = new Mesh();

			foreach (int f in faces)
            {
				if (f < 0) continue;

				var face = orig.Faces[f];

				if (!orig_to_copy.ContainsKey(face.A))
				{
					orig_to_copy.Add(face.A, copy.Vertices.Add(orig.Vertices.Point3dAt(face.A)));
				}

				if (!orig_to_copy.ContainsKey(face.B))
				{
					orig_to_copy.Add(face.B, copy.Vertices.Add(orig.Vertices.Point3dAt(face.B)));
				}

				if (!orig_to_copy.ContainsKey(face.C))
				{
					orig_to_copy.Add(face.C, copy.Vertices.Add(orig.Vertices.Point3dAt(face.C)));
				}

				if (face.IsQuad && !orig_to_copy.ContainsKey(face.D))
				{
					orig_to_copy.Add(face.D, copy.Vertices.Add(orig.Vertices.Point3dAt(face.D)));
				}

				// A face that is neither a triangle nor a quad gets no face in the copy.
				if (face.IsTriangle)
				{
					copy.Faces.AddFace(orig_to_copy[face.A], orig_to_copy[face.B], orig_to_copy[face.C]);
				}
				else if (face.IsQuad)
				{
					copy.Faces.AddFace(orig_to_copy[face.A], orig_to_copy[face.B], orig_to_copy[face.C], orig_to_copy[face.D]);
				}
			}

			// Makes face orientations within the piece consistent.
			copy.UnifyNormals();

			return copy;
		}
	}
}
