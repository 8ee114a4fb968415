/*
 * Converts a bar feature into its export dictionary. Diameter, length, position and offset
 * distance are rounded and multiplied by 25.4 when units is INCHES. The dictionary also holds an
 * axis-angle rotation and the blending entry.
 */
using LannoLix.Core.Utils;
using System;
using System.Collections.Specialized;

namespace LannoLix.Core.Data.Features
{
    public class FrBarProperty : FrFeatureProperty
    {

        public double diameter;
        public double length;

        public FrBarProperty() 
        { 
            eType = FrFeature.FeatureType.eBAR; 

        }

        public override HybridDictionary ToDictionary(Units units)
        {
            var dict = new HybridDictionary();
            // calculate the rotation axis 
            FrVector rotAxis = new FrVector(0, 0, 0);
            double rotAngle = 0;
            // Euler angles are passed in y, z, x order; the axis comes back through the ref fields
            // of rotAxis and the angle through rotAngle.
            FrMath.Euler2AxisAngle(rotation.y, rotation.z, rotation.x, ref rotAxis.x, ref rotAxis.y, ref rotAxis.z, ref rotAngle);

            dict.Add("type", "bar");
            dict.Add("densityConfig", getDensityType());
            dict.Add("diameter", FrMath.RoundSignificant(units == Units.INCHES ? diameter * 25.4 : diameter));
            dict.Add("length", FrMath.RoundSignificant(units == Units.INCHES ? length * 25.4 : length));
            double posX = FrMath.RoundSignificant(units == Units.INCHES ? position.x * 25.4 : position.x);
            double posY = FrMath.RoundSignificant(units == Units.INCHES ? position.y * 25.4 : position.y);
            double posZ = FrMath.RoundSignificant(units == Units.INCHES ? position.z * 25.4 : position.z);
            dict.Add("position", new double[] { posX, posY, posZ });
            // Converts the angle from radians to degrees, e.g. π/2 gives 90; the axis on the next
            // line is written neither rounded nor unit-converted.
            dict.Add("rotationAngle", FrMath.RoundSignificant(rotAngle * 180 / Math.PI));
            dict.Add("rotationAxis", new double[] { rotAxis.x, rotAxis.y, rotAxis.z });
            dict.Add("offsetDistance", FrMath.RoundSignificant(units == Units.INCHES ? offsetDistance * 25.4 : offsetDistance));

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
