/*
 * Holds the optimization settings with their defaults and passes a job to FrTopologySolver.
 * process runs the job and meshes only the newest solution, and preprocess runs an info job that
 * returns named values grouped under integer keys.
 */
using System.Collections.Generic;
using LannoLix.Core.Data;

namespace LannoLix.Core.Application
{
	public class FrOptimizationSetup
	{
		/// <summary>
		/// The values of optimizationType.
		/// </summary>
		public enum OptimizationType
		{
			MASS_REDUCTION,
			STRESS_REDUCTION,
			NATURAL_FREQUENCY_MAXIMIZATION,
			NATURAL_FREQUENCY_TUNING
		}

		/// <summary>
		/// The modal type has no displacement or stress results.
		/// </summary>
		public enum FrOptimizationType
		{
			/// <summary>
			/// Has the same integer value as NATURAL_FREQUENCY_MAXIMIZATION in OptimizationType.
			/// </summary>
			DAMPER = 2
		}

		/// <summary>
		/// Stored as an int; the default 0 matches MASS_REDUCTION by enum order.
		/// </summary>
		public int optimizationType = 0;
		public int resolution = 1;
		public double minFeatureSize = -1;
		public double approxRunTime = 15;
		public double materialSafetyFactor = 1.0;
		public string overhangDirection = "None";
		public double minMassTarget = 0.0;
		public double massReduction = 0;
		public double minModalFrequency = 0.0;
		public double massTarget = 0;
		public string meshType = "NX";

		public FrOptimizationResult process(FrJob job)
		{
			FrOptimizationResult result = FrTopologySolver.executeJob(job,FrOptimizationResult.Options.eMESH_LAST_ONE);
			return result;
		}

		public Dictionary<int, Dictionary<string, double>> preprocess(FrJob job)
		{
			return FrTopologySolver.executeInfoJob(job);
		}
	}
}
