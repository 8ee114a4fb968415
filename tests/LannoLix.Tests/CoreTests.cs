/*
 * Checks the numeric helpers (significant-digit rounding and linear interpolation over a table), a
 * rotation round trip, and a job's folder lifecycle. The rotation test builds a frame around a
 * direction, turns it into Euler angles and then into an axis and angle, and checks the result
 * with Rodrigues' formula computed here. The folder test creates a job in a unique temporary
 * folder. It then checks that clean-up depends on an environment variable and removes only the
 * job's folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using LannoLix.Core.Utils;
using Xunit;

namespace LannoLix.Tests
{
    public class CoreTests
    {
        [Fact]
        public void RoundSignificantAndInterpolateFollowTheirRules()
        {
            // 0.1 + 0.2 is 0.30000000000000004 as a double; rounding to 12 significant digits
            // drops that tail, so exact equality holds.
            Assert.Equal(0.3, (0.1 + 0.2).RoundSignificant(12));
            // 123.456 has digits 1,2,3,4,5 before the sixth digit 6, which rounds the fifth up to
            // 123.46.
            Assert.Equal(123.46, FrMath.RoundSignificant(123.456, 5));
            // Significant digits count from the first nonzero digit, and the sign is kept:
            // -0.0001234567 to six digits is -0.000123457.
            Assert.Equal(-0.000123457, FrMath.RoundSignificant(-0.0001234567, 6));
            Assert.Equal(0.0, FrMath.RoundSignificant(0.0));

            var temps = new List<double> { 20, 100, 200 };
            var values = new List<double> { 200e9, 190e9, 170e9 };
            // 60 lies halfway from 20 to 100, so the value is 200e9 + 0.5 × (190e9 − 200e9) =
            // 195e9. At 150, halfway from 100 to 200, it is 180e9.
            Assert.Equal(195e9, FrMath.Interpolate(temps, values, 60), 3);
            Assert.Equal(180e9, FrMath.Interpolate(temps, values, 150), 3);
            // At the table's end temperatures, the stored values must come back exactly, with no
            // precision argument.
            Assert.Equal(200e9, FrMath.Interpolate(temps, values, 20));
            Assert.Equal(170e9, FrMath.Interpolate(temps, values, 200));
        }

        /// <summary>
        /// The mapper turns a direction into a frame (Z x n, n x that, n) and then Euler angles; the
        /// feature properties turn those into an axis and angle. That rotation must carry Z onto n.
        /// </summary>
        [Theory]
        [InlineData(1, 0, 0)]
        [InlineData(-1, 0, 0)]
        [InlineData(0.3, -0.5, 0.81)]
        [InlineData(-0.2, 0.1, -0.97)]
        public void EulerAnglesOfAFrameRotateZOntoItsAxis(double nx, double ny, double nz)
        {
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            double[] n = { nx / len, ny / len, nz / len };
            // Z × n has zero length when n lies on the Z axis, so the inline data keep every n off
            // that axis.
            double[] c = Cross(new double[] { 0, 0, 1 }, n);
            double cl = Math.Sqrt(c[0] * c[0] + c[1] * c[1] + c[2] * c[2]);
            c = new[] { c[0] / cl, c[1] / cl, c[2] / cl };
            // n × c completes a right-handed frame whose third vector is n.
            double[] c2 = Cross(n, c);

            FrVector rot = FrMath.Matrix2Euler(c[0], c[1], c[2], c2[0], c2[1], c2[2], n[0], n[1], n[2]);
            FrVector axis = new FrVector(0, 0, 0);
            double angle = 0;
            // The angles are passed in the order y, z, x, as this round trip expects.
            FrMath.Euler2AxisAngle(rot.y, rot.z, rot.x, ref axis.x, ref axis.y, ref axis.z, ref angle);

            // Rodrigues: v cos + (k x v) sin + k (k . v)(1 - cos), with v = Z
            double[] k = { axis.x, axis.y, axis.z };
            double[] kz = Cross(k, new double[] { 0, 0, 1 });
            for (int i = 0; i < 3; i++)
            {
                double v = (i == 2 ? Math.Cos(angle) : 0) + kz[i] * Math.Sin(angle) + k[i] * k[2] * (1 - Math.Cos(angle));
                Assert.Equal(n[i], v, 9);
            }
            // The formula above assumes a unit axis, so its length is checked too.
            Assert.Equal(1.0, k[0] * k[0] + k[1] * k[1] + k[2] * k[2], 9);
        }

        private static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }

        [Fact]
        public void JobMakesItsFoldersAndCleanUpRemovesOnlyJobFolders()
        {
            // Each run gets its own GUID folder, so runs cannot collide. The part file itself is
            // never created, because only its path is used.
            string part = Path.Combine(Path.GetTempPath(), "lannolix-" + Guid.NewGuid().ToString("N"), "part.prt");
            string temp = Path.GetDirectoryName(part) + "\\FrTemp\\";
            FrJob job = new FrJob(temp);
            Assert.True(Directory.Exists(job.INPUT_FOLDER));
            Assert.True(Directory.Exists(job.ITERATIONS_FOLDER));
            // The iterations folder lies inside the output folder.
            Assert.StartsWith(job.OUTPUT_FOLDER, job.ITERATIONS_FOLDER);
            Assert.EndsWith("model.spec.json", job.INPUT_JSON_FILE);
            // A file at the temp root must survive both clean-ups.
            File.WriteAllText(temp + "keep.txt", "root file");

            // While the debug variable is set, clean-up leaves the job's folders in place.
            Environment.SetEnvironmentVariable("FRUSTUM_SOLVER_DEBUG", "1");
            FrJob.CleanUp(part);
            Assert.True(Directory.Exists(job.INPUT_FOLDER));

            Environment.SetEnvironmentVariable("FRUSTUM_SOLVER_DEBUG", null);
            FrJob.CleanUp(part);
            Assert.False(Directory.Exists(job.INPUT_FOLDER));
            Assert.True(File.Exists(temp + "keep.txt"));
            // clear() leaves the job in the all-done state.
            job.clear();
            Assert.Equal(FrJob.FrJobStatus.eALLDONE, job.status);
        }
    }
}
