// Stand-in for Grasshopper's kernel (components, parameters, solving): a plain stand-in of the host program, not a rebuild of it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess
    {
        item,
        list,
        tree
    }

    public enum GH_RuntimeMessageLevel
    {
        Blank = 0,
        Remark = 1,
        Warning = 10,
        Error = 20
    }

    public enum GH_Conversion
    {
        Primary,
        Secondary,
        Both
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

    public interface IGH_Param
    {
        string Name { get; }
        string NickName { get; }
        GH_ParamAccess Access { get; }
        bool Optional { get; set; }
        GH_Structure<IGH_Goo> VolatileData { get; }
        void AddVolatileData(GH_Path path, int index, object data);
        void ClearData();
    }

    // One parameter class for every data type: data are goo, converted when a component reads them.
    public class GH_Param : IGH_Param
    {
        public GH_Param(string name, string nickname, string description, GH_ParamAccess access)
        {
            Name = name;
            NickName = nickname;
            Access = access;
        }

        public string Name { get; }
        public string NickName { get; }
        public GH_ParamAccess Access { get; }
        public bool Optional { get; set; }
        public GH_Structure<IGH_Goo> VolatileData { get; private set; } = new GH_Structure<IGH_Goo>();
        public GH_Structure<IGH_Goo> PersistentData { get; } = new GH_Structure<IGH_Goo>();

        public void AddVolatileData(GH_Path path, int index, object data)
        {
            List<IGH_Goo> branch = VolatileData.EnsurePath(path);
            while (branch.Count < index)
            {
                branch.Add(null);
            }
            if (index < branch.Count)
            {
                branch[index] = Goo.Wrap(data);
            }
            else
            {
                branch.Add(Goo.Wrap(data));
            }
        }

        public void ClearData()
        {
            VolatileData = new GH_Structure<IGH_Goo>();
        }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataTree(int index, IGH_DataTree tree);
    }

    public abstract class GH_Component
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> messages = new List<(GH_RuntimeMessageLevel, string)>();

        // Grasshopper registers the parameters right after construction; here the constructor does it.
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            // Only the name is kept here; nickname, description, category and subcategory are
            // ignored, whereas Grasshopper's component stores and exposes them.
            Name = name;
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public string Name { get; }
        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public abstract Guid ComponentGuid { get; }
        protected virtual Bitmap Icon => null;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (!messages.Contains((level, text)))
            {
                messages.Add((level, text));
            }
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            return messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
        }

        // Solves as Grasshopper does: tree inputs whole; SolveInstance once per branch of the item/list input with most
        // branches and, within it, once per item of the longest item input (shorter inputs repeat their last item).
        public void ComputeData()
        {
            messages.Clear();
            Params.Output.ForEach(p => p.ClearData());
            List<GH_Structure<IGH_Goo>> data = Params.Input
                .Select(p => p.VolatileData.IsEmpty && p is GH_Param param ? param.PersistentData : p.VolatileData)
                .ToList();
            for (int i = 0; i < data.Count; i++)
            {
                if (data[i].IsEmpty && !Params.Input[i].Optional)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input parameter " + Params.Input[i].Name + " failed to collect data");
                    return;
                }
            }

            List<int> iterated = Enumerable.Range(0, data.Count).Where(i => Params.Input[i].Access != GH_ParamAccess.tree).ToList();
            int lead = iterated.OrderByDescending(i => data[i].PathCount).DefaultIfEmpty(-1).First();
            int branchCount = lead < 0 ? 1 : Math.Max(1, data[lead].PathCount);
            DataAccess access = new DataAccess(this, data);
            for (int b = 0; b < branchCount; b++)
            {
                access.Branches = data.Select(d => d.PathCount == 0 ? new List<IGH_Goo>() : d.get_Branch(Math.Min(b, d.PathCount - 1))).ToList();
                access.Path = lead < 0 || data[lead].PathCount == 0 ? new GH_Path(0) : data[lead].Paths[b];
                access.ItemCount = iterated.Where(i => Params.Input[i].Access == GH_ParamAccess.item)
                    .Select(i => access.Branches[i].Count).DefaultIfEmpty(1).Max();
                for (access.Item = 0; access.Item < Math.Max(1, access.ItemCount); access.Item++)
                {
                    try
                    {
                        SolveInstance(access);
                    }
                    catch (Exception exception)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + exception.Message);
                    }
                }
            }
        }

        private class DataAccess : IGH_DataAccess
        {
            private readonly GH_Component component;
            private readonly List<GH_Structure<IGH_Goo>> data;

            public DataAccess(GH_Component component, List<GH_Structure<IGH_Goo>> data)
            {
                this.component = component;
                this.data = data;
            }

            public List<IList> Branches { get; set; }
            public GH_Path Path { get; set; }
            public int Item { get; set; }
            public int ItemCount { get; set; }

            public bool GetData<T>(int index, ref T destination)
            {
                IList branch = Branches[index];
                if (branch.Count == 0)
                {
                    return false;
                }
                IGH_Goo goo = (IGH_Goo)branch[component.Params.Input[index].Access == GH_ParamAccess.item ? Math.Min(Item, branch.Count - 1) : 0];
                if (!Convert(goo, out T value))
                {
                    return false;
                }
                destination = value;
                return true;
            }

            public bool GetDataList<T>(int index, List<T> list)
            {
                foreach (IGH_Goo goo in Branches[index])
                {
                    if (Convert(goo, out T value))
                    {
                        list.Add(value);
                    }
                }
                return Branches[index].Count > 0;
            }

            public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
            {
                tree = new GH_Structure<T>();
                for (int p = 0; p < data[index].PathCount; p++)
                {
                    List<T> branch = tree.EnsurePath(data[index].Paths[p]);
                    foreach (IGH_Goo goo in data[index].get_Branch(p))
                    {
                        branch.Add(Convert(goo, out T value) ? value : default);
                    }
                }
                return true;
            }

            public bool SetData(int index, object data)
            {
                component.Params.Output[index].VolatileData.Append(Goo.Wrap(data), Path);
                return true;
            }

            // A list output of a branch solved for several items gets one sub-branch per item, as in Grasshopper.
            public bool SetDataList(int index, IEnumerable data)
            {
                List<IGH_Goo> branch = component.Params.Output[index].VolatileData.EnsurePath(ItemCount > 1 ? Path.AppendElement(Item) : Path);
                if (data != null)
                {
                    branch.AddRange(data.Cast<object>().Select(Goo.Wrap));
                }
                return true;
            }

            public bool SetDataTree(int index, IGH_DataTree tree)
            {
                for (int p = 0; p < tree.Paths.Count; p++)
                {
                    component.Params.Output[index].VolatileData.EnsurePath(tree.Paths[p]).AddRange(tree.Branch(p).Cast<object>().Select(Goo.Wrap));
                }
                return true;
            }

            private bool Convert<T>(IGH_Goo goo, out T value)
            {
                value = default;
                if (goo == null)
                {
                    return false;
                }
                if (!Goo.TryCast(goo, typeof(T), out object converted))
                {
                    component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Data conversion failed from " + goo.GetType().Name.Replace("GH_", "") + " to " + typeof(T).Name);
                    return false;
                }
                value = (T)converted;
                return true;
            }
        }

        public class GH_InputParamManager
        {
            private readonly GH_Component owner;

            internal GH_InputParamManager(GH_Component owner)
            {
                this.owner = owner;
            }

            public IGH_Param this[int index] => owner.Params.Input[index];

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(new GH_Param(name, nickname, description, access), @default);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new GH_Param(name, nickname, description, access));
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new GH_Param(name, nickname, description, access));
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new GH_Param(name, nickname, description, access));
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Integer(name, nickname, description, access));
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(new Param_Integer(name, nickname, description, access), @default);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new GH_Param(name, nickname, description, access));
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(new GH_Param(name, nickname, description, access), @default);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new GH_Param(name, nickname, description, access));
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new GH_Param(name, nickname, description, access));
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add(new GH_Param(name, nickname, description, access), @default);

            private int Add(GH_Param param, object @default = null)
            {
                if (@default != null)
                {
                    param.PersistentData.Append(Goo.Wrap(@default), new GH_Path(0));
                }
                owner.Params.Input.Add(param);
                return owner.Params.Input.Count - 1;
            }
        }

        public class GH_OutputParamManager
        {
            private readonly GH_Component owner;

            internal GH_OutputParamManager(GH_Component owner)
            {
                this.owner = owner;
            }

            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new GH_Param(name, nickname, description, access));
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new GH_Param(name, nickname, description, access));
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new GH_Param(name, nickname, description, access));
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new GH_Param(name, nickname, description, access));

            private int Add(GH_Param param)
            {
                owner.Params.Output.Add(param);
                return owner.Params.Output.Count - 1;
            }
        }
    }

    public static class GH_Convert
    {
        public static GeometryBase ToGeometryBase(object data)
        {
            return Goo.TryCast(Goo.Wrap(data), typeof(GeometryBase), out object geometry) ? (GeometryBase)geometry : null;
        }

        /// <summary>
        /// Here and in ToGHPoint and ToInt32, conversion_level is ignored and every cast is tried;
        /// in Grasshopper it limits which conversions are allowed.
        /// </summary>
        public static bool ToGHNumber(object data, GH_Conversion conversion_level, ref GH_Number target)
        {
            if (!Goo.TryCast(Goo.Wrap(data), typeof(GH_Number), out object number))
            {
                return false;
            }
            target = (GH_Number)number;
            return true;
        }

        public static bool ToGHPoint(object data, GH_Conversion conversion_level, ref GH_Point target)
        {
            if (!Goo.TryCast(Goo.Wrap(data), typeof(GH_Point), out object point))
            {
                return false;
            }
            target = (GH_Point)point;
            return true;
        }

        public static bool ToInt32(object data, out int destination, GH_Conversion conversion_level)
        {
            bool ok = Goo.TryCast(Goo.Wrap(data), typeof(int), out object value);
            destination = ok ? (int)value : 0;
            return ok;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Integer : GH_Param
    {
        public Param_Integer(string name, string nickname, string description, GH_ParamAccess access)
            : base(name, nickname, description, access)
        {
        }

        public List<KeyValuePair<string, int>> NamedValues { get; } = new List<KeyValuePair<string, int>>();

        public void AddNamedValue(string name, int value)
        {
            NamedValues.Add(new KeyValuePair<string, int>(name, value));
        }
    }
}
