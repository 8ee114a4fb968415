using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LannoLix.Core.Data;

namespace LannoLix.Core.Application
{
    /// <summary>
    /// Runs the installed solver of VERSION on a job: the optimizer, then the mesher on its newest
    /// solution. The optimizer reports on its output: a line starting "Warning:" or containing
    /// "Estimated final mass" becomes a job warning, a line starting "Error:" a job error.
    /// </summary>
    public static class FrTopologySolver
    {
        /// <summary>
        /// The solver version names its install folder; the spec files carry FILE_VERSION.
        /// </summary>
        public const string VERSION = "1.0";
        public const string FILE_VERSION = "1.0";
        /// <summary>
        /// The recipe template and the optimizer sit beside the logger template and the mesher.
        /// </summary>
        public static string RECIPE_TEMPLATE = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Frustum\\solver\\" + VERSION + "\\recipe\\templ.rec.json";
        public static string OPTIMIZER_COMMAND = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Frustum\solver\" + VERSION + @"\optimizer\optimizer.exe";

        /// <summary>
        /// Throws naming every part of the solver that is not installed where the paths point.
        /// </summary>
        public static void Initialize()
        {
            List<string> missing = new List<string>();
            foreach (string path in new string[] { OPTIMIZER_COMMAND, FrOptimizationResult.MESHER_COMMAND, FrJob.LOGGER_TEMPLATE, RECIPE_TEMPLATE })
            {
                if (!File.Exists(path))
                    missing.Add(path);
            }
            if (missing.Count > 0)
                throw new FileNotFoundException("Solver " + VERSION + " is not installed, missing: " + string.Join(", ", missing));
        }

        /// <summary>
        /// Runs the optimizer, then meshes its result and waits for the mesher. A failure is added
        /// to the job's errors, sets eERROR and is thrown.
        /// </summary>
        public static FrOptimizationResult executeJob(FrJob job, FrOptimizationResult.Options options)
        {
            try
            {
                runOptimizer(job, FrJob.LOG_CONFIG_OPTIMIZER, string.Empty);
                job.status = FrJob.FrJobStatus.eSOLVERDONE;
                FrOptimizationResult result = new FrOptimizationResult(job);
                result.process(options, job);
                job.status = FrJob.FrJobStatus.eMESHING;
                while (job.meshersRunning())
                    Thread.Sleep(100);
                if (job.meshProcess != null && job.meshProcess.ExitCode != 0)
                    throw new Exception(Format(FrOptimizationResult.MESHER_COMMAND, job.meshProcess.StartInfo.Arguments) + " exited with code " + job.meshProcess.ExitCode);
                job.status = FrJob.FrJobStatus.eALLDONE;
                return result;
            }
            catch (Exception exc)
            {
                job.addError(exc.Message);
                job.status = FrJob.FrJobStatus.eERROR;
                throw;
            }
        }

        /// <summary>
        /// Runs the optimizer in information mode and returns what its info log holds.
        /// </summary>
        public static Dictionary<int, Dictionary<string, double>> executeInfoJob(FrJob job)
        {
            try
            {
                runOptimizer(job, FrJob.LOG_CONFIG_INFO, " -info");
            }
            catch (Exception exc)
            {
                job.addError(exc.Message);
                job.status = FrJob.FrJobStatus.eERROR;
                throw;
            }
            return FrSerializer.DeSerializeInfoLog(File.ReadAllText(job.OUTPUT_FOLDER + FrJob.DEFAULT_INFO_LOGFILE));
        }

        /// <summary>
        /// The command line as shown in errors.
        /// </summary>
        public static string Format(string command, string args)
        {
            return "\"" + command + "\"" + args;
        }

        private static void runOptimizer(FrJob job, string logConfig, string mode)
        {
            // The output folder goes without its last backslash, which would escape the closing quote.
            string args = " -s \"" + job.INPUT_JSON_FILE + "\" -r \"" + job.INPUT_RECIPE_FILE + "\" -lc \"" + job.INPUT_FOLDER + logConfig + "\" -o \"" + job.OUTPUT_FOLDER.TrimEnd('\\') + "\"" + mode;
            Process p = job.createSolverProcess();
            p.StartInfo.FileName = OPTIMIZER_COMMAND;
            p.StartInfo.Arguments = args;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            try
            {
                p.Start();
            }
            catch (Exception exc)
            {
                throw new Exception("OS error while executing " + Format(OPTIMIZER_COMMAND, args) + ": " + exc.Message, exc);
            }
            string line;
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                if (line.StartsWith("Warning:") || line.Contains("Estimated final mass"))
                    job.addWarning(line);
                else if (line.StartsWith("Error:"))
                    job.addError(line);
            }
            p.WaitForExit();
            if (p.ExitCode != 0)
                throw new Exception(Format(OPTIMIZER_COMMAND, args) + " exited with code " + p.ExitCode);
        }
    }
}
