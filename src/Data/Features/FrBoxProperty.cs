/*
 * Converts a box feature into its export dictionary. Size and position are written as
 * three-element arrays, followed by offset distance and blending, each length multiplied by 25.4
 * when units is INCHES. The rotation comes last, as an axis and an angle in degrees.
 */
using LannoLix.Core.Utils;
using System;
using System.Collections.Specialized;

namespace LannoLix.Core.Data.Features
{
    public class FrBoxProperty : FrFeatureProperty
    {
        public FrVector size;

        public FrBoxProperty()
        {
            eType = FrFeature.FeatureType.eBOX;
        }

        public override HybridDictionary ToDictionary(Units units)
        {
            var dict = new HybridDictionary();
            // calculate the rotation axis 
            FrVector rotAxis = new FrVector(0, 0, 0);
            double rotAngle = 0;
            FrMath.Euler2AxisAngle(rotation.y, rotation.z, rotation.x, ref rotAxis.x, ref rotAxis.y, ref rotAxis.z, ref rotAngle);
            dict.Add("type", "box");
            dict.Add("densityConfig", getDensityType());
            // For example, a 1 × 2 × 3 in box gives [25.4, 50.8, 76.2] before rounding.
            double sizeX = FrMath.RoundSignificant(units == Units.INCHES ? size.x * 25.4 : size.x);
            double sizeY = FrMath.RoundSignificant(units == Units.INCHES ? size.y * 25.4 : size.y);
            double sizeZ = FrMath.RoundSignificant(units == Units.INCHES ? size.z * 25.4 : size.z);
            dict.Add("size", new double[] { sizeX, sizeY, sizeZ });
            double posX = FrMath.RoundSignificant(units == Units.INCHES ? position.x * 25.4 : position.x);
            double posY = FrMath.RoundSignificant(units == Units.INCHES ? position.y * 25.4 : position.y);
            double posZ = FrMath.RoundSignificant(units == Units.INCHES ? position.z * 25.4 : position.z);
            dict.Add("position", new double[] { posX, posY, posZ });
            dict.Add("offsetDistance", FrMath.RoundSignificant(units == Units.INCHES ? offsetDistance * 25.4 : offsetDistance));

            if (falloff.bAuto)
            {
                dict.Add("blending", new MapPair<string, string>(falloff.profile, "auto"));
            }
            else
            {
                dict.Add("blending", new MapPair<string, double>(falloff.profile, FrMath.RoundSignificant(units == Units.INCHES ? falloff.scale * 25.4 : falloff.scale)));
            }
            // The angle from Euler2AxisAngle is in radians, and 180/π turns e.g. π/4 into 45
            // degrees; the axis array is left unrounded.
            dict.Add("rotationAngle", FrMath.RoundSignificant(rotAngle * 180 / Math.PI));
            dict.Add("rotationAxis", new double[] { rotAxis.x, rotAxis.y, rotAxis.z });
            return dict;
        }
    }
}
