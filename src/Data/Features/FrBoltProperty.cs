/*
 * Converts a bolt feature into its export dictionary. It writes position, hole, head and thickness
 * sizes, each multiplied by 25.4 when units is INCHES, plus an axis-angle rotation and blending.
 * Unlike ball, bar and box it writes no densityConfig or offsetDistance.
 */
using LannoLix.Core.Utils;
using System;
using System.Collections.Specialized;

namespace LannoLix.Core.Data.Features
{
    public class FrBoltProperty : FrFeatureProperty
    {
        public double holeDiameter;
        public double headDiameter;
        public double thickness;
        public double headClearance;
        public double counterSinkAngle;
        public double collarDiameter;

        public bool bCounterSunk;

        public FrBoltProperty()
        {
            eType = FrFeature.FeatureType.eBOLT;

        }

        public override HybridDictionary ToDictionary(Units units)
        {
            var dict = new HybridDictionary();
            
            FrVector rotAxis = new FrVector(0, 0, 0);
            double rotAngle = 0;
            // Same conversion as the other shaped features: Euler angles go in y, z, x order and
            // the angle comes back in radians.
            FrMath.Euler2AxisAngle(rotation.y, rotation.z, rotation.x, ref rotAxis.x, ref rotAxis.y, ref rotAxis.z, ref rotAngle);

            dict.Add("type", "bolt");
            double posX = FrMath.RoundSignificant(units == Units.INCHES ? position.x * 25.4 : position.x);
            double posY = FrMath.RoundSignificant(units == Units.INCHES ? position.y * 25.4 : position.y);
            double posZ = FrMath.RoundSignificant(units == Units.INCHES ? position.z * 25.4 : position.z);
            dict.Add("position", new double[] { posX, posY, posZ });
            dict.Add("holeDiameter", FrMath.RoundSignificant(units == Units.INCHES ? holeDiameter * 25.4 : holeDiameter));
            dict.Add("thickness", FrMath.RoundSignificant(units == Units.INCHES ? thickness * 25.4 : thickness));
            dict.Add("headDiameter", FrMath.RoundSignificant(units == Units.INCHES ? headDiameter * 25.4 : headDiameter));
            dict.Add("headClearance", FrMath.RoundSignificant(units == Units.INCHES ? headClearance * 25.4 : headClearance));
            // Radians to degrees, e.g. π gives 180.
            dict.Add("rotationAngle", FrMath.RoundSignificant(rotAngle * 180 / Math.PI));
            dict.Add("rotationAxis", new double[] { rotAxis.x, rotAxis.y, rotAxis.z });
            // The countersink keys appear only for countersunk bolts. The angle is rounded but not
            // scaled by 25.4, while collarDiameter is scaled, e.g. 0.5 in becomes 12.7.
            if (bCounterSunk)
            {
                dict.Add("countersinkAngle", FrMath.RoundSignificant(counterSinkAngle));
                dict.Add("collarDiameter", FrMath.RoundSignificant(units == Units.INCHES ? collarDiameter * 25.4 : collarDiameter));
            }

            // Auto blending pairs the profile with "auto"; otherwise the scale is converted like a
            // length.
            if (falloff.bAuto)
            {
                dict.Add("blending", new MapPair<string, string>(falloff.profile, "auto"));
            }
            else
            {
                dict.Add("blending", new MapPair<string, double>(falloff.profile, FrMath.RoundSignificant(units == Units.INCHES ? falloff.scale * 25.4 : falloff.scale)));
            }

            return dict;
        }
    }
}
