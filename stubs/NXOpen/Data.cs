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
            "MilliMeter,Length,1e-3,mm", "Inch,Length,0.0254,in", "CubicMilliMeter,Volume,1e-9,", "CubicInch,Volume,1.6387064e-5,",
            "Kilogram,Mass,1,", "PoundMass,Mass,0.45359237,", "KilogramPerCubicMeter,Mass Density,1,",
            "KilogramPerCubicMilliMeter,Mass Density,1e9,mm", "PoundMassPerCubicInch,Mass Density,27679.9047102,in",
            "Pascals,Pressure,1,", "MilliNewtonPerSquareMilliMeter,Pressure,1e3,mm", "PoundForcePerSquareInch,Pressure,6894.75729317,in",
            "Hertz,Frequency,1,"
        };

        readonly List<Tuple<Unit, string>> units = new List<Tuple<Unit, string>>();
        readonly string system;

        internal UnitCollection(BasePart.Units partUnits)
        {
            system = partUnits == BasePart.Units.Inches ? "in" : "mm";
            foreach (var r in table.Select(t => t.Split(',')))
                units.Add(Tuple.Create(new Unit { Name = r[0], measure = r[1], toSI = double.Parse(r[2], CultureInfo.InvariantCulture) }, r[3]));
        }

        /// <summary>
        /// An unknown name makes First throw InvalidOperationException in this stub, where NXOpen
        /// throws NXException, and only the units in the table above exist.
        /// </summary>
        public Unit FindObject(string name) => units.First(u => u.Item1.Name == name).Item1;

        /// <summary>
        /// Only Length, Mass Density and Pressure have a row tagged with the part's unit system
        /// here, so any other measure makes First throw; NXOpen gives the part's base unit for any
        /// measure.
        /// </summary>
        public Unit GetBase(string measure) => units.First(u => u.Item1.measure == measure && u.Item2 == system).Item1;

        public double Convert(Unit from, Unit to, double value) => value * from.toSI / to.toSI;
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

        public double GetDoublePropertyValue(string name) => (double)json["properties"][name];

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
            temperature = new FieldVariable(t["temperature"].ToObject<double[]>());
            value = new FieldVariable(t["values"].ToObject<double[]>());
        }

        public FieldEvaluator GetFieldEvaluator() => new FieldEvaluator(temperature, value);
        public double[] GetData(FieldVariable variable) => variable.data;
    }

    public class FieldEvaluator
    {
        readonly FieldVariable independent, dependent;
        internal FieldEvaluator(FieldVariable i, FieldVariable d) { independent = i; dependent = d; }
        public FieldVariable[] GetDependentVariables() => new[] { dependent };
        public FieldVariable[] GetIndependentVariables() => new[] { independent };
    }

    /// <summary>
    /// A tabulated variable, bounded by its first and last value.
    /// </summary>
    public class FieldVariable
    {
        public class Bounds
        {
            internal double[] data;
            public bool IsMinimumDefined => true;
            public bool IsMaximumDefined => true;
            public double MinimumValue => data.First();
            public double MaximumValue => data.Last();
        }

        internal readonly double[] data;
        internal FieldVariable(double[] d) { data = d; }
        public Bounds VariableBounds => new Bounds { data = data };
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
        /// <summary>
        /// The friendly name is ignored in this stub, which keeps only the class name.
        /// </summary>
        public UserDefinedClass CreateUserDefinedObjectClass(string className, string friendlyName) => new UserDefinedClass { name = className };
    }

    public class UserDefinedObject : NXObject
    {
        internal string className;
        internal string[] strings;
        public void SetStrings(string[] strings) { this.strings = strings; }
        public string[] GetStrings() => strings;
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
