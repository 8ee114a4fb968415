/*
 * Converts a ball feature into its export dictionary, with diameter, position, offset distance and
 * blending. When units is INCHES each length is multiplied by 25.4 to give millimetres before
 * rounding, e.g. a 2 in diameter becomes 50.8.
 */
using LannoLix.Core.Utils;
using System.Collections.Specialized;

namespace LannoLix.Core.Data.Features
{
    public class FrBallProperty : FrFeatureProperty
    {

        public double diameter;

        public FrBallProperty()
        {
            eType = FrFeature.FeatureType.eBALL;

        }

        public override HybridDictionary ToDictionary(Units units)
        {
            var dict = new HybridDictionary();
            dict.Add("type", "ball");
            dict.Add("densityConfig", getDensityType());
            dict.Add("diameter", FrMath.RoundSignificant(units == Units.INCHES ? diameter * 25.4 : diameter));
            double posX = FrMath.RoundSignificant(units == Units.INCHES ? position.x * 25.4 : position.x);
            double posY = FrMath.RoundSignificant(units == Units.INCHES ? position.y * 25.4 : position.y);
            double posZ = FrMath.RoundSignificant(units == Units.INCHES ? position.z * 25.4 : position.z);
            dict.Add("position", new double[] { posX, posY, posZ });
            dict.Add("offsetDistance", FrMath.RoundSignificant(units == Units.INCHES ? offsetDistance * 25.4 : offsetDistance));

            // Auto blending writes the profile paired with the text "auto" and drops scale;
            // otherwise scale is converted and rounded like the other lengths.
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
