/*
 * Serializes a hole feature into a dictionary of type "bar" with an external-interface density
 * setting. Lengths are given in millimetres, and the rotation is converted from Euler angles to an
 * axis and an angle in degrees.
 */
using System;

using LannoLix.Core.Utils;
using System.Collections.Specialized;

namespace LannoLix.Core.Data.Features {
	public class FrHoleProperty : FrFeatureProperty
	{
		public double holeDiameter;
		public double depth;
		public bool capped;
		public double encapsulateThick;
		public FrHoleProperty()
		{
			eType = FrFeature.FeatureType.eHOLE;
		}

		public override HybridDictionary ToDictionary(Units units)
		{
			HybridDictionary dict = new HybridDictionary();
			FrVector axis = new FrVector(0, 0, 0);
			double angle = 0;
			// Rotation components are passed in y, z, x order; the axis is written as it comes
			// back, with no unit conversion or rounding.
			FrMath.Euler2AxisAngle(rotation.y, rotation.z, rotation.x, ref axis.x, ref axis.y, ref axis.z, ref angle);
			dict.Add("type", "bar");
			dict.Add("densityConfig", "externalInterface");
			// Inches are multiplied by 25.4 and the result is rounded to 12 significant digits, so
			// 2 in becomes 50.8.
			double x = FrMath.RoundSignificant(units == Units.INCHES ? position.x * 25.4 : position.x, 12);
			double y = FrMath.RoundSignificant(units == Units.INCHES ? position.y * 25.4 : position.y, 12);
			double z = FrMath.RoundSignificant(units == Units.INCHES ? position.z * 25.4 : position.z, 12);
			dict.Add("position", new double[] { x, y, z });
			dict.Add("diameter", FrMath.RoundSignificant(units == Units.INCHES ? holeDiameter * 25.4 : holeDiameter, 12));
			dict.Add("length", FrMath.RoundSignificant(units == Units.INCHES ? depth * 25.4 : depth, 12));
			dict.Add("offsetDistance", FrMath.RoundSignificant(units == Units.INCHES ? offsetDistance * 25.4 : offsetDistance, 12));
			// Converts radians to degrees, so pi/2 becomes 90.
			dict.Add("rotationAngle", FrMath.RoundSignificant(angle * (180 / Math.PI), 12));
			dict.Add("rotationAxis", new double[] { axis.x, axis.y, axis.z });
			
			// An auto falloff writes the string "auto" as the blending value; otherwise the
			// falloff scale is converted to millimetres like the other lengths.
			if (falloff.bAuto) {
				dict.Add("blending", new MapPair<string, string>(falloff.profile,"auto"));
			} else {
				dict.Add("blending", new MapPair<string, double>(falloff.profile, FrMath.RoundSignificant(units == Units.INCHES ? falloff.scale * 25.4 : falloff.scale, 12)));
			}

			return dict;
		}
	}
}
