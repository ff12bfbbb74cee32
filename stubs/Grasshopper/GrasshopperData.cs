// Stand-in for Grasshopper's data (paths, trees, goo): a plain stand-in of the host program, not a rebuild of it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Data
{
    public class GH_Path : IComparable<GH_Path>
    {
        public GH_Path(params int[] args)
        {
            Indices = args.Length == 0 ? new[] { 0 } : args.ToArray();
        }

        public int[] Indices { get; }
        public int Length => Indices.Length;

        public GH_Path AppendElement(int element) => new GH_Path(Indices.Append(element).ToArray());

        public GH_Path CullElement() => new GH_Path(Indices.Take(Math.Max(1, Indices.Length - 1)).ToArray());

        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
            {
                if (Indices[i] != other.Indices[i])
                {
                    return Indices[i].CompareTo(other.Indices[i]);
                }
            }
            return Length.CompareTo(other.Length);
        }

        public override bool Equals(object obj) => obj is GH_Path p && CompareTo(p) == 0;
        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    public interface IGH_DataTree
    {
        IList<GH_Path> Paths { get; }
        IList Branch(int index);
    }

    // Branches are kept sorted by path, as in Grasshopper.
    public class GH_Structure<T> : IGH_DataTree where T : IGH_Goo
    {
        private readonly SortedList<GH_Path, List<T>> branches = new SortedList<GH_Path, List<T>>();

        public IList<GH_Path> Paths => branches.Keys;
        public int PathCount => branches.Count;
        public int DataCount => branches.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;
        public IEnumerable<T> NonNulls => branches.Values.SelectMany(b => b).Where(item => item != null);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!branches.TryGetValue(path, out List<T> branch))
            {
                branch = new List<T>();
                branches.Add(path, branch);
            }
            return branch;
        }

        public void Append(T data, GH_Path path)
        {
            EnsurePath(path).Add(data);
        }

        public IList get_Branch(int index) => branches.Values[index];

        IList IGH_DataTree.Branch(int index) => get_Branch(index);
    }
}

namespace Grasshopper
{
    public class DataTree<T> : IGH_DataTree
    {
        private readonly SortedList<GH_Path, List<T>> branches = new SortedList<GH_Path, List<T>>();

        public IList<GH_Path> Paths => branches.Keys;

        /// <summary>
        /// Grasshopper's DataTree&lt;T&gt;.EnsurePath returns the branch list for the path. This
        /// stub returns nothing, so callers must look the branch up again, as AddRange does.
        /// </summary>
        public void EnsurePath(GH_Path path)
        {
            if (!branches.ContainsKey(path))
            {
                branches.Add(path, new List<T>());
            }
        }

        public void AddRange(IEnumerable<T> data, GH_Path path)
        {
            EnsurePath(path);
            branches[path].AddRange(data);
        }

        IList IGH_DataTree.Branch(int index) => branches.Values[index];
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        object ScriptVariable();
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
    }

    /// <summary>
    /// In Grasshopper, GH_Goo&lt;T&gt; makes subclasses implement members such as IsValid,
    /// TypeName, TypeDescription, Duplicate and ToString. This stub asks for none of them, and its
    /// ToString just prints Value, or "&lt;null&gt;" when there is none.
    /// </summary>
    public abstract class GH_Goo<T> : IGH_Goo
    {
        public virtual T Value { get; set; }
        public virtual object ScriptVariable() => Value;
        public override string ToString() => Value?.ToString() ?? "<null>";
    }

    public class GH_Curve : GH_Goo<Curve>, IGH_GeometricGoo
    {
        public GH_Curve() { }
        public GH_Curve(Curve curve) { Value = curve; }
    }

    public class GH_Point : GH_Goo<Point3d>, IGH_GeometricGoo
    {
        public GH_Point() { }
        public GH_Point(Point3d point) { Value = point; }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) { Value = value; }
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) { Value = value; }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) { Value = value; }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) { Value = value; }
    }

    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) { Value = value; }
    }

    internal static class Goo
    {
        // Wraps a raw value as Grasshopper's parameters do; goo stays as it is.
        internal static IGH_Goo Wrap(object data)
        {
            return data switch
            {
                null => null,
                IGH_Goo goo => goo,
                Curve c => new GH_Curve(c),
                Point3d p => new GH_Point(p),
                Point p => new GH_Point(p.Location),
                int i => new GH_Integer(i),
                double d => new GH_Number(d),
                string s => new GH_String(s),
                bool b => new GH_Boolean(b),
                _ => new GH_ObjectWrapper(data)
            };
        }

        // Goo -> that goo, or its raw value, or a converted number/point, whichever is of the wanted type.
        internal static bool TryCast(IGH_Goo goo, Type type, out object value)
        {
            value = null;
            if (goo == null)
            {
                return false;
            }
            object raw = goo.ScriptVariable();
            if (type.IsInstanceOfType(goo) || type.IsInstanceOfType(raw))
            {
                value = type.IsInstanceOfType(goo) ? goo : raw;
                return true;
            }
            Type target = type == typeof(GH_Integer) ? typeof(int) : type == typeof(GH_Number) ? typeof(double) : type;
            object converted = raw switch
            {
                int i when target == typeof(double) => (double)i,
                double d when target == typeof(int) => (int)Math.Round(d),
                Point3d p when target.IsAssignableFrom(typeof(Point)) => new Point(p),
                _ => null
            };
            value = target == type ? converted : Wrap(converted);
            return value != null;
        }
    }
}
