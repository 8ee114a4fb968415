namespace LannoLix.Core.Application
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// This class is a representation of a Frustum job. A Frustum job may contain a solver process, mesher process, watcher, and status.
    /// This class also manages a job's directories and files.
    /// </summary>
    public class FrJob
    {
        public enum FrJobStatus
        {
            eINIT,        // The job starts in the eInit state
            eSOLVERDONE,  // When in the eSolverDone state, the job is no longer solving, but solving status is not known
            eSTARTMESHING,
            eMESHING,     // When in the eMeshing state, at least one mesher process is still running
            eALLDONE,     // When in the eAllDone state, processes and watchers are not running, but a final 'close optimization' status is not known
            eCANCELLED,   // When cancelled, nodes are set to 'cancelled' so the main Frustum app isn't left hanging around waiting for things.
            eERROR,
        }

        // These are "static" because the folders & files are static on the server
        public static string           LOGGER_TEMPLATE         = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Frustum\\solver\\" + FrTopologySolver.VERSION + "\\logger\\templ.lgc.json";
        public static string           DEFAULT_OPTIMIZER_LOGFILE = "optimizer.log";
        public static string           DEFAULT_MESHER_LOGFILE    = "mesher.log";
        public static string           DEFAULT_INFO_LOGFILE      = "info.log";
        public static string           LOG_CONFIG_OPTIMIZER      = "optimizer.lgc.json";
        public static string           LOG_CONFIG_MESHER         = "mesher.lgc.json";
        public static string           LOG_CONFIG_INFO           = "info.lgc.json";
        private static string          DEFAULT_JSON_FILE       = "model.spec.json";
        private static string          DEFAULT_RECIPE_FILE     = "job.rec.json";                           
        public static string           DEFAULT_INFO_FILE       = "info.json";                           
        private static string          INPUT                   = "input\\";
        private static string          OUTPUT                  = "output\\";
        private static string          ITERATIONS              = "iterations\\";
        private static string          DATA_FOLDER             = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Frustum\\jobs\\";

        public string                  JOB_ID;               // The unique job id. Used to verify requests with the server and communicate progress back to the user.
        public string                  INPUT_JSON_FILE         = string.Empty;                            
        public string                  INPUT_RECIPE_FILE       = string.Empty;                            
        public string                  INPUT_FOLDER            = string.Empty;                            
        public string                  OUTPUT_FOLDER           = string.Empty;                            
        public string                  ITERATIONS_FOLDER       = string.Empty;                            
        public string                  ERROR_MESSAGE           = string.Empty;                            
        public string                  WARN_MESSAGE            = string.Empty;                            

        private List<string>           iterations = new List<string>();
        private List<string>           warnings   = new List<string>();
        private List<string>           errors     = new List<string>();
        public FrJobWatcher            watcher;
        public FrJobStatus             status;
        public Process                 solverProcess;
        public Process                 meshProcess;

        private object                 iterLock = new object();
        private object                 warnLock = new object();
        private object                 errorLock = new object();
        private string                 JOB_FOLDER = string.Empty;

        /// <summary>
        /// creates folder structure)
        /// note: this is done in the constructor, but could be called if the directories don't exist.
        /// </summary>
        public void verifyDirectories() {
            // The first failure ends the method silently, so the folders after it are left
            // uncreated.
            try
            {
                if (!Directory.Exists(INPUT_FOLDER))
                    Directory.CreateDirectory(INPUT_FOLDER);

                if (!Directory.Exists(OUTPUT_FOLDER))
                    Directory.CreateDirectory(OUTPUT_FOLDER);

                if (!Directory.Exists(ITERATIONS_FOLDER))
                    Directory.CreateDirectory(ITERATIONS_FOLDER);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Return the first warning containing the given key, or an empty string
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string getWarningValue(string key)
        {
            string value = string.Empty;
            // This is a substring match. The first match in insertion order wins, and an empty
            // string means nothing matched. The copy is taken under the lock, as the watcher adds.
            foreach (string warn in getWarnings())
            {
                if (warn.Contains(key))
                {
                    value = warn;
                    break;
                }
            }
            return value;
        }

        /// <summary>
        /// the constructor creates a unique folder structure for storing a Frustum job's data.
        /// Example:
        ///    .\jobs\
        ///       .\b46816aef0c14108923a5e8d8cd36274\
        ///            .\input\
        ///                 .\model.spec.json
        ///            .\output\
        ///                 .\step0.x
        ///                 .\step0.json
        ///                 .\.\.\
        ///                 .\iterations\
        ///                      .\step0-0\
        ///                             .\mesh.feb
        ///                             .\testAgain.feb
        ///                      .\step0-1\
        ///                             .\mesh.feb
        ///                             .\testAgain.feb
        ///                      .\step0-2\
        ///                             .\mesh.feb
        ///                             .\testAgain.feb
        ///                      .\.\.\
        /// </summary>       
        public FrJob(string jobFolder = null) {
            if(jobFolder != null)
            {
                // DATA_FOLDER is static, so this changes the root for every later job and for
                // CleanUp, not just this one.
                DATA_FOLDER = jobFolder;
            }

            // Create the Frustum data folder if necessary
            if (!Directory.Exists(DATA_FOLDER))
                Directory.CreateDirectory(DATA_FOLDER);

            // Create the random id used to uniquely identify the job
            string path = Path.GetRandomFileName();
            // GetRandomFileName returns a random 8.3 name. Dropping the extension leaves the
            // 8-character base, which becomes both JOB_ID and the job folder name.
            JOB_ID = Path.GetFileNameWithoutExtension(path);
            // The job folder is built by plain concatenation, so a jobFolder passed to the
            // constructor must end with a backslash. A folder that already has this name is
            // reused, not replaced.
            JOB_FOLDER = DATA_FOLDER + JOB_ID + "\\";

            // Create the job folder if necessary
            if (!Directory.Exists(JOB_FOLDER))
                Directory.CreateDirectory(JOB_FOLDER);
            

            // Create the job input folder if necessary
            INPUT_FOLDER = JOB_FOLDER + INPUT;
            if (!Directory.Exists(INPUT_FOLDER))
                Directory.CreateDirectory(INPUT_FOLDER);

            // Create the output folder if necessary
            OUTPUT_FOLDER = JOB_FOLDER + OUTPUT;
            if (!Directory.Exists(OUTPUT_FOLDER))
                Directory.CreateDirectory(OUTPUT_FOLDER);
            
            // Create the iteration folder if it doesn't exists
            ITERATIONS_FOLDER = OUTPUT_FOLDER + ITERATIONS;
            if (!Directory.Exists(ITERATIONS_FOLDER))
                Directory.CreateDirectory(ITERATIONS_FOLDER);

            INPUT_JSON_FILE = INPUT_FOLDER + DEFAULT_JSON_FILE;
            INPUT_RECIPE_FILE = INPUT_FOLDER + DEFAULT_RECIPE_FILE;

            watcher = new FrJobWatcher(this);
        }

        /// <summary>
        /// Return a list of the current iteration folders
        /// </summary>
        /// <returns></returns>
        public List<string> getIterations() {
            List<string> temp = new List<string>();
            lock (iterLock)
            {
                // Callers get a copy, so they can iterate it while other threads keep adding.
                temp = new List<string>(iterations);
            }
            return temp;
        }

        /// <summary>
        /// Return a list of the current warnings
        /// </summary>
        /// <returns></returns>
        public List<string> getWarnings()
        {
            List<string> temp = new List<string>();
            lock (warnLock)
            {
                temp = new List<string>(warnings);
            }
            return temp;
        }

        /// <summary>
        /// Return a list of the current errors
        /// </summary>
        /// <returns></returns>
        public List<string> getErrors()
        {
            List<string> temp = new List<string>();
            lock (errorLock)
            {
                temp = new List<string>(errors);
            }
            return temp;
        }

        /// <summary>
        /// Add a new iteration folder to the interation folder list
        /// </summary>
        /// <param name="iter"></param>
        public void addIteration(string iter)
        {
            lock (iterLock)
            {
                iterations.Add(iter);
            }
        }

        /// <summary>
        /// Add a warning string to the warning list
        /// </summary>
        /// <param name="warn"></param>
        public void addWarning(string warn)
        {
            lock (warnLock)
            {
                warnings.Add(warn);
            }
        }

        /// <summary>
        /// Add an error message to the error string list.
        /// </summary>
        /// <param name="err"></param>
        public void addError(string err)
        {
            lock (errorLock)
            {
                errors.Add(err);
            }
        }

        /// <summary>
        /// Kill the Frustum solver process
        /// </summary>
        /// <returns></returns>
        public bool killSolver() {
            // The watcher is stopped even when there is no solver process to kill.
            watcher.stopFileWatcher();
            // Kill the solver (watcher)
            if (solverProcess != null)
            {
                // Kill throws if the process has already exited or was never started. In that case
                // the field keeps its reference and the method does not return.
                solverProcess.Kill();
                solverProcess = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Kill the Frustum Mesher process
        /// </summary>
        /// <returns></returns>
        public bool killMesher() {
            // Kill the mesher
            if (meshProcess != null)
            {
                meshProcess.Kill();
                meshProcess = null;
                return true;
            }
            return false;
        }

        public void killAll()
        {
            // Each kill is tried on its own, so a solver that has already exited still lets the
            // mesher be killed. Both exceptions are swallowed.
            try
            {
                killSolver();
            } catch (Exception) {}
            try
            {
                killMesher();
            } catch (Exception) {}
        }

        /// <summary>
        /// Create a solver process for a Frustum job if one does not already exists
        /// </summary>
        /// <returns></returns>
        public Process createSolverProcess()
        {
            // This returns the existing instance if there is one. A fresh Process is made only
            // after killSolver or clear has set the field to null.
            if( solverProcess == null)
            {
                solverProcess = new Process();
            }
            return (solverProcess);
        }

        public Process createMesherProcess()
        {
            if (meshProcess == null)
            {
                meshProcess = new Process();
            }
            return (meshProcess);
        }

        public bool meshersRunning() {
            bool meshRunning = false;

            if (meshProcess != null)
            {
                // HasExited throws for a Process created here but never started, so call this only
                // after Start.
                if (meshProcess.HasExited)
                {
                    meshRunning = false;
                }
                else
                {
                    meshRunning = true;
                }
            }

            return meshRunning;
        }

        public bool solverRunning() {
            bool solverRunning = false;

            if (solverProcess != null)
            {
                if (solverProcess.HasExited) {
                    solverRunning = false;
                }
                else
                {
                    solverRunning = true;
                }
            }

            return solverRunning;
        }
        
        /// <summary>
        /// Set the job status to eALLDONE and stop watching the job folder for new iteration folders
        /// </summary>
        public void clear() {
            // A cancelled job keeps eCANCELLED so the cancelled state is not overwritten by
            // eALLDONE.
            if (status != FrJobStatus.eCANCELLED)
            {
                status = FrJobStatus.eALLDONE;
            }

            if (watcher != null) {
                watcher.stopFileWatcher();
            }
            watcher = null;

            // The references are dropped without killing anything, so processes still running keep
            // running.
            solverProcess = null;
            meshProcess = null;
        }
        
        /// <summary>
        /// Clear all the temp directories
        /// </summary>
        /// <param name="documentPath"></param>
        public static void CleanUp(string documentPath = null)
        {

            try
            {

                // When FRUSTUM_SOLVER_DEBUG is "1", nothing is deleted, so job folders stay
                // available for inspection.
                if (Environment.GetEnvironmentVariable("FRUSTUM_SOLVER_DEBUG") != "1")
                {
                    string mainTempPath = DATA_FOLDER;

                    // The count includes this process. At most 1 means no other instance is
                    // running whose job folders could be deleted.
                    int runningInstances = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length;

                    if (runningInstances <= 1)
                    {

                        // A blank or whitespace-only path is ignored. Otherwise the FrTemp folder
                        // beside the document is cleaned, e.g. "C:\work\part.x" gives
                        // "C:\work\FrTemp".
                        if (documentPath != null && !documentPath.Trim().Equals(string.Empty))
                        {
                            mainTempPath = Path.GetDirectoryName(documentPath) + "\\FrTemp";
                        }

                        if (!mainTempPath.Equals(string.Empty))
                        {
                            DirectoryInfo dir = new DirectoryInfo(mainTempPath);

                            // Only subfolders are deleted. Files directly in the root stay. A
                            // missing root, or any failed delete, ends the loop and is swallowed,
                            // so the remaining folders are kept.
                            foreach (var fi in dir.GetDirectories())
                            {
                                DeleteDirectory(fi.FullName, true);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Delete the specified directory
        /// </summary>
        /// <param name="directoryName"></param>
        /// <param name="checkDirectiryExist"></param>
        public static void DeleteDirectory(string directoryName, bool checkDirectiryExist)
        {
            if (Directory.Exists(directoryName))
            {

                Directory.Delete(directoryName, true);
                return;
            }

            // When the directory is absent, the call throws only if the flag is true. Otherwise it
            // does nothing.
            if (checkDirectiryExist)
            {
                throw new SystemException("Directory you want to delete is not exist");
            }
        }
    }
}
