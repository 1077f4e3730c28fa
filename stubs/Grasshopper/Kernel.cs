// Stand-in for the host's Grasshopper library (Grasshopper.Kernel), which no registry serves: the
// members that the plug-in calls, and the host's side that a host program uses to feed a
// component's inputs, run one solve and read its outputs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel.Parameters;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Imitates Grasshopper's component model with untyped params. A component registers its inputs
    /// and outputs while it is constructed. ComputeData copies each input's persistent data into
    /// its volatile data, clears the outputs, then calls SolveInstance with an accessor over those
    /// lists.
    /// </summary>
    public enum GH_ParamAccess { item, list, tree }

    public enum GH_DataMapping { None, Flatten, Graft }

    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8 }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name;
        public virtual Bitmap Icon => null;
        public virtual string Description => "";
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
        public virtual string AssemblyVersion => "";
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
    }

    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
        RhinoViewport Viewport { get; }
    }

    /// <summary>What the host hands to a preview: the display it draws into and its viewport.</summary>
    public class GH_PreviewArgs : IGH_PreviewArgs
    {
        public GH_PreviewArgs(DisplayPipeline display, RhinoViewport viewport) { Display = display; Viewport = viewport; }
        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
    }

    public class GH_ComponentParamServer
    {
        public List<Param_GenericObject> Input { get; } = new List<Param_GenericObject>();
        public List<Param_GenericObject> Output { get; } = new List<Param_GenericObject>();
    }

    public abstract class GH_Component
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        public string Name { get; }
        public string NickName { get; }
        public string Description { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public bool Locked { get; set; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;
        public abstract Guid ComponentGuid { get; }
        public virtual BoundingBox ClippingBox => BoundingBox.Empty;
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        /// <summary>One solve: each input collects its persistent data, the outputs are cleared, then SolveInstance runs once.</summary>
        public void ComputeData()
        {
            foreach (var p in Params.Input)
            {
                p.VolatileData.Clear();
                p.VolatileData.AddRange(p.PersistentData);
            }
            foreach (var p in Params.Output) p.VolatileData.Clear();
            // SolveInstance runs exactly once per ComputeData, and GetData takes an input's first
            // item. Grasshopper instead runs SolveInstance once for each item or branch its
            // item-access inputs supply.
            SolveInstance(new GH_DataAccess(Params));
        }

        public abstract class GH_ParamManager
        {
            private readonly List<Param_GenericObject> _params;
            protected GH_ParamManager(List<Param_GenericObject> parameters) { _params = parameters; }
            public Param_GenericObject this[int index] => _params[index];

            private int Add(string name, string nickname, string description, GH_ParamAccess access, object @default)
            {
                // Every Add…Parameter here makes the same untyped Param_GenericObject. Grasshopper
                // adds a typed param (Param_Point, Param_Number and so on) that converts incoming
                // data to its type.
                var p = new Param_GenericObject { Name = name, NickName = nickname, Description = description, Access = access };
                if (@default != null) p.SetPersistentData(@default);
                _params.Add(p);
                return _params.Count - 1;
            }

            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, null);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, null);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, null);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, null);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, null);
            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, null);
            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, null);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, null);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double? @default = null) => Add(name, nickname, description, access, @default);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int? @default = null) => Add(name, nickname, description, access, @default);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool? @default = null) => Add(name, nickname, description, access, @default);
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(List<Param_GenericObject> parameters) : base(parameters) { }
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(List<Param_GenericObject> parameters) : base(parameters) { }
        }
    }

    /// <summary>Reads the inputs' collected data and fills the outputs, for one solve.</summary>
    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_ComponentParamServer _params;
        public GH_DataAccess(GH_ComponentParamServer parameters) { _params = parameters; }

        public bool GetData<T>(int index, ref T destination)
        {
            var data = _params.Input[index].VolatileData;
            if (data.Count == 0) return false;
            destination = Cast<T>(data[0]);
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var data = _params.Input[index].VolatileData;
            if (data.Count == 0) return false;
            foreach (object item in data) list.Add(Cast<T>(item));
            return true;
        }

        public bool SetData(int index, object data) => SetDataList(index, new[] { data });

        public bool SetDataList(int index, IEnumerable data)
        {
            foreach (object item in data) _params.Output[index].VolatileData.Add(item);
            return true;
        }

        /// <summary>Numbers convert between kinds, as the host's number, integer and boolean params do.</summary>
        private static T Cast<T>(object value) => value is T t ? t : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_GenericObject
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public GH_DataMapping DataMapping { get; set; }
        /// <summary>The data set on the param itself: its default, or what the host sets in its place.</summary>
        public List<object> PersistentData { get; } = new List<object>();
        /// <summary>The data of the last solve.</summary>
        public List<object> VolatileData { get; } = new List<object>();

        public void SetPersistentData(params object[] values) => SetPersistentData((IEnumerable)values);

        public void SetPersistentData(IEnumerable values)
        {
            PersistentData.Clear();
            foreach (object v in values) PersistentData.Add(v);
        }
    }
}
