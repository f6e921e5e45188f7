// Stand-in for the Grasshopper kernel that ExtraButtons calls (documents, components, groups,
// placeholders, undo, plug-in loading types) and for GH_IO's archive. Grasshopper runs only inside
// Rhino, which can't run here: this keeps a document's objects, solves its components in order and
// records undoable changes, so the plug-in's code can run against it. It is not Grasshopper.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Grasshopper.Kernel
{
    public enum GH_LoadingInstruction { Proceed, Abort }
    public enum GH_ParamAccess { item, list, tree }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
    }

    public class GH_Attributes
    {
        public bool Selected { get; set; }
    }

    public interface IGH_DocumentObject
    {
        string Name { get; }
        string NickName { get; set; }
        GH_Attributes Attributes { get; }
        Guid InstanceGuid { get; }
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        string Message { get; set; }
        void ExpireSolution(bool recompute);
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickname)
        {
            Name = name;
            NickName = nickname;
        }

        public string Name { get; }
        public string NickName { get; set; }
        public GH_Attributes Attributes { get; } = new GH_Attributes();
        public Guid InstanceGuid { get; } = Guid.NewGuid();
        internal GH_Document Document { get; set; }

        /// <summary>A new object of the same kind and nickname, as Copy and Paste make.</summary>
        internal virtual GH_DocumentObject Duplicate()
        {
            var copy = (GH_DocumentObject)Activator.CreateInstance(GetType());
            copy.NickName = NickName;
            return copy;
        }
    }

    public class GH_Param
    {
        public string Name { get; internal set; }
        public string NickName { get; internal set; }
        public bool Optional { get; set; }
        /// <summary>An input's value as the host sets it, or an output's last solved value.</summary>
        public object Data { get; set; }
    }

    public class GH_InputParamManager
    {
        internal readonly List<GH_Param> Params = new List<GH_Param>();
        public GH_Param this[int index] => Params[index];

        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(name, nickname, null);

        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) =>
            Add(name, nickname, @default);

        int Add(string name, string nickname, object value)
        {
            Params.Add(new GH_Param { Name = name, NickName = nickname, Data = value });
            return Params.Count - 1;
        }
    }

    public class GH_OutputParamManager
    {
        internal readonly List<GH_Param> Params = new List<GH_Param>();
        public GH_Param this[int index] => Params[index];

        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
        {
            Params.Add(new GH_Param { Name = name, NickName = nickname });
            return Params.Count - 1;
        }
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool SetData(int index, object data);
    }

    public abstract class GH_Component : GH_DocumentObject, IGH_Component, IGH_PreviewObject
    {
        readonly GH_InputParamManager inputs = new GH_InputParamManager();
        readonly GH_OutputParamManager outputs = new GH_OutputParamManager();
        bool locked;

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname)
        {
            RegisterInputParams(inputs);
            RegisterOutputParams(outputs);
        }

        public IReadOnlyList<GH_Param> Inputs => inputs.Params;
        public IReadOnlyList<GH_Param> Outputs => outputs.Params;
        public string Message { get; set; }
        public bool Hidden { get; set; }
        internal bool Expired { get; set; } = true;

        /// <summary>Locked components don't solve; a change of lock expires the component.</summary>
        public bool Locked
        {
            get => locked;
            set { locked = value; Expired = true; }
        }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual Bitmap Icon => null;
        public abstract Guid ComponentGuid { get; }

        public void ExpireSolution(bool recompute)
        {
            Expired = true;
            if (recompute) Document?.NewSolution(false);
        }

        /// <summary>
        /// SolveInstance runs once per solution against inputs set directly on the parameters;
        /// Grasshopper collects input data from wired sources and can call SolveInstance many times
        /// in one solution, once per iteration over that data.
        /// </summary>
        internal void Solve()
        {
            Expired = false;
            foreach (var output in outputs.Params) output.Data = null;
            if (!Locked) SolveInstance(new DataAccess(this));
        }

        internal override GH_DocumentObject Duplicate()
        {
            var copy = (GH_Component)base.Duplicate();
            copy.locked = locked;
            copy.Hidden = Hidden;
            for (int i = 0; i < inputs.Params.Count; i++) copy.inputs.Params[i].Data = inputs.Params[i].Data;
            return copy;
        }

        class DataAccess : IGH_DataAccess
        {
            readonly GH_Component owner;
            public DataAccess(GH_Component owner) { this.owner = owner; }

            public bool GetData<T>(int index, ref T destination)
            {
                // Only data that already is a T is returned; Grasshopper's GetData also unwraps
                // and converts compatible data through its type casting before it reports failure.
                if (!(owner.inputs.Params[index].Data is T value)) return false;
                destination = value;
                return true;
            }

            public bool SetData(int index, object data)
            {
                owner.outputs.Params[index].Data = data;
                return true;
            }
        }
    }

    public delegate void GH_ScheduleDelegate(GH_Document doc);

    public class GH_UndoServer
    {
        internal readonly Stack<(Action undo, Action redo)> UndoStack = new Stack<(Action, Action)>();
        internal readonly Stack<(Action undo, Action redo)> RedoStack = new Stack<(Action, Action)>();
        public int UndoCount => UndoStack.Count;
        public int RedoCount => RedoStack.Count;
    }

    public class GH_Document
    {
        /// <summary>Whether any document solves; the host's solver switch.</summary>
        public static bool EnableSolutions { get; set; } = true;

        readonly List<IGH_DocumentObject> objects = new List<IGH_DocumentObject>();

        public IList<IGH_DocumentObject> Objects => objects.AsReadOnly();
        public Guid DocumentID { get; } = Guid.NewGuid();
        public string FilePath { get; set; }
        public GH_UndoServer UndoServer { get; } = new GH_UndoServer();
        public int SolutionCount { get; private set; }

        public void AddObjects(IEnumerable<IGH_DocumentObject> added, bool recordUndo)
        {
            var list = added.ToList();
            Action add = () => { foreach (var o in list) { objects.Add(o); ((GH_DocumentObject)o).Document = this; } };
            Action remove = () => { foreach (var o in list) objects.Remove(o); };
            add();
            if (recordUndo) Record(remove, add);
            NewSolution(false);
        }

        public void RemoveObjects(IEnumerable<IGH_DocumentObject> removed, bool recordUndo)
        {
            var list = removed.Where(objects.Contains).ToList();
            Action remove = () => { foreach (var o in list) objects.Remove(o); };
            Action add = () => objects.AddRange(list);
            remove();
            if (recordUndo) Record(add, remove);
            Instances.RedrawCanvas();
        }

        void Record(Action undo, Action redo)
        {
            UndoServer.UndoStack.Push((undo, redo));
            UndoServer.RedoStack.Clear();
        }

        public void Undo()
        {
            var record = UndoServer.UndoStack.Pop();
            record.undo();
            UndoServer.RedoStack.Push(record);
        }

        public void Redo()
        {
            var record = UndoServer.RedoStack.Pop();
            record.redo();
            UndoServer.UndoStack.Push(record);
        }

        /// <summary>Solves every expired component (all of them with expireAllObjects), in order.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (!EnableSolutions) return;
            SolutionCount++;
            foreach (var component in objects.OfType<GH_Component>().ToList())
                if (expireAllObjects || component.Expired) component.Solve();
            Instances.RedrawCanvas();
        }

        public void ScheduleSolution(int delay) => ScheduleSolution(delay, null);

        /// <summary>Runs the callback, then a solution, on the UI thread after the delay.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            var timer = new Timer { Interval = Math.Max(1, delay) };
            timer.Tick += (s, e) =>
            {
                timer.Dispose();
                callback?.Invoke(this);
                NewSolution(false);
            };
            timer.Start();
        }
    }

    public class GH_DocumentServer
    {
        /// <summary>
        /// The new document is not kept by this server, unlike Grasshopper's, which adds it to its
        /// list of open documents.
        /// </summary>
        public GH_Document AddNewDocument() => new GH_Document();
    }

    public class GH_DocumentIO
    {
        public GH_Document Document { get; set; }

        /// <summary>Writes the document to the file, compressed, as a .gh file is.</summary>
        public bool SaveQuiet(string path)
        {
            // Only each object's type, names, instance id and lock and hidden flags are written,
            // so component inputs, group members and all other state are lost; a Grasshopper
            // archive holds each object's full serialized state.
            var xml = new XElement("Definition", new XAttribute("DocumentID", Document.DocumentID),
                Document.Objects.Select(o => new XElement("Object",
                    new XAttribute("Type", o.GetType().FullName), new XAttribute("Name", o.Name),
                    new XAttribute("NickName", o.NickName), new XAttribute("InstanceGuid", o.InstanceGuid),
                    new XAttribute("Locked", (o as IGH_ActiveObject)?.Locked ?? false),
                    new XAttribute("Hidden", (o as IGH_PreviewObject)?.Hidden ?? false))));
            using (var file = File.Create(path))
            using (var zip = new DeflateStream(file, CompressionMode.Compress))
                xml.Save(zip);
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Special
{
    public class GH_Group : GH_DocumentObject
    {
        readonly List<IGH_DocumentObject> members = new List<IGH_DocumentObject>();
        public GH_Group() : base("Group", "Group") { }
        public void AddObject(IGH_DocumentObject obj) => members.Add(obj);
        public List<IGH_DocumentObject> Objects() => members.ToList();
    }
}

namespace Grasshopper.Kernel.Components
{
    /// <summary>What a document shows for a component whose plug-in is missing.</summary>
    public class GH_PlaceholderComponent : GH_DocumentObject
    {
        public GH_PlaceholderComponent() : base("Placeholder", "Missing") { }
    }
}

namespace GH_IO.Serialization
{
    public class GH_Archive
    {
        XDocument document;

        /// <summary>
        /// Reads only the deflated XML that SaveQuiet writes, so a plain-XML file like the one
        /// WriteToFile produces fails to load here, while Grasshopper's archive reads both
        /// compressed .gh and plain .ghx files.
        /// </summary>
        public bool ReadFromFile(string path)
        {
            using (var file = File.OpenRead(path))
            using (var zip = new DeflateStream(file, CompressionMode.Decompress))
                document = XDocument.Load(zip);
            return true;
        }

        /// <summary>Writes the archive as plain XML, keeping the old file as .bak when asked.</summary>
        public bool WriteToFile(string path, bool overwrite, bool createBackup)
        {
            if (File.Exists(path))
            {
                if (!overwrite) return false;
                if (createBackup) File.Copy(path, path + ".bak", true);
            }
            document.Save(path);
            return true;
        }
    }
}
