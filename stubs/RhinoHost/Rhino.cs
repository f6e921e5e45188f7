// Stand-in for the parts of Rhino (RhinoCommon) that ExtraButtons calls. Rhino is a CAD host that
// can't run here: this keeps the document state the plug-in changes (units, tolerance, SubD look,
// sun, display mode) and the host's command history, and reports each change through
// RhinoDoc.Changed so the stand-in editor can show it. Nothing is modelled or rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem { None, Millimeters, Centimeters, Decimeters, Meters, Kilometers, Miles, Inches, Feet, Yards }

    public class RhinoDoc
    {
        static readonly Dictionary<UnitSystem, double> MetersPerUnit = new Dictionary<UnitSystem, double>
        {
            { UnitSystem.Millimeters, 0.001 }, { UnitSystem.Centimeters, 0.01 }, { UnitSystem.Decimeters, 0.1 },
            { UnitSystem.Meters, 1 }, { UnitSystem.Kilometers, 1000 }, { UnitSystem.Miles, 1609.344 },
            { UnitSystem.Inches, 0.0254 }, { UnitSystem.Feet, 0.3048 }, { UnitSystem.Yards, 0.9144 },
        };

        UnitSystem unitSystem = UnitSystem.Millimeters;
        double tolerance = 0.001;
        SubDComponentLocation subDAppearance = SubDComponentLocation.Surface;

        public static RhinoDoc ActiveDoc { get; private set; }

        /// <summary>Creates a new document and makes it the active one.</summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            ActiveDoc = new RhinoDoc();
            return ActiveDoc;
        }

        RhinoDoc()
        {
            Lights = new LightTable(this);
            Views = new ViewTable(this);
        }

        /// <summary>Raised after any state change; the stand-in editor shows the state.</summary>
        public event EventHandler Changed;

        /// <summary>Commands and keys the host has received, oldest first.</summary>
        public List<string> CommandHistory { get; } = new List<string>();

        /// <summary>Model size in model units (one 1000 mm box), kept in step when units scale.</summary>
        public double ModelSize { get; private set; } = 1000;

        public UnitSystem ModelUnitSystem => unitSystem;

        public void AdjustModelUnitSystem(UnitSystem newUnitSystem, bool scale)
        {
            // Scaling keeps the model's real size, so its numbers change; else the numbers stay.
            if (scale) ModelSize *= MetersPerUnit[unitSystem] / MetersPerUnit[newUnitSystem];
            unitSystem = newUnitSystem;
            OnChanged();
        }

        public double ModelAbsoluteTolerance
        {
            get => tolerance;
            set { tolerance = value; OnChanged(); }
        }

        public SubDComponentLocation SubDAppearance
        {
            get => subDAppearance;
            set { subDAppearance = value; OnChanged(); }
        }

        public LightTable Lights { get; }
        public ViewTable Views { get; }

        internal void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);

        public override string ToString() =>
            $"Units: {unitSystem}   Size: {ModelSize:0.###}   Tolerance: {tolerance}   Display: {Views.ActiveView.ActiveViewport.DisplayMode.EnglishName}" +
            $"   Sun: {(Lights.Sun.Enabled ? "on" : "off")}   SubD: {subDAppearance}   Last command: {CommandHistory.LastOrDefault()}";
    }

    public static class RhinoApp
    {
        /// <summary>Records the script in the command history; an empty one cancels.</summary>
        public static bool RunScript(string script, bool echo)
        {
            RhinoDoc.ActiveDoc.CommandHistory.Add(script.Length == 0 ? "script: (cancel)" : "script: " + script);
            RhinoDoc.ActiveDoc.OnChanged();
            return true;
        }
    }

    public class ViewTable
    {
        readonly RhinoDoc doc;
        internal ViewTable(RhinoDoc doc) { this.doc = doc; ActiveView = new RhinoView(doc); }
        public RhinoView ActiveView { get; }
        public void Redraw() => doc.OnChanged();
    }

    public class RhinoView
    {
        readonly RhinoDoc doc;
        internal RhinoView(RhinoDoc doc) { this.doc = doc; ActiveViewport = new RhinoViewport(doc); }
        public RhinoViewport ActiveViewport { get; }
        public void Redraw() => doc.Views.Redraw();
    }

    public class RhinoViewport
    {
        readonly RhinoDoc doc;
        DisplayModeDescription displayMode = DisplayModeDescription.GetDisplayModes()[0];
        internal RhinoViewport(RhinoDoc doc) { this.doc = doc; }
        public DisplayModeDescription DisplayMode
        {
            get => displayMode;
            set { displayMode = value; doc.OnChanged(); }
        }
    }
}

namespace Rhino.Geometry
{
    public enum SubDComponentLocation { Unset, ControlNet, Surface }
}

namespace Rhino.DocObjects
{
    public class LightTable
    {
        internal LightTable(RhinoDoc doc) { Sun = new Sun(doc); }
        public Sun Sun { get; }
    }

    public class Sun
    {
        readonly RhinoDoc doc;
        bool enabled;
        internal Sun(RhinoDoc doc) { this.doc = doc; }
        public bool Enabled
        {
            get => enabled;
            set { enabled = value; doc.OnChanged(); }
        }
    }
}

namespace Rhino.Display
{
    public class DisplayModeDescription
    {
        static readonly DisplayModeDescription[] Modes =
            new[] { "Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen", "Arctic", "Raytraced" }
            .Select(n => new DisplayModeDescription { EnglishName = n }).ToArray();

        public string EnglishName { get; private set; }

        public static DisplayModeDescription[] GetDisplayModes() => (DisplayModeDescription[])Modes.Clone();
    }
}

namespace Rhino.Commands
{
    public static class Command
    {
        static readonly string[] Names =
        {
            "Arc", "Array", "BooleanDifference", "BooleanUnion", "Box", "Circle", "Copy", "Cylinder", "Delete",
            "Explode", "Extrude", "Fillet", "Grasshopper", "Hide", "Join", "Line", "Loft", "Lock", "Mirror",
            "Move", "Offset", "Polyline", "Rectangle", "Render", "Rotate", "Scale", "Show", "Sphere", "Split",
            "Sweep1", "Sweep2", "Trim", "Undo", "Units", "Unlock", "Zoom",
        };

        public static string[] GetCommandNames(bool english, bool loaded) => (string[])Names.Clone();
    }
}

namespace Rhino.Runtime
{
    public class NamedParametersEventArgs : EventArgs, IDisposable
    {
        readonly Dictionary<string, string[]> strings = new Dictionary<string, string[]>();

        public void Set(string name, IEnumerable<string> value) => strings[name] = value.ToArray();

        public bool TryGetStrings(string name, out string[] value) => strings.TryGetValue(name, out value);

        public void Dispose() => strings.Clear();
    }

    public static class HostUtils
    {
        static readonly Dictionary<string, EventHandler<NamedParametersEventArgs>> Callbacks =
            new Dictionary<string, EventHandler<NamedParametersEventArgs>>();

        /// <summary>One handler a name: a later registration replaces the earlier one.</summary>
        public static void RegisterNamedCallback(string name, EventHandler<NamedParametersEventArgs> callback) =>
            Callbacks[name] = callback;

        /// <summary>Calls the handler registered under the name; false when there is none.</summary>
        public static bool ExecuteNamedCallback(string name, NamedParametersEventArgs args)
        {
            if (!Callbacks.TryGetValue(name, out var callback)) return false;
            callback(null, args);
            return true;
        }
    }
}
