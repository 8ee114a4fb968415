/*
 * Holds a plane's direction vector, which is null until assigned.
 */
using NXOpen;

namespace LannoLix.Core.Data
{
	public class FrPlane
	{


		public FrVector direction;

		public FrPlane()
		{
		}
	}
}
