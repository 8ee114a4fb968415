// Stand-in for the solver's mesher: meshes a solution's kept bodies as binary STL files, written under
// the .jt names the add-in imports (the output name with its dots turned into '_', plus _dm / _sm).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

static class Mesher
{
    /// <summary>
    /// mesher.exe -o OUTPUT.jt -ck none[,dm,sm] -gs SOLUTION -lc LOGGER_CONFIG (-os, -dc, -l2o are taken and ignored)
    /// Each solution line is "body, kept fraction, displacement, stress, mesh path", tab separated.
    /// </summary>
    static int Main(string[] args)
    {
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var a = SolverIO.Args(args);
            var tris = new List<double[]>();
            foreach (string line in File.ReadAllLines(a["-gs"]))
            {
                string[] f = line.Split('\t');
                List<double[]> body = SolverIO.ReadStl(f[4]);
                var c = new double[3];
                SolverIO.Volume(body, c);
                // The body scaled about its centroid keeps the solution's volume fraction.
                double k = Math.Pow(double.Parse(f[1]), 1.0 / 3);
                tris.AddRange(body.Select(t => t.Select((x, j) => c[j % 3] + (x - c[j % 3]) * k).ToArray()));
            }
            string name = Path.Combine(Path.GetDirectoryName(a["-o"]), Path.GetFileNameWithoutExtension(a["-o"]).Replace('.', '_'));
            foreach (string kind in a["-ck"].Split(','))
            {
                string path = name + (kind == "none" ? "" : "_" + kind) + ".jt";
                SolverIO.WriteStl(path, tris);
                SolverIO.Log(a["-lc"], "wrote " + path + ": " + tris.Count + " triangles, volume " + SolverIO.Volume(tris, new double[3]));
            }
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("Error: " + e.Message);
            return 1;
        }
    }
}
