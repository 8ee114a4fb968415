/*
 * Declares what a CAD host provides: STL export with two tolerances returning an int, STL import,
 * a feature list for an app, and the model's units.
 */
using LannoLix.Core.Data;
using LannoLix.Core.Data.Features;
using System;
using System.Collections.Generic;

namespace LannoLix.Core.Application
{
    public interface IFrServer
    {
        int ExportSTL(string filename, Object part, double adjcTol, double triangleTol);
        void ImportSTL(string filename);
        List<FrFeature> RefreshFeatures(FrApp app);
        FrFeatureProperty.Units GetUnits();
    }
}
