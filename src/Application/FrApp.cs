/*
 * Holds all user data for one document and works in two modes chosen by isAssembly. In single-part
 * mode the accessor properties return plain fields such as designSpace, featureHierarchy and
 * loadCases. In assembly mode the same properties look up per-body dictionaries keyed by
 * design-space name, with curBody as the key. Setting DesignSpace in assembly mode adds a body
 * with empty companion entries and makes it current, and RemoveDesignSpace drops all of them and
 * clears the selection. So isAssembly must be set before bodies are added, and a body must be
 * selected before the per-body accessors are read.
 */
using LannoLix.Core.Data;
using LannoLix.Core.Data.Features;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using LannoLix.Core.Utils;
namespace LannoLix.Core.Application
{
    /// <summary>
    /// Main application container with the business logic.  
    /// The frApp is the single object required for the meta geometry API, 
    /// it should exist for the lifetime of the host application. all user data lives 
    /// inside instance of this type. 
    /// </summary>
    public class FrApp
    {

        public string sourceFile = string.Empty; // _geometrySourceFile original cad file
        public LannoLix.Core.Data.FrSerializer serializer;
        public FrDesignSpace designSpace; // the data structure to populate the widget 
        public FrFeatureList featureHierarchy;  // the data structure to hold all the features
        public List<string> loadCases;
        public FrManufacturingConstraints manufacturingConstraints;

        /// <summary>
        /// Index-to-name map; globalBodyReverseIndex is its inverse, so both need updating together
        /// for lookups in either direction to agree.
        /// </summary>
        public Dictionary<int, string> globalBodyIndex = new Dictionary<int, string>(); // translate body index to body name
        public Dictionary<string, int> globalBodyReverseIndex = new Dictionary<string, int>(); // translate body name to body index
        public Dictionary<int, double> bodyIndexVolumeMap = new Dictionary<int, double>(); // does not cover scenery body volume

        public bool isAssembly;
        public FrOptimizationResult result;

        /// <summary>
        /// Accessor properties like this one are marked JsonIgnore, so Json.NET skips them and the
        /// state is carried by the public fields behind them; the private curBody is not among
        /// those.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        [JsonIgnore]
        public FrOptimizationSetup OptimizationSetup { get 
            { 
                // Runs on every read, also in single-part mode, where it adds an entry under the
                // current key (the empty string until a body is chosen) that the single-part
                // branch does not return.
                if (!bodyOptimizationSetup.ContainsKey(curBody))
                {
                    bodyOptimizationSetup[curBody] = new FrOptimizationSetup();
                }
                if(isAssembly == false)
                {
                    return optimizationSetup;
                }
                else
                {
                    // The check above guarantees the key exists, so this lookup cannot throw, even
                    // with no body selected.
                    return bodyOptimizationSetup[curBody];
                }
            } 
        }
        public FrOptimizationSetup optimizationSetup;

        public IFrServer server;
        public bool bRunOptimization = false;
        
        [JsonProperty(Required = Required.Default)]
        [JsonIgnore]
        public FrFeatureList FeatureHierarchy
        {
            get
            {
                if (isAssembly == false)
                {
                    return featureHierarchy;
                }
                else
                {
                    // Plain indexer: curBody must be a key in bodyFeatures, or this throws
                    // KeyNotFoundException, which includes the case where no body is selected.
                    return bodyFeatures[curBody];
                }
            }
        }

        public FrForce acceleration = new FrForce() { magnitude = 0.0 };

        [JsonProperty(Required = Required.Default)]
        [JsonIgnore]
        public List<string> LoadCases
        {
            get
            {
                if (isAssembly)
                {
                    // Unlike FeatureHierarchy, an empty selection yields null here instead of
                    // throwing; a non-empty name that is not a key still throws.
                    if (curBody != string.Empty)
                    {
                        return bodyLoadCases[curBody];
                    }
                    return null;
                }
                else
                {
                    return loadCases;
                }
            }
        }
        [JsonProperty(Required = Required.Default)]
        [JsonIgnore]
        public FrManufacturingConstraints ManufacturingConstraints
        {
            get
            {
                if (isAssembly)
                {
                    if (curBody != string.Empty)
                    {
                        return bodyManufacturingConstraints[curBody];
                    }
                    return null;
                }
                else
                {
                    return manufacturingConstraints;
                }
            }
        }
        public Dictionary<string, FrDesignSpace> bodies = new Dictionary<string, FrDesignSpace>();
        public Dictionary<string, FrFeatureList> bodyFeatures = new Dictionary<string, FrFeatureList>();
        public Dictionary<string, List<string>> bodyLoadCases = new Dictionary<string, List<string>>();
        public Dictionary<string, FrOptimizationSetup> bodyOptimizationSetup = new Dictionary<string, FrOptimizationSetup>();
        public Dictionary<string, FrManufacturingConstraints> bodyManufacturingConstraints = new Dictionary<string, FrManufacturingConstraints>();

        public bool bUseGlobalTemp = false;
        public double temperature;

        public List<String> connectionList = new List<string>();

        public bool bUseAcceleration = false;

        /// <summary>
        /// Key into all per-body dictionaries; empty means no body is selected. It is set by
        /// CurrentBody or the DesignSpace setter and cleared by RemoveDesignSpace.
        /// </summary>
        private string curBody = string.Empty;
        [JsonProperty(Required = Required.Default)]
        [JsonIgnore]
        public string CurrentBody
        {
            get
            {
                return curBody;
            }
            // There is no check against bodies, so a name that isn't registered makes later
            // per-body reads throw.
            set
            {
                curBody = value;
            }
        }
        /// <summary>
        /// Starts in single-part mode with no design space, so Bodies returns a one-element array
        /// holding null until DesignSpace is set.
        /// </summary>
        public FrApp(string docPath)
        {
            serializer = new FrSerializer(this);
            designSpace = null;
            featureHierarchy = new FrFeatureList();
   
            loadCases = new List<string>();

            optimizationSetup = new FrOptimizationSetup();

            manufacturingConstraints = new FrManufacturingConstraints();

            bRunOptimization = false;

            bodies = new Dictionary<string, FrDesignSpace>();
            bodyFeatures = new Dictionary<string, FrFeatureList>();
            bodyLoadCases = new Dictionary<string, List<string>>();
            bodyOptimizationSetup = new Dictionary<string, FrOptimizationSetup>();
            bodyManufacturingConstraints = new Dictionary<string, FrManufacturingConstraints>();
         

        }

        /// <summary>
        /// Checks only the assembly bodies map; the single-part designSpace is not considered.
        /// </summary>
        public bool ContainsKey(string key)
        {
            return bodies.ContainsKey(key); 
        }
 
        /// <summary>
        /// In assembly mode this removes the body and all its companion entries together, so the
        /// per-body maps keep matching keys; in single-part mode it just clears designSpace.
        /// </summary>
        public void RemoveDesignSpace(string key)
        {
            if (isAssembly)
            { 
                if (bodies.ContainsKey(key))
                {
                    bodies.Remove(key);
                    bodyFeatures.Remove(key);
                    bodyLoadCases.Remove(key);    
                    bodyOptimizationSetup.Remove(key);
                    bodyManufacturingConstraints.Remove(key);
                }
                // Clears the selection even when key was absent or was not the current body.
                curBody = string.Empty;
            }
            else
            {
                designSpace = null;
            }
        }

        [JsonProperty(Required = Required.Default)]
        [JsonIgnore]
        public FrDesignSpace DesignSpace
        {
            get
            {
                if (isAssembly)
                {
                    if (curBody != string.Empty)
                    {
                        return bodies[curBody];
                    }
                    return null;
                }
                else
                {
                    return designSpace;
                }
            }
            set
            {
                if (isAssembly)
                {
                    // value must be non-null here because its name is read first. A name already
                    // present is not replaced: the stored design space stays and only the
                    // selection changes.
                    if (!bodies.ContainsKey(value.designSpaceName))
                    {
                        bodies.Add(value.designSpaceName, value);
                        bodyFeatures.Add(value.designSpaceName, new FrFeatureList());
                        bodyLoadCases.Add(value.designSpaceName, new List<string>());
                        // Reading OptimizationSetup may have made this name's setup already; the
                        // new body starts with a fresh one.
                        bodyOptimizationSetup[value.designSpaceName] = new FrOptimizationSetup();
                        bodyManufacturingConstraints.Add(value.designSpaceName, new FrManufacturingConstraints());
                    }
                    // Adding a new body also makes it current, e.g. adding "A" then "B" leaves "B"
                    // selected.
                    curBody = value.designSpaceName;
                }
                else
                {
                    designSpace = value;
                }
            }
        }

        [JsonProperty(Required = Required.Default)]
        [JsonIgnore]
        public FrDesignSpace[] Bodies
        {
            get
            {
                if (isAssembly)
                {
                    // One element per registered body; the array is empty when none have been
                    // added.
                    return bodies.Values.ToArray();
                }
                else
                {
                    return new FrDesignSpace[1] { designSpace };
                }
            }
        }
    }
}
