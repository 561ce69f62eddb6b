// Plain stand-in for Rhino's RhinoCommon: the application layer (command line, documents, commands,
// plug-ins, object selection). Rhino itself is not rebuilt; a host program plays its part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;

namespace Rhino
{
    public static class RhinoApp
    {
        // what the user types at the prompts of the running command
        internal static Queue<string> TypedWords = new Queue<string>();

        public static void WriteLine(string message) => Console.WriteLine(message);

        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);

        /// <summary>Runs the command named by the script's first word on the active document; the other words are typed at its prompts.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var words = script.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !Command.ByName.TryGetValue(words[0].TrimStart('_'), out var command))
                return false;
            TypedWords = new Queue<string>(words.Skip(1));
            command.Run(RhinoDoc.ActiveDoc);
            return true;
        }
    }

    public class RhinoDoc
    {
        /// <summary>A new document becomes the active one.</summary>
        public RhinoDoc() { ActiveDoc = this; }

        public static RhinoDoc ActiveDoc { get; private set; }
        public ObjectTable Objects { get; } = new ObjectTable();
        public ViewTable Views { get; } = new ViewTable();
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Failure }

    public enum RunMode { Interactive, Scripted }

    [Flags]
    public enum Style { None = 0, ScriptRunner = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public class CommandStyleAttribute : Attribute
    {
        /// <summary>
        /// The style is dropped here; RhinoCommon's attribute keeps it in its Styles property.
        /// </summary>
        public CommandStyleAttribute(Style styles) { }
    }

    public abstract class Command
    {
        internal static readonly Dictionary<string, Command> ByName = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A new command is known to RunScript by its English name.</summary>
        protected Command() { ByName[EnglishName] = this; }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Scripted);
    }
}

namespace Rhino.PlugIns
{
    public class PlugInInfo
    {
        public bool IsLoaded { get; internal set; }
    }

    /// <summary>Rhino's own plug-ins (MeshTools, MeshCommands) are only recorded as loaded.</summary>
    public abstract class PlugIn
    {
        static readonly Dictionary<string, Guid> ids = new Dictionary<string, Guid>();
        static readonly HashSet<Guid> loaded = new HashSet<Guid>();

        public static Guid IdFromName(string pluginName)
        {
            if (!ids.TryGetValue(pluginName, out var id))
                ids.Add(pluginName, id = Guid.NewGuid());
            return id;
        }

        public static PlugInInfo GetPlugInInfo(Guid pluginId) => new PlugInInfo { IsLoaded = loaded.Contains(pluginId) };

        /// <summary>
        /// Here the id is only recorded and true always comes back; Rhino actually loads the
        /// plug-in and returns false when it can't.
        /// </summary>
        public static bool LoadPlugIn(Guid pluginId, bool loadQuietly, bool forceLoad)
        {
            loaded.Add(pluginId);
            return true;
        }
    }
}

namespace Rhino.Display
{
    /// <summary>There is nothing to draw.</summary>
    public class ViewTable
    {
        /// <summary>
        /// Does nothing here; in Rhino it turns view redrawing off or on.
        /// </summary>
        public void EnableRedraw(bool enable, bool redrawDocument, bool redrawLayers) { }
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType { None = 0, Curve = 4, Surface = 8, Mesh = 32 }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry) { Geometry = geometry; }

        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        public bool IsSelected { get; internal set; }
    }

    public class ObjRef
    {
        readonly RhinoDoc doc;

        public ObjRef(RhinoDoc doc, Guid id)
        {
            this.doc = doc;
            ObjectId = id;
        }

        public Guid ObjectId { get; }
        public RhinoObject Object() => doc.Objects.Find(ObjectId);
        public Mesh Mesh() => Object()?.Geometry as Mesh;
        public Surface Surface() => Object()?.Geometry as Surface;
    }

    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly List<RhinoObject> objects = new List<RhinoObject>();

        internal ObjectTable() { }

        /// <summary>Adds a copy of the mesh; Guid.Empty for a mesh that isn't valid.</summary>
        public Guid AddMesh(Mesh mesh) => mesh.IsValid ? Add(mesh.DuplicateMesh()) : Guid.Empty;

        /// <summary>
        /// The attributes and history are ignored here; Rhino gives the new object those
        /// attributes.
        /// </summary>
        public Guid AddMesh(Mesh mesh, object attributes, object history, bool reference, bool inHistory) => AddMesh(mesh);

        public Guid AddSurface(Surface surface) => Add(surface);

        Guid Add(GeometryBase geometry)
        {
            var obj = new RhinoObject(geometry);
            objects.Add(obj);
            return obj.Id;
        }

        public RhinoObject Find(Guid id) => objects.FirstOrDefault(o => o.Id == id);

        public bool Select(Guid id)
        {
            var obj = Find(id);
            if (obj != null)
                obj.IsSelected = true;
            return obj != null;
        }

        public int UnselectAll()
        {
            int n = objects.Count(o => o.IsSelected);
            objects.ForEach(o => o.IsSelected = false);
            return n;
        }

        public bool Delete(Guid id, bool quiet) => objects.Remove(Find(id));

        public bool Delete(ObjRef objref, bool quiet) => Delete(objref.ObjectId, quiet);

        public IEnumerator<RhinoObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Input
{
    public enum GetResult { Cancel, Option, Object }
}

namespace Rhino.Input.Custom
{
    public class OptionDouble
    {
        internal readonly double Lower, Upper;

        public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
        {
            CurrentValue = initialValue;
            Lower = lowerLimit;
            Upper = upperLimit;
        }

        public double CurrentValue { get; set; }
    }

    public class OptionToggle
    {
        internal readonly string Off, On;

        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            Off = offValue;
            On = onValue;
        }

        public bool CurrentValue { get; set; }
    }

    /// <summary>
    /// Takes the typed words first: an option's name and its value set the option (GetResult.Option).
    /// Then the document's selected objects that pass GeometryFilter are the objects got.
    /// </summary>
    public class GetObject
    {
        // each option sets its value from a typed word, or says it can't
        readonly Dictionary<string, Func<string, bool>> options = new Dictionary<string, Func<string, bool>>(StringComparer.OrdinalIgnoreCase);
        ObjRef[] objects = new ObjRef[0];
        Result result = Result.Cancel;

        public ObjectType GeometryFilter { get; set; }
        /// <summary>
        /// GroupSelect and DeselectAllBeforePostSelect are only stored here; in Rhino they change
        /// how objects get selected.
        /// </summary>
        public bool GroupSelect { get; set; }
        public bool DeselectAllBeforePostSelect { get; set; }

        /// <summary>
        /// Nothing is shown here; Rhino puts the prompt on its command line.
        /// </summary>
        public void SetCommandPrompt(string prompt) { }

        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { }

        public int AddOptionDouble(string englishName, ref OptionDouble numberValue)
        {
            var option = numberValue;
            options[englishName] = word =>
            {
                bool ok = double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                          && v >= option.Lower && v <= option.Upper;
                if (ok)
                    option.CurrentValue = v;
                return ok;
            };
            return options.Count;
        }

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            var option = toggleValue;
            options[englishName] = word =>
            {
                bool on = word.Equals(option.On, StringComparison.OrdinalIgnoreCase);
                bool ok = on || word.Equals(option.Off, StringComparison.OrdinalIgnoreCase);
                if (ok)
                    option.CurrentValue = on;
                return ok;
            };
            return options.Count;
        }

        public GetResult Get() => GetMultiple(1, 1);

        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            var words = RhinoApp.TypedWords;
            while (words.Count > 0)
            {
                string word = words.Dequeue();
                if (options.TryGetValue(word, out var set) && words.Count > 0 && set(word = words.Dequeue()))
                    return GetResult.Option;
                RhinoApp.WriteLine("Unknown command option or value: " + word);
            }

            var doc = RhinoDoc.ActiveDoc;
            var selected = doc.Objects.Where(o => o.IsSelected && (o.Geometry.ObjectType & GeometryFilter) != 0)
                                      .Select(o => new ObjRef(doc, o.Id)).ToArray();
            if (maximumNumber > 0)
                selected = selected.Take(maximumNumber).ToArray();
            result = selected.Length < minimumNumber ? Result.Cancel : Result.Success;
            objects = result == Result.Success ? selected : new ObjRef[0];
            return result == Result.Success ? GetResult.Object : GetResult.Cancel;
        }

        public int ObjectCount => objects.Length;
        public ObjRef[] Objects() => objects;
        public ObjRef Object(int index) => objects[index];
        public Result CommandResult() => result;
    }
}
