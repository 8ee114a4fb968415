namespace LannoLix.Core.Data
{
	/// <summary>
	/// A plain 3D vector; the fields are passed by ref to the FrMath converters.
	/// </summary>
	public class FrVector
	{
		public double x;
		public double y;
		public double z;

		public FrVector()
		{
		}

		public FrVector(double x, double y, double z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}
}
