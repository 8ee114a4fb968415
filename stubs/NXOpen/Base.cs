// Stand-in for the CAD system's API: tags, objects with attributes and display flags, math types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace NXOpen
{
    public enum Tag : uint { Null = 0 }

    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public struct Matrix3x3
    {
        public double Xx, Xy, Xz, Yx, Yy, Yz, Zx, Zy, Zz;
    }

    public class NXException : Exception
    {
        internal NXException(string message) : base(message) { }
        /// <summary>
        /// ErrorCode is always 1 in this stub, while the NXOpen exception carries the error code of
        /// the call that failed.
        /// </summary>
        public int ErrorCode => 1;
    }

    public static class Update
    {
        public enum Option { Now }
    }

    public enum Sense { Forward }

    /// <summary>
    /// Any object of the session; it gets a unique tag when made.
    /// </summary>
    public class TaggedObject
    {
        internal TaggedObject() { Tag = Utilities.NXObjectManager.Register(this); }
        public Tag Tag { get; }
    }

    /// <summary>
    /// A named object with user attributes; an occurrence has a prototype.
    /// </summary>
    public class NXObject : TaggedObject
    {
        public enum AttributeType { String, Real }

        public struct AttributeInformation
        {
            public AttributeType Type;
            public string Title, Category, StringValue;
            public double RealValue;
            public Unit Unit;
        }

        internal readonly List<AttributeInformation> attributes = new List<AttributeInformation>();
        internal int number;

        internal virtual string Kind => null;
        public virtual string JournalIdentifier => Kind + "(" + number + ")";
        public string Name { get; internal set; } = string.Empty;
        public NXObject Prototype { get; internal set; }
        public bool IsOccurrence => Prototype != null;
        internal Assemblies.Component component;

        /// <summary>
        /// Triangles (nine coordinates each) of the object's geometry at the given chord tolerance, or null.
        /// </summary>
        internal virtual double[] Mesh(double tolerance) => null;

        int Find(string title) => attributes.FindIndex(a => a.Title == title);

        /// <summary>
        /// The index argument is ignored here, so only the title and the type are matched; NXOpen
        /// uses the index to pick one element of an array attribute.
        /// </summary>
        public bool HasUserAttribute(string title, AttributeType type, int index)
        {
            int i = Find(title);
            return i >= 0 && attributes[i].Type == type;
        }

        public string GetUserAttributeAsString(string title, AttributeType type, int index)
        {
            if (!HasUserAttribute(title, type, index))
                throw new NXException("Attribute not found: " + title);
            var a = attributes[Find(title)];
            return type == AttributeType.String ? a.StringValue : a.RealValue.ToString(CultureInfo.InvariantCulture);
        }

        public string GetStringAttribute(string title) => GetUserAttributeAsString(title, AttributeType.String, 0);

        public void SetUserAttribute(string title, int index, string value, Update.Option option)
        {
            SetUserAttribute(new AttributeInformation { Type = AttributeType.String, Title = title, StringValue = value }, option);
        }

        /// <summary>
        /// The update option is ignored in this stub; the attribute list changes at once, and an
        /// existing entry with the same title is replaced whole.
        /// </summary>
        public void SetUserAttribute(AttributeInformation info, Update.Option option)
        {
            int i = Find(info.Title);
            if (i >= 0)
                attributes[i] = info;
            else
                attributes.Add(info);
        }

        /// <summary>
        /// The deleteEntireArray flag and the update option are ignored in this stub; only the
        /// single entry with that title is removed.
        /// </summary>
        public void DeleteUserAttribute(AttributeType type, string title, bool deleteEntireArray, Update.Option option)
        {
            if (!HasUserAttribute(title, type, 0))
                throw new NXException("Attribute not found: " + title);
            attributes.RemoveAt(Find(title));
        }

        public AttributeInformation[] GetUserAttributes() => attributes.ToArray();
    }

    /// <summary>
    /// An object on screen: colour, translucency, blanked and highlighted flags.
    /// </summary>
    public class DisplayableObject : NXObject
    {
        public int Color { get; internal set; } = 87;
        public int Translucency { get; internal set; }
        public bool IsBlanked { get; internal set; }
        public bool IsHighlighted { get; private set; }
        public void Highlight() { IsHighlighted = true; }
        public void Unhighlight() { IsHighlighted = false; }
    }

    /// <summary>
    /// The objects of one kind in a part, found by journal identifier.
    /// </summary>
    public class ObjectCollection<T> : IEnumerable<T> where T : NXObject
    {
        internal readonly List<T> items = new List<T>();
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public T[] ToArray() => items.ToArray();

        public T FindObject(string journalIdentifier)
        {
            var o = items.Find(x => x.JournalIdentifier == journalIdentifier);
            if (o == null)
                throw new NXException("No object found with this name: " + journalIdentifier);
            return o;
        }
    }
}

namespace NXOpen.Utilities
{
    public static class NXObjectManager
    {
        static readonly Dictionary<Tag, TaggedObject> objects = new Dictionary<Tag, TaggedObject>();
        static uint last = 10000;

        internal static Tag Register(TaggedObject o)
        {
            var t = (Tag)(++last);
            objects[t] = o;
            return t;
        }

        internal static void Remove(TaggedObject o) { objects.Remove(o.Tag); }

        public static TaggedObject Get(Tag tag)
        {
            if (!objects.TryGetValue(tag, out var o))
                throw new NXException("Invalid object tag " + (uint)tag);
            return o;
        }

        public static TaggedObject GetObjectFromUInt(uint tag) => Get((Tag)tag);
    }
}

namespace NXOpen.VectorArithmetic
{
    public class Vector3
    {
        public double x, y, z;
        public Vector3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public Vector3 Cross(Vector3 v) => new Vector3(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
        public double Dot(Vector3 v) => x * v.x + y * v.y + z * v.z;
        public double LengthSqr() => Dot(this);

        /// <summary>
        /// Scales to unit length by plain division; a zero vector has no direction and becomes NaN.
        /// </summary>
        public void Normalize()
        {
            double l = Math.Sqrt(LengthSqr());
            x /= l; y /= l; z /= l;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(double s, Vector3 a) => new Vector3(s * a.x, s * a.y, s * a.z);
        public static Vector3 operator *(Vector3 a, double s) => s * a;
    }
}
