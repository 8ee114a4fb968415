/*
 * Implements IFrServer with fixed results: ExportSTL returns -1 without writing anything,
 * ImportSTL does nothing, RefreshFeatures returns a new empty list and GetUnits always reports
 * millimetres.
 */
using LannoLix.Core.Data;
using LannoLix.Core.Data.Features;
using LannoLix.Core.Utils;
using NXOpen;
using System.Collections.Generic;

namespace LannoLix.Core.Application
{
    public class Server : IFrServer
    {
        public int ExportSTL(string filename, object part, double adjcTol, double triangleTol)
        {
            return -1;
        }

        public void ImportSTL(string filename)
        {
        }

        public List<FrFeature> RefreshFeatures(FrApp app)
        {
            return new List<FrFeature>();
        }

        public FrFeatureProperty.Units GetUnits()
        {
            return FrFeatureProperty.Units.MM;
        }
    }
}
