// Stand-in for the solver's shared input and output: arguments, logger configs and binary STL meshes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Xml.Linq;

static class SolverIO
{
    /// <summary>
    /// "-key value" pairs; a key with no value after it is a flag with an empty value.
    /// </summary>
    public static Dictionary<string, string> Args(string[] args)
    {
        var a = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i++)
            a[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? Fix(args[++i]) : "";
        return a;
    }

    /// <summary>
    /// The add-in writes backslash paths; they become the platform's paths.
    /// </summary>
    public static string Fix(string path)
    {
        return path.Replace('\\', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// A JSON file as XML (objects' keys become elements, array items "item" elements), read with the
    /// framework alone: the add-in starts the programs by backslash paths, which hide their folder from
    /// the assembly loader.
    /// </summary>
    public static XElement Json(string path)
    {
        using (var r = JsonReaderWriterFactory.CreateJsonReader(File.ReadAllBytes(path), XmlDictionaryReaderQuotas.Max))
            return XElement.Load(r);
    }

    /// <summary>
    /// Appends lines to the file logger (loggers[1]) of a logger config.
    /// </summary>
    public static void Log(string config, params string[] lines)
    {
        File.AppendAllLines(Fix((string)Json(config).Element("loggers").Elements().ElementAt(1).Element("logFilePath")), lines);
    }

    /// <summary>
    /// The triangles of a binary STL file, nine coordinates each.
    /// </summary>
    public static List<double[]> ReadStl(string path)
    {
        var tris = new List<double[]>();
        using (var r = new BinaryReader(File.OpenRead(path)))
        {
            r.ReadBytes(80);
            for (uint n = r.ReadUInt32(); n > 0; n--)
            {
                r.ReadBytes(12);
                var t = new double[9];
                for (int k = 0; k < 9; k++)
                    t[k] = r.ReadSingle();
                r.ReadUInt16();
                tris.Add(t);
            }
        }
        return tris;
    }

    public static void WriteStl(string path, List<double[]> tris)
    {
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write(new byte[80]);
            w.Write((uint)tris.Count);
            foreach (double[] t in tris)
            {
                w.Write(new byte[12]);
                foreach (double x in t)
                    w.Write((float)x);
                w.Write((ushort)0);
            }
        }
    }

    /// <summary>
    /// The enclosed volume of a closed mesh (signed tetrahedra to the origin); c gets its centroid.
    /// </summary>
    public static double Volume(List<double[]> tris, double[] c)
    {
        double v = 0;
        foreach (double[] t in tris)
        {
            double d = (t[0] * (t[4] * t[8] - t[5] * t[7]) - t[1] * (t[3] * t[8] - t[5] * t[6]) + t[2] * (t[3] * t[7] - t[4] * t[6])) / 6;
            v += d;
            for (int k = 0; k < 3; k++)
                c[k] += d * (t[k] + t[k + 3] + t[k + 6]) / 4;
        }
        for (int k = 0; k < 3; k++)
            c[k] /= v;
        return v;
    }
}
