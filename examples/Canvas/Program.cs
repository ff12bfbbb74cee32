// The host's part, played by a console program on the Rhino/Grasshopper stand-in: places BelroZa's components
// from a JSON definition, sets and wires their inputs, solves them in order and prints outputs and runtime messages.
// Usage: dotnet run --project examples/Canvas -- examples/<file>.json
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;

// Exit codes are 2 for wrong usage, 1 for an unknown component or input name, and 0 once every
// component has been solved. Other failures, such as a malformed JSON file, end with an exception.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: dotnet run --project examples/Canvas -- examples/<file>.json");
    return 2;
}

JObject definition = JObject.Parse(File.ReadAllText(args[0]));
// units names a UnitSystem member, case-insensitively, and defaults to Meters; an unknown name
// throws.
RhinoDoc.Create(Enum.Parse<UnitSystem>((string)definition["units"] ?? "Meters", true));

// As Grasshopper's component server: every non-abstract GH_Component of the plug-in, known by its Name.
Dictionary<string, Type> catalog = new Dictionary<string, Type>();
// Each type is built once only to read its Name, and a later type with the same Name replaces an
// earlier one. Activator wraps constructor exceptions in TargetInvocationException, hence the
// InnerException in the message; such types are left out.
foreach (Type type in Assembly.Load("BelroZa").GetTypes().Where(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract))
{
    try
    {
        catalog[((GH_Component)Activator.CreateInstance(type)).Name] = type;
    }
    catch (Exception exception)
    {
        Console.Error.WriteLine("Could not load " + type.Name + ": " + (exception.InnerException ?? exception).Message);
    }
}

Dictionary<string, GH_Component> placed = new Dictionary<string, GH_Component>();
// order keeps file order, which is also solving order. All components exist before any is solved,
// so a wire can name any id. But a wire copies the source's outputs as they are at that moment, so
// a source listed later gives no data.
List<(string Id, GH_Component Component, JObject Inputs)> order = new List<(string, GH_Component, JObject)>();
foreach (JObject entry in definition["components"])
{
    string name = (string)entry["component"];
    if (!catalog.TryGetValue(name, out Type type))
    {
        Console.Error.WriteLine("Unknown component \"" + name + "\". Known: " + string.Join(", ", catalog.Keys.OrderBy(k => k)));
        return 1;
    }
    GH_Component component = (GH_Component)Activator.CreateInstance(type);
    // A repeated id leaves both components in order, but wires reach only the later one.
    placed[(string)entry["id"]] = component;
    order.Add(((string)entry["id"], component, (JObject)entry["inputs"] ?? new JObject()));
}

foreach ((string id, GH_Component component, JObject inputs) in order)
{
    foreach (JProperty input in inputs.Properties())
    {
        IGH_Param param = component.Params.Input.FirstOrDefault(p => p.Name == input.Name);
        if (param == null)
        {
            Console.Error.WriteLine(id + ": no input \"" + input.Name + "\". Inputs: " + string.Join(", ", component.Params.Input.Select(p => p.Name)));
            return 1;
        }
        // When nothing is added, ComputeData falls back to the parameter's default in its
        // persistent data, so an input given as an empty list uses its default.
        param.ClearData();
        if (Wire(input.Value) is IGH_Param source)
        {
            // Copies the source's data path by path and index by index, keeping its tree
            // structure.
            for (int p = 0; p < source.VolatileData.PathCount; p++)
            {
                IList branch = source.VolatileData.get_Branch(p);
                for (int i = 0; i < branch.Count; i++)
                {
                    param.AddVolatileData(source.VolatileData.Paths[p], i, branch[i]);
                }
            }
        }
        else
        {
            foreach ((GH_Path path, List<object> items) in Tree(input.Value))
            {
                for (int i = 0; i < items.Count; i++)
                {
                    param.AddVolatileData(path, i, items[i]);
                }
            }
        }
    }

    component.ComputeData();
    Console.WriteLine("== " + id + " (" + component.Name + ")");
    foreach (Param_Integer named in component.Params.Input.OfType<Param_Integer>().Where(p => p.NamedValues.Count > 0))
    {
        Console.WriteLine("  (input " + named.Name + " takes " + string.Join(", ", named.NamedValues.Select(v => v.Key + " = " + v.Value)) + ")");
    }
    foreach (IGH_Param output in component.Params.Output)
    {
        Console.WriteLine("  " + output.Name + (output.VolatileData.PathCount == 0 ? ": (no data)" : ""));
        for (int p = 0; p < output.VolatileData.PathCount; p++)
        {
            Console.WriteLine("    " + output.VolatileData.Paths[p]);
            foreach (IGH_Goo goo in output.VolatileData.get_Branch(p))
            {
                // ScriptVariable gives the plain value inside the goo; a null goo prints as
                // <null>.
                Console.WriteLine("      " + Show(goo?.ScriptVariable()));
            }
        }
    }
    foreach (GH_RuntimeMessageLevel level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
    {
        foreach (string message in component.RuntimeMessages(level))
        {
            Console.WriteLine("  [" + level + "] " + message);
        }
    }
}
return 0;

// "id.Output Name" where id is a placed component -> that output.
IGH_Param Wire(JToken value)
{
    // Only a string with a dot, whose part before the first dot is a placed id, counts as a wire.
    // So "a.b" with no component a stays text, and numbers are never wires. The output name is
    // everything after that dot; an unknown one throws and ends the program.
    string text = value.Type == JTokenType.String ? (string)value : null;
    int dot = text?.IndexOf('.') ?? -1;
    if (dot < 0 || !placed.TryGetValue(text.Substring(0, dot), out GH_Component source))
    {
        return null;
    }
    return source.Params.Output.FirstOrDefault(p => p.Name == text.Substring(dot + 1))
        ?? throw new ArgumentException("No output \"" + text.Substring(dot + 1) + "\" on " + text.Substring(0, dot));
}

// An item or a list goes to {0}; an object of "{a;b}" keys is a tree.
IEnumerable<(GH_Path, List<object>)> Tree(JToken value)
{
    // Objects with a polyline or point key are single items, not trees. Example: {"{0;1}": [1, 2]}
    // gives path {0;1} with items 1 and 2. A key that is not integers separated by ';' makes
    // int.Parse throw.
    if (value is JObject tree && tree["polyline"] == null && tree["point"] == null)
    {
        return tree.Properties().Select(p => (new GH_Path(p.Name.Trim('{', '}').Split(';').Select(int.Parse).ToArray()), Items(p.Value)));
    }
    return new[] { (new GH_Path(0), Items(value)) };
}

List<object> Items(JToken value) => value is JArray array ? array.Select(Item).ToList() : new List<object> { Item(value) };

object Item(JToken value)
{
    switch (value)
    {
        case JObject o when o["polyline"] != null:
            return new PolylineCurve(o["polyline"].Select(Point));
        case JObject o when o["point"] != null:
            return Point(o["point"]);
        case JValue v when v.Type == JTokenType.Integer || v.Type == JTokenType.Float:
            // Whole numbers within int range become int; others stay double. So 3.0 gives 3, 3.5
            // stays 3.5, and 1e10 stays a double.
            double number = (double)v;
            return number == Math.Floor(number) && Math.Abs(number) <= int.MaxValue ? (int)number : number;
        default:
            // Strings, booleans and null give their raw value. A nested array, or an object inside
            // a list without polyline or point, fails the cast and throws.
            return ((JValue)value).Value;
    }
}

// Z defaults to 0 when only two coordinates are given.
Point3d Point(JToken xyz) => new Point3d((double)xyz[0], (double)xyz[1], xyz.Count() > 2 ? (double)xyz[2] : 0);

string Show(object value)
{
    switch (value)
    {
        case null:
            return "<null>";
        case string or bool or Curve or Point3d:
            return value.ToString();
        case IConvertible number:
            return number.ToString(CultureInfo.InvariantCulture);
        default:
            string text = value.ToString();
            // When ToString gives only the type name, this lists the instance properties, public
            // and non-public, whose value overrides ToString or is null, as Name = value.
            return value.GetType().Name + ": " + (text != value.GetType().FullName ? text : string.Join(", ", value.GetType()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(p => (p.Name, Value: p.GetValue(value)))
                .Where(p => p.Value?.GetType().GetMethod("ToString", Type.EmptyTypes).DeclaringType != typeof(object))
                .Select(p => p.Name + " = " + p.Value)));
    }
}
