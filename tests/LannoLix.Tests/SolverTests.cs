/*
 * Tests the topology-solver path. WedgeJob builds a job folder holding logger configs, a recipe,
 * an input JSON and, optionally, a binary STL wedge. The tests run preprocess and process on that
 * job and check the result files and the job's status and errors. Other tests parse info-log text
 * directly and check that the iteration-folder watcher stops adding folders once stopped. The
 * failing-solver test uses the same job as the others, minus the STL.
 */
using System;
using System.IO;
using System.Threading;
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using Xunit;

namespace LannoLix.Tests
{
    /// <summary>
    /// The solver jobs run against the stand-in solver that stubs/solver/install.sh installs.
    /// </summary>
    public class SolverTests
    {
        /// <summary>
        /// A job whose input is a wedge (right triangle 40 x 30 extruded 10 mm, 6000 mm3) loaded
        /// with 500 N; the wedge's STL is left out when bMesh is false.
        /// </summary>
        private static FrJob WedgeJob(bool bMesh)
        {
            // Each job gets its own GUID-named temp folder, so no two tests share input or output
            // files.
            FrJob job = new FrJob(Path.Combine(Path.GetTempPath(), "lannolix-" + Guid.NewGuid().ToString("N")) + "\\");
            FrSerializer serializer = new FrSerializer(null);
            serializer.ExportLoggerConfigs(job);
            serializer.ExportRecipeJson(job.INPUT_RECIPE_FILE, FrTopologySolver.RECIPE_TEMPLATE, 7001);
            // The JSON's meshPath names model-0.stl, which is written below only when bMesh is
            // true.
            File.WriteAllText(job.INPUT_JSON_FILE, "{\"fileVersion\": \"" + FrTopologySolver.FILE_VERSION + "\", \"material\": {\"density\": 7850, \"youngsModulus\": 2e11, \"yieldStress\": 2.5e8}, " +
                "\"optimalityCriteria\": {\"type\": \"desiredVolume\", \"volumeFraction\": 0.6}, \"shapes\": {\"type\": \"group\", \"children\": [" +
                "{\"type\": \"mesh\", \"meshPath\": \"model-0.stl\"}, {\"name\": \"load\", \"loadCases\": [{\"force\": [0, 0, -500]}]}]}}");
            if (bMesh)
            {
                // Six vertices: the triangle (0,0), (40,0), (0,30) at z=0 and again at z=10. Its
                // area of 600 times the 10 mm height gives the 6000 mm3 asserted in the preprocess
                // test.
                float[][] v = { new float[] { 0, 0, 0 }, new float[] { 40, 0, 0 }, new float[] { 0, 30, 0 }, new float[] { 0, 0, 10 }, new float[] { 40, 0, 10 }, new float[] { 0, 30, 10 } };
                // Eight triangles as index triples: one for each end cap and two for each of the
                // three rectangular sides.
                int[] tris = { 0, 2, 1, 3, 4, 5, 0, 1, 4, 0, 4, 3, 0, 3, 5, 0, 5, 2, 1, 2, 5, 1, 5, 4 };
                using (BinaryWriter w = new BinaryWriter(File.Create(job.INPUT_FOLDER + "model-0.stl")))
                {
                    // Binary STL layout: an 80-byte header, a uint32 triangle count (24 / 3 = 8),
                    // then for each triangle a 12-byte normal (zeroed here), three vertices of
                    // three floats each, and a uint16 attribute count.
                    w.Write(new byte[80]);
                    w.Write((uint)tris.Length / 3);
                    for (int i = 0; i < tris.Length; i += 3)
                    {
                        w.Write(new byte[12]);
                        for (int k = 0; k < 3; k++)
                            foreach (float x in v[tris[i + k]])
                                w.Write(x);
                        w.Write((ushort)0);
                    }
                }
            }
            return job;
        }

        [Fact]
        public void PreprocessReadsTheInfoOfTheMesh()
        {
            var info = new FrOptimizationSetup().preprocess(WedgeJob(true));

            // The third argument is the precision, so the volume must match to 6 decimal places.
            Assert.Equal(6000, info[0]["designSpaceVolumeMm3"], 6);
            Assert.Equal(50, info[0]["minimumOccupiedDesignSpacePercent"], 6);
            Assert.InRange(info[0]["minimumVolumeFraction"], 0.01, 1);
            Assert.True(info[FrSerializer.GLOBAL_INFO]["idealMinimumFeatureThickVoxels"] >= 2);
        }

        [Fact]
        public void ProcessOptimizesAndMeshes()
        {
            FrJob job = WedgeJob(true);

            FrOptimizationResult result = new FrOptimizationSetup().process(job);

            Assert.Equal(FrJob.FrJobStatus.eALLDONE, job.status);
            Assert.True(File.Exists(result.meshPath) && File.Exists(result.feaMaxDispPath) && File.Exists(result.feaMaxStressPath));
            Assert.True(result.displacementUpper > 0 && result.stressUpper > 0);
            Assert.StartsWith("Estimated final mass", result.getEstimatedFinalMass());
            Assert.NotEmpty(job.getIterations());
        }

        [Fact]
        public void FailingSolverReportsToJobAndCaller()
        {
            FrJob job = WedgeJob(false);

            // Assert.Throws passes only when the exception is exactly Exception, not a subclass.
            Exception error = Assert.Throws<Exception>(() => new FrOptimizationSetup().process(job));

            Assert.Contains(FrTopologySolver.OPTIMIZER_COMMAND, error.Message);
            Assert.Equal(FrJob.FrJobStatus.eERROR, job.status);
            Assert.Contains(job.getErrors(), e => e.StartsWith("Error:"));
            // The message thrown to the caller must also appear word for word among the job's
            // errors.
            Assert.Contains(error.Message, job.getErrors());
        }

        [Fact]
        public void InfoLogKeysGoToTheirBodiesAndTooFewAreIgnored()
        {
            // Keys with a "(n)" suffix go to body n and bare keys go to GLOBAL_INFO. When a key
            // repeats, the later value wins, so 1e3 then 2.5e3 reads back as 2500.
            var info = FrSerializer.DeSerializeInfoLog("idealMinimumFeatureThickVoxels,3\nminimumVolumeFraction(1),0.25\ndesignSpaceVolumeMm3(1),1e3\ndesignSpaceVolumeMm3(1),2.5e3\n");
            // With only two lines, both for body 0, the result holds nothing but an empty
            // GLOBAL_INFO entry, so those lines are dropped.
            var few = FrSerializer.DeSerializeInfoLog("minimumVolumeFraction(0),0.2\ndesignSpaceVolumeMm3(0),10\n");

            Assert.Equal(3, info[FrSerializer.GLOBAL_INFO]["idealMinimumFeatureThickVoxels"]);
            Assert.Equal(0.25, info[1]["minimumVolumeFraction"]);
            Assert.Equal(2500, info[1]["designSpaceVolumeMm3"]);
            Assert.Empty(few[FrSerializer.GLOBAL_INFO]);
            Assert.Single(few);
        }

        [Fact]
        public void WatcherAddsIterationFoldersUntilStopped()
        {
            FrJob job = new FrJob(Path.Combine(Path.GetTempPath(), "lannolix-" + Guid.NewGuid().ToString("N")) + "\\");

            Directory.CreateDirectory(job.ITERATIONS_FOLDER + "step0-0");
            // Polls for up to 50 × 100 ms = 5 s until the watcher has picked up step0-0.
            for (int i = 0; i < 50 && job.getIterations().Count == 0; i++)
                Thread.Sleep(100);
            job.watcher.stopFileWatcher();
            // This folder is created after stopFileWatcher. The 500 ms wait gives a still-running
            // watcher time to add it, so a single iteration shows the watcher stopped.
            Directory.CreateDirectory(job.ITERATIONS_FOLDER + "step0-1");
            Thread.Sleep(500);

            Assert.EndsWith("step0-0", Assert.Single(job.getIterations()));
        }
    }
}
