// Replacement for the missing native remesher (namespace Mesher): a triangle mesh held by
// the C++ shim in shim.cpp, remeshed by CGAL's isotropic remeshing.
using System;
using System.Runtime.InteropServices;

namespace Mesher
{
    public class Mesh
    {
        const string Lib = "meshershim";
        [DllImport(Lib)] static extern IntPtr mesher_new();
        [DllImport(Lib)] static extern void mesher_free(IntPtr m);
        [DllImport(Lib)] static extern void mesher_reserve(IntPtr m, int nv, int ne, int nf);
        [DllImport(Lib)] static extern void mesher_add_vertex(IntPtr m, double x, double y, double z);
        [DllImport(Lib)] static extern int mesher_add_face(IntPtr m, int a, int b, int c, int d);
        [DllImport(Lib)] static extern void mesher_lock_vertex(IntPtr m, int i);
        [DllImport(Lib)] static extern int mesher_uniform_remeshing(IntPtr m, double edge_length, int iterations);
        [DllImport(Lib)] static extern int mesher_n_vertices(IntPtr m);
        [DllImport(Lib)] static extern int mesher_n_faces(IntPtr m);
        [DllImport(Lib)] static extern void mesher_get_vertex(IntPtr m, int i, [Out] double[] xyz);
        [DllImport(Lib)] static extern void mesher_get_face(IntPtr m, int i, [Out] int[] abc);

        readonly IntPtr handle = mesher_new();

        ~Mesh() { mesher_free(handle); }

        public void reserve(int n_vertices, int n_edges, int n_faces) { mesher_reserve(handle, n_vertices, n_edges, n_faces); }

        public void add_vertex(double x, double y, double z) { mesher_add_vertex(handle, x, y, z); }

        /// <summary>Adds a triangle (d = -1) or a quad; false when it can't join the mesh as a manifold surface.</summary>
        public bool add_face(int a, int b, int c, int d) { return mesher_add_face(handle, a, b, c, d) != 0; }

        public void lock_vertex(int i) { mesher_lock_vertex(handle, i); }

        /// <summary>False when CGAL refused to remesh; the mesh then stays as it was.</summary>
        public bool uniform_remeshing(double edge_length, int iterations) { return mesher_uniform_remeshing(handle, edge_length, iterations) != 0; }

        public int n_vertices() { return mesher_n_vertices(handle); }

        public int n_faces() { return mesher_n_faces(handle); }

        public double[] get_vertex(int i)
        {
            var xyz = new double[3];
            mesher_get_vertex(handle, i, xyz);
            return xyz;
        }

        public int[] get_face(int i)
        {
            var abc = new int[3];
            mesher_get_face(handle, i, abc);
            return abc;
        }
    }
}
