/*
 * Declares three operations: a feature node from a name and component, a ref feature update, and
 * app synchronization.
 */
using LannoLix.Core.Data;
using LannoLix.Core.Data.Features;

namespace LannoLix.Core.Application
{
    public interface IFrObjectMapper
    {
        FrFeatureNode CreateFeature(string name, object component);
        void UpdateFeature(ref FrFeature feature);
        void Synchronize(FrApp app, object parts);
    }
}
