using System;
using System.Collections.Generic;
using System.Globalization;
using LannoLix.Core.Data;

namespace LannoLix.Core.Utils
{
	/// <summary>
	/// Rounding, table interpolation and rotation conversions. The Euler angles hold the rotation
	/// about each axis (x: bank, y: heading, z: attitude), applied as R = Ry(heading) Rz(attitude)
	/// Rx(bank), so Matrix2Euler and Euler2AxisAngle describe the same rotation.
	/// </summary>
	public static class FrMath
	{
		/// <summary>
		/// Rounds to the given number of significant digits: 0.1 + 0.2 gives 0.3 with 12 digits.
		/// </summary>
		public static double RoundSignificant(this double value, int digits = 12)
		{
			if (value == 0 || double.IsNaN(value) || double.IsInfinity(value))
			{
				return value;
			}
			return double.Parse(value.ToString("G" + digits, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Linear interpolation of ys over the ascending xs at x; outside the table the end value
		/// is kept.
		/// </summary>
		public static double Interpolate(List<double> xs, List<double> ys, double x)
		{
			if (x <= xs[0])
			{
				return ys[0];
			}
			for (int i = 1; i < xs.Count; i++)
			{
				if (x <= xs[i])
				{
					double t = (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
					return ys[i - 1] + t * (ys[i] - ys[i - 1]);
				}
			}
			return ys[ys.Count - 1];
		}

		/// <summary>
		/// Euler angles of the frame whose axes (columns) are X = (m00, m10, m20),
		/// Y = (m01, m11, m21) and Z = (m02, m12, m22).
		/// </summary>
		public static FrVector Matrix2Euler(double m00, double m10, double m20, double m01, double m11, double m21, double m02, double m12, double m22)
		{
			double heading, attitude, bank;
			if (m10 > 0.999999)
			{
				heading = Math.Atan2(m02, m22);
				attitude = Math.PI / 2;
				bank = 0;
			}
			else if (m10 < -0.999999)
			{
				heading = Math.Atan2(m02, m22);
				attitude = -Math.PI / 2;
				bank = 0;
			}
			else
			{
				heading = Math.Atan2(-m20, m00);
				attitude = Math.Asin(m10);
				bank = Math.Atan2(-m12, m11);
			}
			return new FrVector(bank, heading, attitude);
		}

		/// <summary>
		/// Axis (unit) and angle (radians) of the rotation given by heading, attitude and bank.
		/// No rotation gives the X axis and angle 0.
		/// </summary>
		public static void Euler2AxisAngle(double heading, double attitude, double bank, ref double x, ref double y, ref double z, ref double angle)
		{
			double ch = Math.Cos(heading), sh = Math.Sin(heading);
			double ca = Math.Cos(attitude), sa = Math.Sin(attitude);
			double cb = Math.Cos(bank), sb = Math.Sin(bank);

			double m00 = ch * ca, m01 = sh * sb - ch * sa * cb, m02 = ch * sa * sb + sh * cb;
			double m10 = sa, m11 = ca * cb, m12 = -ca * sb;
			double m20 = -sh * ca, m21 = sh * sa * cb + ch * sb, m22 = ch * cb - sh * sa * sb;

			double cosAngle = Math.Max(-1.0, Math.Min(1.0, (m00 + m11 + m22 - 1) / 2));
			angle = Math.Acos(cosAngle);
			double ax = m21 - m12, ay = m02 - m20, az = m10 - m01;
			double len = Math.Sqrt(ax * ax + ay * ay + az * az);
			if (len > 1e-9)
			{
				x = ax / len;
				y = ay / len;
				z = az / len;
			}
			else if (cosAngle > 0)
			{
				x = 1;
				y = 0;
				z = 0;
			}
			else
			{
				// A half turn: the axis comes from the diagonal, its signs from the symmetric part.
				x = Math.Sqrt(Math.Max(0, (m00 + 1) / 2));
				y = Math.Sqrt(Math.Max(0, (m11 + 1) / 2));
				z = Math.Sqrt(Math.Max(0, (m22 + 1) / 2));
				if (x > 1e-9)
				{
					y = Math.Sign(m01 + m10) * y;
					z = Math.Sign(m02 + m20) * z;
				}
				else if (y > 1e-9)
				{
					z = Math.Sign(m12 + m21) * z;
				}
			}
		}
	}
}
