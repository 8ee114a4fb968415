/*
 * Plain container for manufacturing constraint settings, with no behavior of its own. Settings are
 * grouped as extrusion, overhang, self-support, rotational symmetry and draft, and most groups are
 * switched on by a b-prefixed flag. Every vector, the symmetry object and the filter list start as
 * new objects, and the names start empty, so none of these fields is null by default.
 */
using System.Collections.Generic;
using LannoLix.Core.Utils;

namespace LannoLix.Core.Data
{
	public class FrManufacturingConstraints {
		public FrVector extrudeVector = new FrVector();
		public FrVector overhangNormal = new FrVector();
		public FrVector overhangPosition = new FrVector();

		public string overhangName = string.Empty;
		public string extrudeVectorName = string.Empty;

		public bool bExcludeVoids = false;
		public bool bEnableVoidFill = false;
		public double materialSpreading = -1.0;

        //Extrude
		public bool bExtrude = false;
		public FrVector buildDirection = new FrVector();

        //Overhanging
		public bool bOverhang = false;
		public double minOverhangAngle = -1.0;

        //Self Supporting
		public bool bSelfSupport = false;

        //Rotational Symmetry
		public FrRotationalSymmetry rotationalSymmetry = new FrRotationalSymmetry();

        //Draft
		public double draftAngle = 0.0;
		/// <summary>
		/// The draft type is held as free text, starting at "Auto"; nothing here checks it against
		/// a fixed set of values.
		/// </summary>
		public string draftType = "Auto";
		public string draftFaceFeatureName = string.Empty;
		public string draftFaceFeatureFilePath = string.Empty;

		public FrVector draftPartingPlaneThrough = new FrVector();
		public FrVector draftDrawDirection = new FrVector();

		public bool bEnableDraftFilter = false;

		public List<string> filterSequence = new List<string>();

	}

}
