// Stand-in for the CAD system's API: units and their conversion, materials with temperature tables,
// user defined objects, assembly components.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace NXOpen
{
    public class Unit : NXObject
    {
        internal string measure;
        internal double toSI;
    }

    /// <summary>
    /// The units the add-in names, each with its measure and its factor to SI; the base units follow
    /// the part's unit system.
    /// </summary>
    public class UnitCollection
    {
        static readonly string[] table =
        {
            "MilliMeter,Length,1e-3,mm", "Inch,Length,0.0254,in", "CubicMilliMeter,Volume,1e-9,mm", "CubicInch,Volume,1.6387064e-5,in",
            "Kilogram,Mass,1,mm", "PoundMass,Mass,0.45359237,in", "KilogramPerCubicMeter,Mass Density,1,",
            "KilogramPerCubicMilliMeter,Mass Density,1e9,mm", "PoundMassPerCubicInch,Mass Density,27679.9047102,in",
            "Pascals,Pressure,1,", "MilliNewtonPerSquareMilliMeter,Pressure,1e3,mm", "PoundForcePerSquareInch,Pressure,6894.75729317,in",
            "Hertz,Frequency,1,mm in"
        };

        readonly List<Tuple<Unit, string>> units = new List<Tuple<Unit, string>>();
        readonly string system;

        internal UnitCollection(BasePart.Units partUnits)
        {
            system = partUnits == BasePart.Units.Inches ? "in" : "mm";
            foreach (var r in table.Select(t => t.Split(',')))
                units.Add(Tuple.Create(new Unit { Name = r[0], measure = r[1], toSI = double.Parse(r[2], CultureInfo.InvariantCulture) }, r[3]));
        }

        public Unit FindObject(string name) => units.FirstOrDefault(u => u.Item1.Name == name)?.Item1 ?? throw new NXException("No unit " + name);

        public Unit GetBase(string measure) => units.FirstOrDefault(u => u.Item1.measure == measure && u.Item2.Split(' ').Contains(system))?.Item1 ?? throw new NXException("No measure " + measure);

        public double Convert(Unit from, Unit to, double value)
        {
            if (from.measure != to.measure)
                throw new NXException("Units " + from.Name + " and " + to.Name + " measure different things");
            return value * from.toSI / to.toSI;
        }
    }

    public class PhysicalMaterial : NXObject
    {
        public enum Type { Isotropic, Orthotropic }
        internal JObject json;
        public Type GetMaterialType() => (string)json["type"] == "Orthotropic" ? Type.Orthotropic : Type.Isotropic;
        public PropertyTable GetPropTable() => new PropertyTable(json);
    }

    public class PropertyTable
    {
        readonly JObject json;
        internal PropertyTable(JObject j) { json = j; }

        public double GetDoublePropertyValue(string name) => (double?)json["properties"]?[name] ?? throw new NXException("No material property " + name);

        public Fields.ScalarFieldWrapper GetScalarFieldWrapperPropertyValue(string name) => new Fields.ScalarFieldWrapper(json["tables"]?[name]);
    }

    /// <summary>
    /// The part's materials that are assigned to a body or faceted body through the material attribute.
    /// </summary>
    public class PhysicalMaterialCollection
    {
        internal Part part;
        internal readonly List<PhysicalMaterial> items = new List<PhysicalMaterial>();

        public PhysicalMaterial[] GetUsedMaterials()
        {
            var bodies = part.Bodies.Concat(part.occurrences).Cast<NXObject>().Concat(part.FacetedBodies);
            var used = new HashSet<string>(bodies.Where(b => b.HasUserAttribute(part.MaterialTitle, NXObject.AttributeType.String, 0)).Select(b => b.GetStringAttribute(part.MaterialTitle)));
            return items.Where(m => used.Contains(m.Name)).ToArray();
        }
    }

    public class MaterialManager
    {
        public PhysicalMaterialCollection PhysicalMaterials { get; } = new PhysicalMaterialCollection();
    }
}

namespace NXOpen.Fields
{
    public class ScalarFieldWrapper
    {
        readonly JToken table;
        internal ScalarFieldWrapper(JToken t) { table = t; }
        public Field GetField() => table == null ? null : new FieldTable(table);
    }

    public class Field { }

    /// <summary>
    /// A property tabulated over temperature.
    /// </summary>
    public class FieldTable : Field
    {
        readonly FieldVariable temperature, value;

        internal FieldTable(JToken t)
        {
            var temps = t["temperature"].ToObject<double[]>();
            temperature = new FieldVariable(temps, t["min"] == null ? temps.First() : (double?)t["min"], t["max"] == null ? temps.Last() : (double?)t["max"]);
            value = new FieldVariable(t["values"].ToObject<double[]>(), null, null);
        }

        public FieldEvaluator GetFieldEvaluator() => new FieldEvaluator(temperature, value);
        public double[] GetData(FieldVariable variable) => (double[])variable.data.Clone();
    }

    public class FieldEvaluator
    {
        readonly FieldVariable independent, dependent;
        internal FieldEvaluator(FieldVariable i, FieldVariable d) { independent = i; dependent = d; }
        public FieldVariable[] GetDependentVariables() => new[] { dependent };
        public FieldVariable[] GetIndependentVariables() => new[] { independent };
    }

    public class FieldVariable
    {
        public class Bounds
        {
            public bool IsMinimumDefined { get; internal set; }
            public bool IsMaximumDefined { get; internal set; }
            public double MinimumValue { get; internal set; }
            public double MaximumValue { get; internal set; }
        }

        internal readonly double[] data;

        internal FieldVariable(double[] d, double? min, double? max)
        {
            data = d;
            VariableBounds = new Bounds { IsMinimumDefined = min.HasValue, MinimumValue = min ?? 0, IsMaximumDefined = max.HasValue, MaximumValue = max ?? 0 };
        }

        public Bounds VariableBounds { get; }
    }
}

namespace NXOpen.UserDefinedObjects
{
    public class UserDefinedClass
    {
        internal string name;
    }

    public class UserDefinedClassManager
    {
        readonly Dictionary<string, UserDefinedClass> classes = new Dictionary<string, UserDefinedClass>();

        public UserDefinedClass CreateUserDefinedObjectClass(string className, string friendlyName) =>
            classes.TryGetValue(className, out var c) ? c : classes[className] = new UserDefinedClass { name = className };
    }

    public class UserDefinedObject : NXObject
    {
        internal string className;
        internal string[] strings = new string[0];
        public void SetStrings(string[] strings) { this.strings = (string[])strings.Clone(); }
        public string[] GetStrings() => (string[])strings.Clone();
    }

    public class UserDefinedObjectManager
    {
        internal readonly List<UserDefinedObject> udos = new List<UserDefinedObject>();

        public UserDefinedObject[] GetUdosOfClass(UserDefinedClass udoClass) => udos.Where(u => u.className == udoClass.name).ToArray();

        public UserDefinedObject CreateUserDefinedObject(UserDefinedClass udoClass)
        {
            var u = new UserDefinedObject { className = udoClass.name };
            udos.Add(u);
            return u;
        }
    }
}

namespace NXOpen.Assemblies
{
    public class Component : DisplayableObject { }

    public class ComponentAssembly
    {
        public Component RootComponent { get; internal set; }
    }
}
