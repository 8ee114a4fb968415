using LannoLix.Core.Data.Features;
using System.Collections.Generic;

namespace LannoLix.Core.Data
{
    /// <summary>
    /// The feature tree. The operation on the feature hierarchy should
    /// be mainly concentrated in this structure as much as possible.  
    /// </summary>
    public class FrFeatureList
    {
        /// <summary>
        /// nodeList keeps the display order; featureMap gives lookup by key. Both have to be
        /// updated together.
        /// </summary>
        public List<FrFeatureNode> nodeList = new List<FrFeatureNode>();
        public Dictionary<string, FrFeatureNode> featureMap = new Dictionary<string, FrFeatureNode>();

        public bool bDirty;

        /// <summary>
        /// These operations have empty bodies, so callers must edit nodeList and featureMap
        /// themselves.
        /// </summary>
        public void synchronize()
        {
   
        }
        public void add()
        {
         
        }
        public void delete()
        {

        }
        public void up()
        { }
        public void down()
        { }

        public void evaluate()
        {
            
        }
    }

    public class FrFeatureNode
    {

        public string context = string.Empty;
        public FrFeature feature;
        public bool bInOptimization;
        /// <summary>
        /// Position across all features, not only within this list.
        /// </summary>
        public int order; // global feature sequence
        public string name;

        public bool bDirty;

        private enum KeepState
        {
            In,
            Out
        }
    }
}
