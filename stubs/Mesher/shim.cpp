// Replacement for the missing native remesher behind Mesher.Mesh: a C interface over a
// CGAL Surface_mesh and CGAL's isotropic remeshing (Debian's libcgal-dev).
#include <CGAL/Exact_predicates_inexact_constructions_kernel.h>
#include <CGAL/Surface_mesh.h>
#include <CGAL/Polygon_mesh_processing/remesh.h>

typedef CGAL::Exact_predicates_inexact_constructions_kernel K;
typedef CGAL::Surface_mesh<K::Point_3> SM;
typedef SM::Vertex_index V;
namespace PMP = CGAL::Polygon_mesh_processing;

static SM::Property_map<V, bool> locked(SM* m) { return m->add_property_map<V, bool>("v:locked", false).first; }

extern "C" {
SM* mesher_new() { return new SM(); }
void mesher_free(SM* m) { delete m; }
void mesher_reserve(SM* m, int nv, int ne, int nf) { m->reserve(nv, ne, nf); }
void mesher_add_vertex(SM* m, double x, double y, double z) { m->add_vertex(K::Point_3(x, y, z)); }

int mesher_add_face(SM* m, int a, int b, int c, int d)
{
    try {
        SM::Face_index f = m->add_face(V(a), V(b), V(c));
        if (f != SM::null_face() && d >= 0) f = m->add_face(V(a), V(c), V(d));
        return f != SM::null_face();
    } catch (...) { return 0; }
}

void mesher_lock_vertex(SM* m, int i) { locked(m)[V(i)] = true; }

// Remeshes to the target edge length. Locked vertices stay, and so do edges between two of them;
// the other border edges are first split to within 4/3 of the target, as CGAL needs for protected borders.
// Returns 0, with the mesh unchanged, when a locked edge is longer than that: CGAL can't keep it.
int mesher_uniform_remeshing(SM* m, double edge_length, int iterations)
{
    double high = 4.0 / 3.0 * edge_length;
    auto vl = locked(m);
    auto el = m->add_property_map<SM::Edge_index, bool>("e:locked", false).first;
    std::vector<SM::Edge_index> border;
    for (SM::Edge_index e : m->edges())
    {
        el[e] = vl[m->vertex(e, 0)] && vl[m->vertex(e, 1)];
        if (el[e] && CGAL::squared_distance(m->point(m->vertex(e, 0)), m->point(m->vertex(e, 1))) > high * high)
            return 0;
        if (!el[e] && m->is_border(e))
            border.push_back(e);
    }
    try {
        PMP::split_long_edges(border, high, *m, PMP::parameters::edge_is_constrained_map(el));
        PMP::isotropic_remeshing(faces(*m), edge_length, *m,
            PMP::parameters::number_of_iterations(iterations).vertex_is_constrained_map(vl)
                .edge_is_constrained_map(el).protect_constraints(true));
    } catch (...) { return 0; }
    m->collect_garbage();
    return 1;
}

int mesher_n_vertices(SM* m) { return (int)m->number_of_vertices(); }
int mesher_n_faces(SM* m) { return (int)m->number_of_faces(); }

void mesher_get_vertex(SM* m, int i, double* xyz)
{
    const K::Point_3& p = m->point(V(i));
    xyz[0] = p.x(); xyz[1] = p.y(); xyz[2] = p.z();
}

void mesher_get_face(SM* m, int i, int* abc)
{
    int k = 0;
    for (V v : m->vertices_around_face(m->halfedge(SM::Face_index(i))))
        if (k < 3) abc[k++] = (int)v;
}
}
