// Stand-in for the topology optimizer: reads the add-in's spec, recipe and logger config; in info mode it
// writes the info log, otherwise iteration folders, a solution, per-body results and the estimated mass.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

static class Optimizer
{
    const string FILE_VERSION = "1.0";
    // The add-in casts the results to double, so they are written as floats, never as integers.
    const string FLOAT = "0.0#########e+0";

    /// <summary>
    /// optimizer.exe -s SPEC -r RECIPE -lc LOGGER_CONFIG -o OUTPUT_FOLDER [-info]
    /// Prints "Warning: ..", "Estimated final mass: .. kg" and "Error: .." lines; exits 1 on an error.
    /// </summary>
    static int Main(string[] args)
    {
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var a = SolverIO.Args(args);
            string spec = a["-s"], output = a["-o"], config = a["-lc"];
            XElement model = SolverIO.Json(spec);
            if ((string)model.Element("fileVersion") != FILE_VERSION)
                throw new Exception("spec file version " + (string)model.Element("fileVersion") + " is not " + FILE_VERSION);
            XElement recipe = SolverIO.Json(a["-r"]);
            // A single-part spec is one body; an assembly spec lists its bodies.
            List<XElement> bodies = model.Element("bodies") != null ? model.Element("bodies").Elements().ToList() : new List<XElement> { model };
            int n = bodies.Count;
            var mesh = new string[n];
            var vol = new double[n];
            var area = new double[n];
            var ext = new double[n][];
            for (int i = 0; i < n; i++)
            {
                mesh[i] = Path.Combine(Path.GetDirectoryName(spec), SolverIO.Fix((string)bodies[i].Element("shapes").Element("children").Elements().First().Element("meshPath")));
                List<double[]> tris = SolverIO.ReadStl(mesh[i]);
                vol[i] = SolverIO.Volume(tris, new double[3]);
                area[i] = tris.Sum(t => Area(t));
                ext[i] = Enumerable.Range(0, 3).Select(k => tris.Max(t => Math.Max(t[k], Math.Max(t[k + 3], t[k + 6]))) - tris.Min(t => Math.Min(t[k], Math.Min(t[k + 3], t[k + 6])))).ToArray();
            }
            // Voxel edge from the recipe's voxel count over the bounding boxes; the thinnest feature
            // is a tenth of the smallest extent, at least two voxels.
            double h = Math.Pow(ext.Sum(e => e[0] * e[1] * e[2]) / (double)recipe.Element("baseVoxelCount"), 1.0 / 3);
            double thick = Math.Max(2, Math.Ceiling(ext.Min(e => e.Min()) / (10 * h)));
            // A skin of half the feature thickness is the least volume a body can keep.
            double[] fMin = Enumerable.Range(0, n).Select(i => Math.Min(1, area[i] * thick * h / (2 * vol[i]))).ToArray();
            if (a.ContainsKey("-info"))
            {
                var info = new List<string> { "idealMinimumFeatureThickVoxels," + thick };
                for (int i = 0; i < n; i++)
                {
                    info.Add("designSpaceVolumeMm3(" + i + ")," + Num(vol[i]));
                    info.Add("minimumVolumeFraction(" + i + ")," + Num(fMin[i]));
                    info.Add("minimumOccupiedDesignSpacePercent(" + i + ")," + Num(100 * vol[i] / (ext[i][0] * ext[i][1] * ext[i][2])));
                }
                SolverIO.Log(config, info.ToArray());
                return 0;
            }
            string name = Path.GetFileName(spec).Replace(".spec.json", "");
            var solution = new List<string>();
            var results = new List<KeyValuePair<string, string>>();
            var keep = new Dictionary<int, double>();
            double mass = 0;
            for (int i = 0; i < n; i++)
            {
                XElement crit = bodies[i].Element("optimalityCriteria"), mat = bodies[i].Element("material");
                // A scenery body has no criteria: it is not optimized.
                if (crit == null)
                    continue;
                double E = Value(mat.Element("youngsModulus")), L = ext[i].Max(), A = vol[i] / L;
                // The largest load case as one force (N) over the mean cross-section A (mm2): forces,
                // moments over the length, pressure (Pa) on A and enforced displacements through the
                // stiffness E*A/L; the material is in SI units, the geometry in mm.
                double F = bodies[i].Element("shapes").Element("children").Elements().SelectMany(c => (c.Element("loadCases")?.Elements() ?? Enumerable.Empty<XElement>()).Select((lc, k) => new
                {
                    k,
                    f = Norm(lc.Element("force")) + Norm(lc.Element("forceBearing")) + Norm(lc.Element("moment")) / L + ((double?)lc.Element("pressure") ?? 0) * A * 1e-6 + Norm(lc.Element("displacement")) * E * A / L * 1e-6
                })).GroupBy(x => x.k, x => x.f).Select(g => g.Sum()).DefaultIfEmpty(0).Max();
                double s0 = F / A * 1e6;
                double f = (double?)crit.Element("volumeFraction") ?? (double?)crit.Element("fraction") ?? (crit.Element("limitValue") != null ? Math.Pow((double)crit.Element("limitValue") * s0 / Value(mat.Element("yieldStress")), 1.5) : 1);
                if (f < fMin[i])
                    Console.WriteLine("Warning: volume fraction " + Num(f) + " of body " + i + " is below its minimum " + Num(fMin[i]) + ", which is kept");
                keep[i] = f = Math.Min(1, Math.Max(f, fMin[i]));
                // Kept body scaled by cbrt(f): the cross-section shrinks by f^(2/3), the length by f^(1/3);
                // stress in Pa, displacement in m.
                double stress = s0 / Math.Pow(f, 2.0 / 3), disp = stress / E * L * 1e-3 * Math.Pow(f, 1.0 / 3);
                solution.Add(i + "\t" + Num(f) + "\t" + Num(disp) + "\t" + Num(stress) + "\t" + mesh[i]);
                results.Add(new KeyValuePair<string, string>(Path.Combine(output, name + "-body" + i + "-results.json"), "{\"maximum\": {\"displacementUpper\": " + disp.ToString(FLOAT) + ", \"stressUpper\": " + stress.ToString(FLOAT) + "}}"));
                mass += Value(mat.Element("density")) * vol[i] * f * 1e-9;
            }
            // One iteration folder per 20 iterations of each recipe stage, the fractions falling to the kept ones.
            int steps = recipe.Element("stages").Elements().Sum(s => (int)Math.Ceiling((double)s.Element("maximumIterations") / 20));
            for (int j = 0; j < steps; j++)
            {
                string dir = Path.Combine(output, "iterations", "step0-" + j);
                Directory.CreateDirectory(dir);
                string[] lines = keep.Select(kv => kv.Key + "\t" + Num(1 - (1 - kv.Value) * (j + 1) / steps)).ToArray();
                File.WriteAllLines(Path.Combine(dir, "fractions.txt"), lines);
                SolverIO.Log(config, "iteration " + j + ": " + string.Join(" ", lines));
                Thread.Sleep(50);
            }
            // The results in body order: the add-in reads them by creation time.
            foreach (var r in results)
                File.WriteAllText(r.Key, r.Value);
            File.WriteAllLines(Path.Combine(output, name + ".aspc.aes"), solution);
            SolverIO.Log(config, solution.ToArray());
            Console.WriteLine("Estimated final mass: " + Num(mass) + " kg");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("Error: " + e.Message);
            return 1;
        }
    }

    static string Num(double x)
    {
        return x.ToString("g10");
    }

    /// <summary>
    /// A material figure; of an orthotropic triple the smallest.
    /// </summary>
    static double Value(XElement t)
    {
        return t.HasElements ? t.Elements().Min(x => (double)x) : (double)t;
    }

    static double Norm(XElement v)
    {
        return v == null ? 0 : Math.Sqrt(v.Elements().Sum(x => (double)x * (double)x));
    }

    static double Area(double[] t)
    {
        double ux = t[3] - t[0], uy = t[4] - t[1], uz = t[5] - t[2], vx = t[6] - t[0], vy = t[7] - t[1], vz = t[8] - t[2];
        double cx = uy * vz - uz * vy, cy = uz * vx - ux * vz, cz = ux * vy - uy * vx;
        return Math.Sqrt(cx * cx + cy * cy + cz * cz) / 2;
    }
}
