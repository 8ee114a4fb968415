/*
 * Finds the newest solution file in a job's output folder, starts an external mesher on it, and
 * records the mesh file paths derived from the solution name along with the largest displacement
 * and stress bounds read from JSON result files. process is the entry point: it stores the job,
 * calls SaveTopOptMesh, and fills the path and maximum fields only if that call returns true. With
 * bOnlyTopology set, only the topology mesh is requested and only meshPath is filled. Only
 * eMESH_LAST_ONE leads to any work in process.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LannoLix.Core.Utils;
using LannoLix.Core.Data;
using System.Diagnostics;
using System.Windows.Forms;
using NXOpen;
using System.IO;

namespace LannoLix.Core.Application
{
	public class FrOptimizationResult
	{

		/// <summary>
		/// All three locations sit under the user's roaming application-data folder and include
		/// FrTopologySolver.VERSION, so each solver version has its own mesher directory.
		/// </summary>
		public static string MESHER_COMMAND = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Frustum\solver\" + FrTopologySolver.VERSION + @"\mesher\mesher.exe";
		public static string MESHER_WORK_DIR = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Frustum\solver\" + FrTopologySolver.VERSION + @"\mesher";
		public static string MESHCONV_COMMAND = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Frustum\solver\" + FrTopologySolver.VERSION + @"\mesher\meshconv.exe";

		public static string FRUSTUM_MASS_ID	= "Mass";
		public static string FRUSTUM_VOLUME_ID	= "Volume";
		public static string FRUSTUM_STRESS_ID	= "Max Stress";
		public static string FRUSTUM_DISP_ID	= "Max Displacement";
		public static string FRUSTUM_MAX_FND_FREQ = "Max Fundamental Freq";
		public static string FRUSTUM_FREQ_MODES = "Modal Frequencies (Hz)";

		public static string FR_TOPOPT_RESULT = "TO";
		public static string FR_DISPLA_RESULT = "TO_DISP";
		public static string FR_STRESS_RESULT = "TO_STRESS";


		public string meshPath = String.Empty;
		public string feaMaxDispPath = String.Empty;
		public string feaMaxStressPath = String.Empty ;
		public string feaMaxStrainPath = String.Empty;
		public string iterationInfo = String.Empty;
		public string maxDispID = String.Empty;
		public string maxStressID = String.Empty;
		public string maxStrainID = String.Empty;
		public string topoID = String.Empty;
		public List<string> dsList = new List<string>();
		public List<string> modalFreqs = new List<string>();
		public string fundamentalFreq = String.Empty;
		private FrJob job;
		public int currentBodyIndex;

		/// <summary>
		/// Running maxima across every results file read; starting at 0 means negative bounds never
		/// lower them, and process does not reset them between calls.
		/// </summary>
		public double displacementUpper = 0;
		public double stressUpper = 0;
		public double strainUpper = 0;
		public int resultCount = 0;

		public string getEstimatedFinalMass()
		{
			return job.getWarningValue("Estimated final mass");
		}

		public FrOptimizationResult(FrJob j)
		{
			job = j;
		}


		public enum Options
		{
			eMESH_LAST_ONE,
			eMESH_ALL
		}

		public void process(Options opt,FrJob job,bool bOnlyTopology = false)
		{
			this.job = job;

			if(opt == Options.eMESH_LAST_ONE)
			{
				// Contains matches ".aspc.aes" anywhere in the full path, and sorting by
				// descending creation time puts the newest match first.
				List<FileInfo> solutions = new DirectoryInfo(job.OUTPUT_FOLDER).GetFiles().Where(s => s.FullName.Contains(".aspc.aes")).OrderByDescending(f => f.CreationTime).ToList();
				// With no match, process returns and leaves every result field unchanged.
				if (solutions.Count < 1) return;
				string solution = solutions[0].FullName;
				string stlFile = solution + ".jt";
				if (SaveTopOptMesh(solution, stlFile,bOnlyTopology))
				{
					FileInfo fInfo = new FileInfo(solution);
					string dir = fInfo.DirectoryName;
					string filename = fInfo.Name;
					// meshPath is built from the name, not from the -o argument: for
					// model.aspc.aes the mesher is given model.aspc.aes.jt, while meshPath becomes
					// dir\model_aspc_aes.jt.
					string newfilename = filename.Replace('.', '_');
					meshPath = dir + "\\" + newfilename + ".jt";

					if (!bOnlyTopology)
					{ 
						// The _dm and _sm suffixes line up with the dm and sm keys that full mode
						// passes to the mesher with -ck.
						feaMaxDispPath = dir + "\\" + newfilename + "_dm.jt";
						feaMaxStressPath = dir + "\\" + newfilename + "_sm.jt";


						//get maximums
						List<FileInfo> list = new DirectoryInfo(job.OUTPUT_FOLDER).GetFiles().Where(s => s.FullName.Contains("-results.json")).OrderBy(f => f.CreationTime).ToList();
						// Each file must hold a "maximum" object with displacementUpper and
						// stressUpper entries, and each entry is cast to double.
						foreach (FileInfo f in list)
						{
							string content = System.IO.File.ReadAllText(f.FullName);
							
							var body = FrSerializer.DeSerializeGenericJson(content);
							var max = FrSerializer.DeSerializeGenericJson(body["maximum"].ToString());
							
							displacementUpper = Math.Max(displacementUpper, (double)max["displacementUpper"]);
							stressUpper = Math.Max(stressUpper, (double)max["stressUpper"]);
							
						}
					}

				}
			}
		}

		/// <param name="solution">Solution file path</param>
		/// <param name="stlFile">STL file that we will save results</param>
		private bool SaveTopOptMesh(string solution,string stlFile,bool bOnlyTopology = false)
		{
			// Full mode asks for the none, dm and sm outputs; topology-only mode differs only in
			// passing "-ck none".
			string args = " -o \"" + stlFile + "\" -ck none,dm,sm -os 1 -dc 1 -gs \"" + solution + "\" -l2o 0 -lc \"" + job.INPUT_FOLDER + FrJob.LOG_CONFIG_MESHER + "\"";

			if(bOnlyTopology)
				args = " -o \"" + stlFile + "\" -ck none -os 1 -dc 1 -gs \"" + solution + "\" -l2o 0 -lc \"" + job.INPUT_FOLDER + FrJob.LOG_CONFIG_MESHER + "\"";

			Process p = job.createMesherProcess();
			p.StartInfo.FileName = MESHER_COMMAND;
			p.StartInfo.Arguments = args;
			p.StartInfo.CreateNoWindow = true;
			p.StartInfo.WorkingDirectory = MESHER_WORK_DIR;
			p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;


			// Setting UseShellExecute to false starts the executable directly, and CreateNoWindow
			// only applies under that setting.
			p.StartInfo.UseShellExecute = false;
			
			try
			{
				p.Start();
			}
			catch (Exception exc)
			{
				// The message includes the formatted command line, and the original exception is
				// kept as the inner exception.
				throw new Exception("OS error while executing " + FrTopologySolver.Format(MESHER_COMMAND, args) + ": " + exc.Message, exc);
			}

			// Returns true as soon as the process has started, without waiting for it to exit.
			return true;
		}
	}
}
