// Plays Rhino's part for Meshell: loads the plug-in, imports an OBJ file, selects what it imported,
// runs a command with the typed words and writes the meshes that the command added to an OBJ file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Meshell.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: mono Meshell.Example.exe <input.obj> <output.obj> <command> [typed words...]");
                return 2;
            }

            // Load has to come first: the new document becomes the active one that RunScript uses,
            // and each command registers itself by name as it is constructed.
            var doc = Load();
            try
            {
                // Import parses as it builds, so a malformed number in the file also throws here
                // and is reported as unreadable input.
                Import(doc, File.ReadAllLines(args[0]));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Can't read {args[0]}: {e.Message}");
                return 1;
            }
            // Ids are taken first so that only objects the command adds are exported; objects it
            // changes in place keep their ids and are left out.
            var before = doc.Objects.Select(o => o.Id).ToList();

            // The command name and the typed words go as one script; false comes back only when
            // its first word names no registered command.
            if (!RhinoApp.RunScript(string.Join(" ", args.Skip(2)), false))
            {
                Console.Error.WriteLine($"No command {args[2]}.");
                return 2;
            }

            var added = doc.Objects.Where(o => !before.Contains(o.Id)).Select(o => o.Geometry).OfType<Mesh>().ToList();
            Export(added, args[1]);
            Console.WriteLine($"Wrote {added.Count} meshes to {args[1]}.");
            return 0;
        }

        /// <summary>Creates a document, then the plug-in and one instance of every command in its assembly, as Rhino does.</summary>
        public static RhinoDoc Load()
        {
            var doc = new RhinoDoc();
            foreach (var type in typeof(MeshellPlugin).Assembly.GetTypes())
            {
                if (!type.IsAbstract && (typeof(PlugIn).IsAssignableFrom(type) || typeof(Command).IsAssignableFrom(type)))
                    Activator.CreateInstance(type);
            }
            return doc;
        }

        /// <summary>
        /// Each o or g object becomes a mesh of its faces, except that an object of one four-sided face
        /// becomes a surface through its corners. What is imported is selected.
        /// </summary>
        public static void Import(RhinoDoc doc, IEnumerable<string> lines)
        {
            var points = new List<Point3d>();
            // The list starts with one group so that faces before any o or g line have somewhere
            // to go; groups left empty are skipped below.
            var objects = new List<List<int[]>> { new List<int[]>() };
            foreach (var line in lines)
            {
                var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0)
                    continue;
                // Each f entry keeps the index before its first slash, made 0-based (7/3/2 gives
                // 6); records other than v, o, g and f are ignored.
                if (w[0] == "v")
                    points.Add(new Point3d(double.Parse(w[1], CultureInfo.InvariantCulture), double.Parse(w[2], CultureInfo.InvariantCulture), double.Parse(w[3], CultureInfo.InvariantCulture)));
                else if (w[0] == "o" || w[0] == "g")
                    objects.Add(new List<int[]>());
                else if (w[0] == "f")
                    objects.Last().Add(w.Skip(1).Select(v => int.Parse(v.Split('/')[0]) - 1).ToArray());
            }

            foreach (var faces in objects.Where(f => f.Count > 0))
            {
                var c = faces[0].Select(i => points[i]).ToArray();
                // A group holding the single face 1 2 3 4 becomes Surface(p0, p1, p2, p3); one
                // triangle, or two quads, become a mesh instead.
                if (faces.Count == 1 && c.Length == 4)
                {
                    doc.Objects.Select(doc.Objects.AddSurface(new Surface(c[0], c[1], c[2], c[3])));
                    continue;
                }
                var mesh = new Mesh();
                // All the file's points go in so face indices stand as they are; CullUnused then
                // drops the points these faces don't use and renumbers them.
                points.ForEach(p => mesh.Vertices.Add(p));
                foreach (var f in faces)
                {
                    if (f.Length == 3)
                        mesh.Faces.AddFace(f[0], f[1], f[2]);
                    else if (f.Length == 4)
                        mesh.Faces.AddFace(f[0], f[1], f[2], f[3]);
                }
                mesh.Vertices.CullUnused();
                doc.Objects.Select(doc.Objects.AddMesh(mesh));
            }
        }

        static void Export(IEnumerable<Mesh> meshes, string path)
        {
            var obj = new StringWriter(CultureInfo.InvariantCulture);
            // OBJ indices are 1-based and run across the whole file: after a first mesh of 4
            // vertices, the next mesh's vertex 0 is written as 5.
            int n = 0, offset = 1;
            foreach (var mesh in meshes)
            {
                obj.WriteLine($"o mesh{++n}");
                foreach (var p in mesh.Vertices)
                    obj.WriteLine($"v {p.X:R} {p.Y:R} {p.Z:R}");
                foreach (var f in mesh.Faces)
                    obj.WriteLine("f " + string.Join(" ", new[] { f.A, f.B, f.C, f.D }.Take(f.IsQuad ? 4 : 3).Select(i => i + offset)));
                offset += mesh.Vertices.Count;
            }
            File.WriteAllText(path, obj.ToString());
        }
    }
}
