/*
 * Reads Grasshopper trees of boundary curves, entrance points and facade curves, validates and
 * axis-aligns each branch, and builds one generation input per branch. Branches with equivalent
 * geometry are grouped into a graph of clusters, so only each cluster root is sent to the remote
 * generation service, as several concurrent attempts. The root's plans are then copied and
 * transformed onto every member branch, and the alignment rotation is undone. Responses are cached
 * on disk by input and attempt count, and parsed results are cached in memory by that key plus the
 * current custom settings. Settings, license and attempt count must be resolved before any branch
 * is generated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ClipperLib;
using Geometry;
using Geometry.Float;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using PluginUtils;
using Planning;
using Planning.Cluster;
using Planning.Generate;
using Planning.Generate.Input;
using Planning.Generate.Output;
using RhinoUtils;
using Rhino.Geometry;
using Rhino;
using Utils;
using Utils.Graph;
using Yolo;
using Yolo.Entities;
using Yolo.DoorPlacing;
using Yolo.DoorPlacing.PlacePoint;
using Yolo.DrawingPlan;
using Yolo.Furnishing.Entities;
using Yolo.PlanFiltering;
using Yolo.PlanLibrary;
using Yolo.PlanLibrary.Meta;
using Yolo.Settings;
using Yolo.Utils;

namespace BelroZa.Components
{
    /// <summary>
    /// Grasshopper component whose inputs are read by position (0 to 12) and whose single output is
    /// a tree of plans laid out like the boundary tree. All its helpers are static except those
    /// that add runtime messages, so the caches and the HTTP client below are shared by every
    /// instance.
    /// </summary>
    public class GenerateComponent : GH_Component
    {
        /// <summary>
        /// Also works as a sentinel: BuildResultFromAttemptResults only replaces its feedback while
        /// the text still equals this string. Changing the wording does not change that logic, but
        /// the value must stay distinct from any real service message.
        /// </summary>
        private const string DefaultNoPlansFeedback = "Generation did not return any plans.";
        /// <summary>
        /// Failures whose feedback starts with this text are ranked above all other feedback. They
        /// are also kept out of the response cache, and they surface as errors rather than warnings
        /// when a branch ends up with no plans.
        /// </summary>
        private const string UsageLimitFeedbackPrefix = "Monthly attempt limit reached.";
        private const string GenerateCacheSchemaVersion = "GenerateComponentCache-v1";
        /// <summary>
        /// Entry capacity handed to the disk response cache. Eviction there is done by that cache,
        /// not by this component.
        /// </summary>
        private const int GenerateCacheCapacity = 1024;
        /// <summary>
        /// Maximum number of parsed results kept in memory. When full, SetGenerateResultMemoryCache
        /// drops keys oldest-first by insertion, so adding a 129th new key evicts the first key
        /// that was inserted.
        /// </summary>
        private const int GenerateResultMemoryCacheCapacity = 128;
        /// <summary>
        /// Number of cluster roots (unique geometries) that license type 0 may generate per solve.
        /// Roots beyond this count, and every branch in their clusters, get a "skipped" result.
        /// </summary>
        private const int FreeTrialUniqueGeometryLimit = 8;
        /// <summary>
        /// Unique-geometry limit for any license type other than 0.
        /// </summary>
        private const int LicensedUniqueGeometryLimit = 16;
        private const int MinGenerationAttempts = 4;
        /// <summary>
        /// Attempts used by license type 0 when the Attempts input is not connected.
        /// </summary>
        private const int TrialDefaultGenerationAttempts = 16;
        /// <summary>
        /// Upper bound that ReadGenerationAttempts enforces for license type 0.
        /// </summary>
        private const int TrialMaxGenerationAttempts = 16;
        private const int ProDefaultGenerationAttempts = 24;
        /// <summary>
        /// Upper bound for paid licenses. With the outer parallelism cap of 4, one solve can issue
        /// up to 4 × 32 = 128 concurrent requests.
        /// </summary>
        private const int ProMaxGenerationAttempts = 32;
        /// <summary>
        /// One client shared by every request from every instance, with a 30-second timeout.
        /// Sharing avoids creating a connection pool per call, and concurrent PostAsync calls on a
        /// single HttpClient are supported.
        /// </summary>
        private static readonly System.Net.Http.HttpClient GenerateHttpClient = CreateGenerateHttpClient();
        /// <summary>
        /// Keeps the raw response strings of a complete set of attempts. On a later solve, plans
        /// can be rebuilt from these strings without any network calls.
        /// </summary>
        private static readonly GenerateResponseDiskCache GenerateResponseCache = new GenerateResponseDiskCache(
            GenerateCacheSchemaVersion + "-gh-" + PluginInfo.version, GenerateCacheCapacity);
        /// <summary>
        /// Guards both the dictionary and the order queue below. They must change together, or
        /// eviction could remove the wrong key or leave stale order entries.
        /// </summary>
        private static readonly object GenerateResultMemoryCacheLock = new object();
        private static readonly Dictionary<string, Result> GenerateResultMemoryCache = new Dictionary<string, Result>();
        /// <summary>
        /// Keys in first-insertion order, used only for eviction. Overwriting an existing key does
        /// not move it to the back.
        /// </summary>
        private static readonly Queue<string> GenerateResultMemoryCacheOrder = new Queue<string>();
        /// <summary>
        /// Countries exposed as named values on the Country input. ParseCountry still accepts any
        /// defined enum value, including ones not listed here.
        /// </summary>
        private static readonly Country[] SupportedCountries =
        {
            Country.Netherlands_and_Belgium,
            Country.Germany,
            Country.United_Kingdom_or_Ireland,
            Country.Sweden,
            Country.Austria,
            Country.Belgium,
            Country.Switzerland,
            Country.Denmark,
            Country.Norway,
            Country.Spain,
            Country.France,
            Country.Other
        };
        /// <summary>
        /// Maps the country enum to the string passed into Preferences. Netherlands_and_Belgium
        /// sends "Netherlands", and both British variants send "United Kingdom". Countries missing
        /// here fall back to the "Other" entry in CountryNames.EnumToString.
        /// </summary>
        private static readonly Dictionary<Country, string> CountryNames = new Dictionary<Country, string>
        {
            {Country.Netherlands_and_Belgium, "Netherlands"},
            {Country.Germany, "Germany"},
            {Country.United_Kingdom_or_Ireland, "United Kingdom"},
            {Country.Other_British_Isle, "United Kingdom"},
            {Country.Sweden, "Sweden"},
            {Country.Austria, "Austria"},
            {Country.Belgium, "Belgium"},
            {Country.Switzerland, "Switzerland"},
            {Country.Denmark, "Denmark"},
            {Country.Norway, "Norway"},
            {Country.Spain, "Spain"},
            {Country.France, "France"},
            {Country.Other, "Other"},
        };

        /// <summary>
        /// Immutable per-branch record built only through the Invalid and Valid factories. An
        /// invalid record carries only feedback; its geometry, input and conversion are null, and
        /// its cluster keys are zero.
        /// </summary>
        private sealed class BranchGenerationInput
        {
            private BranchGenerationInput(
                bool isValid,
                string feedback,
                Input generateInput,
                InputGeometryFloat inputGeometryFloat,
                int clusterPreferenceA,
                int clusterPreferenceB,
                Conversion conversion,
                double rotateBackAngle,
                ClipperLib.IntPoint rotateBackAnchor)
            {
                IsValid = isValid;
                Feedback = feedback;
                GenerateInput = generateInput;
                InputGeometryFloat = inputGeometryFloat;
                ClusterPreferenceA = clusterPreferenceA;
                ClusterPreferenceB = clusterPreferenceB;
                Conversion = conversion;
                RotateBackAngle = rotateBackAngle;
                RotateBackAnchor = rotateBackAnchor;
            }

            public bool IsValid { get; }
            public string Feedback { get; }
            public Input GenerateInput { get; }
            public InputGeometryFloat InputGeometryFloat { get; }
            /// <summary>
            /// Bit-packed room program from PackProgramForCluster. It is passed to clustering
            /// together with the geometry and the country.
            /// </summary>
            public int ClusterPreferenceA { get; }
            public int ClusterPreferenceB { get; }
            /// <summary>
            /// Conversion between Rhino coordinates and the integer plan coordinates. ToBatchResult
            /// needs it to turn plans back into Grasshopper output, and skips a branch's plans when
            /// it is null.
            /// </summary>
            public Conversion Conversion { get; }
            /// <summary>
            /// Negated alignment rotation in radians. Applying it around RotateBackAnchor returns
            /// generated plans to the branch's original orientation.
            /// </summary>
            public double RotateBackAngle { get; }
            public ClipperLib.IntPoint RotateBackAnchor { get; }

            public static BranchGenerationInput Invalid(string feedback)
            {
                // Blank feedback is replaced so the branch still shows a meaningful warning in
                // SetDataToOutput.
                string finalFeedback = string.IsNullOrWhiteSpace(feedback) ? "Invalid input." : feedback;
                // The origin here is only a filler anchor, because invalid branches are never
                // rotated back.
                return new BranchGenerationInput(false, finalFeedback, null, null, 0, 0, null, 0, Geo.origin);
            }

            public static BranchGenerationInput Valid(
                Input generateInput,
                InputGeometryFloat inputGeometryFloat,
                int clusterPreferenceA,
                int clusterPreferenceB,
                Conversion conversion,
                double rotateBackAngle,
                ClipperLib.IntPoint rotateBackAnchor)
            {
                return new BranchGenerationInput(
                    true,
                    "Successful",
                    generateInput,
                    inputGeometryFloat,
                    clusterPreferenceA,
                    clusterPreferenceB,
                    conversion,
                    rotateBackAngle,
                    rotateBackAnchor);
            }
        }

        /// <summary>
        /// Links one branch to one entry in the unique results, together with the transform that
        /// carries the root's plans onto this branch's geometry. A root branch gets the identity
        /// transform.
        /// </summary>
        private sealed class ClusterAssignment
        {
            public ClusterAssignment(int branchIndex, int uniqueResultIndex, TransformFloat transformToBranch)
            {
                BranchIndex = branchIndex;
                UniqueResultIndex = uniqueResultIndex;
                TransformToBranch = transformToBranch;
            }

            public int BranchIndex { get; }
            public int UniqueResultIndex { get; }
            public TransformFloat TransformToBranch { get; }
        }
        
        /// <summary>
        /// Grasshopper constructor arguments: display name, nickname, description, ribbon category
        /// and subcategory.
        /// </summary>
        public GenerateComponent() : base(
            "Plan Generate", 
            "Generate",
            "Generate plans according to input geometry.", 
            "TorbeFen", 
            "Generate")
        {
        }

        /// <summary>
        /// This GUID identifies the component in saved Grasshopper definitions, so changing it
        /// would disconnect existing documents from it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("56588D01-F990-485A-AFB9-63C0595C3784");

        /// <summary>
        /// The parameter order set here defines the indices that SolveInstance reads, so adding or
        /// reordering inputs means updating every DA index below.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Boundary, entrance and facade use tree access. Their branches are paired by index,
            // not by path, and VerifyTrees checks only that their path counts match.
            pManager.AddCurveParameter("Boundary", "B", "Boundary as closed curve", GH_ParamAccess.tree);
            pManager.AddPointParameter("Entrance", "E", "Entrance as point", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Facade(s)", "F", "Facade(s) of the intended plan", GH_ParamAccess.tree);

            // Each room-count default of -1 makes ReadOptionalIntInput return -1. BuildProgram
            // then fills that count from the prediction.
            pManager.AddIntegerParameter("Beds", "Be", "Amount of bedrooms. Use -1 to auto-predict.", GH_ParamAccess.item,
                -1);
            pManager[3].Optional = true;
            pManager.AddIntegerParameter("Baths", "Ba", "Amount of bathrooms. Use -1 to auto-predict.", GH_ParamAccess.item,
                -1);
            pManager[4].Optional = true;
            pManager.AddIntegerParameter("WC", "W", "Amount of WC rooms (0 or 1). Use -1 to auto-predict.", GH_ParamAccess.item,
                -1);
            pManager[5].Optional = true;
            pManager.AddIntegerParameter("Storage", "S", "Amount of storage rooms (0 or 1). Use -1 to auto-predict.", GH_ParamAccess.item,
                -1);
            pManager[6].Optional = true;
            pManager.AddIntegerParameter("Kitchen", "K", "Amount of kitchens (0 or 1). Use -1 to auto-predict.", GH_ParamAccess.item,
                -1);
            pManager[7].Optional = true;
            pManager.AddIntegerParameter("Walk-In Closet", "C", "Amount of walk-in closets (0 or 1). Use -1 to auto-predict.", GH_ParamAccess.item,
                -1);
            pManager[8].Optional = true;
            pManager.AddIntegerParameter("Meterbox", "M", "Amount of meter boxes (0 or 1). Use -1 to auto-predict.", GH_ParamAccess.item,
                -1);
            pManager[9].Optional = true;
            // The default integer goes through ParseCountry like any wired value, so an undefined
            // number turns into Other instead of failing.
            pManager.AddIntegerParameter("Country", "Co", "Country used for generation preferences", GH_ParamAccess.item, 10);
            pManager[10].Optional = true;

            // The cast gives null if the parameter is not a Param_Integer. AddCountryNamedValues
            // returns early in that case.
            AddCountryNamedValues(pManager[10] as Param_Integer);

            // Optional; when empty, behavior is unchanged.
            pManager.AddGenericParameter("Dimensional Filters", "D",
                "Optional post-filters created by the Dimensional Filter component. Applied after generation candidates are returned; Min Dimension checks the short side of the largest fitting internal rectangle.",
                GH_ParamAccess.list);
            pManager[11].Optional = true;

            // No default is set, so GetData reports false when nothing is wired.
            // ReadGenerationAttempts then uses the license default.
            pManager.AddIntegerParameter("Attempts", "A",
                "Generation attempts per unique geometry. Defaults to 16 for trial users and 24 for paid users. Trial range: 4-16. Paid range: 4-32.",
                GH_ParamAccess.item);
            pManager[12].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Plans", "P", "Generated Plans", GH_ParamAccess.tree);
        }
        
        /// <summary>
        /// Runs the whole batch. It gathers inputs and preconditions, builds inputs per branch,
        /// clusters them, generates each kept root in parallel, maps the results onto branches,
        /// applies dimensional filters and writes the output tree. Any exception is logged, shown
        /// as an error, and leaves the output unset.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                GH_Structure<GH_Curve> boundaryCurveTreeGH;
                // GetDataTree results are not checked here. VerifyTrees and the NonNulls test
                // below reject empty input before anything else is done.
                DA.GetDataTree(0, out boundaryCurveTreeGH);
                GH_Structure<GH_Point> entranceTreeGH;
                DA.GetDataTree(1, out entranceTreeGH);
                GH_Structure<GH_Curve> facadeTreeGH;
                DA.GetDataTree(2, out facadeTreeGH);

                // Optional inputs. -1 means "not provided" and generation will auto-predict those values.
                int beds = ReadOptionalIntInput(DA, 3, 0, 4);
                int baths = ReadOptionalIntInput(DA, 4, 1, 4);
                int wc = ReadOptionalIntInput(DA, 5, 0, 1);
                int storage = ReadOptionalIntInput(DA, 6, 0, 1);
                int kitchen = ReadOptionalIntInput(DA, 7, 0, 1);
                int walkInCloset = ReadOptionalIntInput(DA, 8, 0, 1);
                int meterbox = ReadOptionalIntInput(DA, 9, 0, 1);
                // Keeps 10 if GetData cannot read the Country input, matching the registered
                // default.
                int countryInt = 10;
                DA.GetData(10, ref countryInt);
                Country country = ParseCountry(countryInt);
                List<DimensionalFilter> dimensionalFilters = DimensionalFilterResultFilter.ReadFilters(DA, 11);

                // Branch inputs are converted in the document's model units, so generation cannot
                // continue without an active document.
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No active Rhino document found. Unit system is read from the active document.");
                    return;
                }
                UnitSystem unitSystem = doc.ModelUnitSystem;

                Utilities.EnsureAppDataFolderExistence("TorbeFen");
                string assetPath = AssetPaths.GetAssetsPath();
                if (!System.IO.Directory.Exists(assetPath))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Assets directory does not exist. Expected path: " + assetPath +
                        ". Try installing the plugin again.");
                    return;
                }

                // Fails on any empty tree or on mismatched path counts. Later loops index the
                // entrance and facade trees by the boundary's branch index.
                if (!VerifyTrees(boundaryCurveTreeGH, entranceTreeGH, facadeTreeGH))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Boundary, entrance and facade trees need to match in path count.");
                    return;
                }

                // Guards against a boundary tree whose paths hold only nulls. Such a tree passes
                // the path-count check but yields nothing to generate.
                if (!boundaryCurveTreeGH.NonNulls.Any())
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input boundary curves are null or empty.");
                    return;
                }

                HP.modelDirectory = AssetPaths.GetModelsPath();
                CustomSettingsPresenter.Load(Utilities.GetCustomSettingsPath("TorbeFen"));
                // Settings are reloaded from disk on every solve, and the generate filters are
                // reset. The serialized settings become part of the in-memory result cache key, so
                // settings edits lead to fresh parsing.
                CustomSettingsPresenter.CustomSettings.ResetGenerateFilters();
                // The license is checked before attempts are read, because the license type picks
                // both the attempt range and the unique-geometry limit.
                CheckResult licenseCheck = CheckLic();
                if (!licenseCheck.Ok)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, licenseCheck.FeedBack);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Try the Activate component to start the trial version, or buy a license on license-shop.example");
                    return;
                }

                CustomSettingsPresenter.CustomSettings.LicenseType = licenseCheck.LicenseType;
                int tries = ReadGenerationAttempts(DA, 12, licenseCheck.LicenseType);
                // One record per boundary path. Invalid branches stay in the array, with their
                // feedback, so indices always equal branch indices.
                BranchGenerationInput[] branchInputs = new BranchGenerationInput[boundaryCurveTreeGH.PathCount];
                for (int branchIndex = 0; branchIndex < boundaryCurveTreeGH.PathCount; branchIndex++)
                {
                    bool createdInput = TryCreateInputForBranch(
                        boundaryCurveTreeGH,
                        entranceTreeGH,
                        facadeTreeGH,
                        branchIndex,
                        unitSystem,
                        country,
                        beds,
                        baths,
                        wc,
                        storage,
                        kitchen,
                        walkInCloset,
                        meterbox,
                        out Input generateInput,
                        out InputGeometryFloat inputGeometryFloat,
                        out int clusterPreferenceA,
                        out int clusterPreferenceB,
                        out Conversion conversion,
                        out double rotateBackAngle,
                        out ClipperLib.IntPoint rotateBackAnchor,
                        out string branchFeedback);

                    branchInputs[branchIndex] = createdInput
                        ? BranchGenerationInput.Valid(generateInput, inputGeometryFloat, clusterPreferenceA, clusterPreferenceB, conversion, rotateBackAngle, rotateBackAnchor)
                        : BranchGenerationInput.Invalid(branchFeedback);
                }

                // Per-branch results and conversions. Invalid branches keep a null conversion,
                // which makes ToBatchResult output no plans for them while still passing their
                // feedback on.
                Result[] planResult = new Result[boundaryCurveTreeGH.PathCount];
                Conversion[] conversions = new Conversion[boundaryCurveTreeGH.PathCount];
                List<int> validBranchIndices = new List<int>();
                
                for (int branchIndex = 0; branchIndex < branchInputs.Length; branchIndex++)
                {
                    if (!branchInputs[branchIndex].IsValid)
                    {
                        // An empty result carrying the reason is what makes SetDataToOutput show a
                        // warning for this branch and keep its path.
                        planResult[branchIndex] = new Result(new List<Plan>(), branchInputs[branchIndex].Feedback);
                        continue;
                    }
                    conversions[branchIndex] = branchInputs[branchIndex].Conversion;
                    validBranchIndices.Add(branchIndex);
                }
                
                // Only valid branches become graph nodes, so node indices may differ from branch
                // indices. Each node's Item2 holds its branch index.
                var graph = FindClusters(branchInputs);
                // Roots are nodes with no incoming edge. Each one stands for a unique geometry
                // whose plans are generated once and shared with its cluster.
                int[] orderedUniqueNodeIndexes = graph.NodesWithoutIncomingEdges().ToArray();
                
                int uniqueGeometryLimit = UniqueGeometryLimitByLicense(licenseCheck.LicenseType);
                // The first roots in graph order are kept and the rest skipped. For example, a
                // trial user with 11 roots generates 8 and skips 3, and every branch reachable
                // from those 3 gets the skipped feedback.
                int[] uniqueNodeIndexes = orderedUniqueNodeIndexes.Take(uniqueGeometryLimit).ToArray();
                int[] skippedNodeIndexes = orderedUniqueNodeIndexes.Skip(uniqueGeometryLimit).ToArray();
                if (skippedNodeIndexes.Length > 0)
                {
                    HashSet<int> skippedBranchIndexes = CollectClusterBranchIndexes(graph, skippedNodeIndexes);
                    string skippedFeedback = "Skipped because unique input geometry limit was exceeded for your license.";
                    foreach (int branchIndex in skippedBranchIndexes)
                    {
                        planResult[branchIndex] = new Result(new List<Plan>(), skippedFeedback);
                    }

                    // License type 0 is treated as the free trial everywhere in this component.
                    string licenseDescription = licenseCheck.LicenseType == 0 ? "free trial" : "licensed";
                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Warning,
                        "Found " + orderedUniqueNodeIndexes.Length + " unique input geometries. The " + licenseDescription + " limit is " +
                        uniqueGeometryLimit + "; skipping " + skippedNodeIndexes.Length + " unique input geometries.");
                }

                // At most 4 unique geometries run at once, each firing `tries` requests. With 3
                // roots and 24 tries, the connection limit is raised to at least 72. It is only
                // ever raised, never lowered.
                int maxOuterParallelism = Math.Min(uniqueNodeIndexes.Length, MinGenerationAttempts);
                int maxExpectedParallelism = Math.Max(1, maxOuterParallelism * tries);
                System.Net.ServicePointManager.DefaultConnectionLimit = Math.Max(
                    System.Net.ServicePointManager.DefaultConnectionLimit,
                    maxExpectedParallelism);

                
                Result[] uniqueResults = new Result[uniqueNodeIndexes.Length];
                ParallelOptions branchParallelOptions = CreateBranchParallelOptions(uniqueNodeIndexes.Length);
                // Each iteration writes only its own slot of uniqueResults, so no lock is needed.
                // GeneratePlans blocks the worker until all of its attempts finish.
                Parallel.For(0, uniqueNodeIndexes.Length, branchParallelOptions, i =>
                {
                    int uniqueNodeIndex = uniqueNodeIndexes[i];
                    int rootBranchIndex = graph.Nodes[uniqueNodeIndex].Item2;
                    uniqueResults[i] = GeneratePlans(branchInputs[rootBranchIndex].GenerateInput, tries);
                });

                // Each root is assigned to itself with the identity transform, and then to the
                // targets of its direct outgoing edges. Any valid branch left unmapped is filled
                // by the fallback loop further down.
                List<ClusterAssignment> assignments = new List<ClusterAssignment>();
                for (int i = 0; i < uniqueNodeIndexes.Length; i++)
                {
                    int rootNodeIndex = uniqueNodeIndexes[i];
                    var rootNode = graph.Nodes[rootNodeIndex];
                    int rootBranchIndex = rootNode.Item2;
                    assignments.Add(new ClusterAssignment(rootBranchIndex, i, IdentityClusterTransform()));

                    var outgoingEdges = graph.GetOutgoingEdges(rootNodeIndex);
                    foreach (var edge in outgoingEdges)
                    {
                        var toNode = graph.Nodes[edge.To];
                        int toBranchIndex = toNode.Item2;
                        assignments.Add(new ClusterAssignment(
                            toBranchIndex,
                            i,
                            edge.Data));
                    }
                }

                // Assignments run one after another. Each call deep-copies the shared unique
                // result, so branches that share a root never share Plan objects.
                foreach (ClusterAssignment assignment in assignments)
                {
                    BranchGenerationInput branchInput = branchInputs[assignment.BranchIndex];
                    // A branch assigned more than once takes the last assignment, because this
                    // call overwrites planResult.
                    Result plans = TransformAndRotateResult(
                        uniqueResults[assignment.UniqueResultIndex],
                        assignment.TransformToBranch,
                        branchInput);
                    
                    planResult[assignment.BranchIndex] = plans;
                }

                // Fills valid branches that the assignment loop missed, so every valid branch
                // shows feedback instead of producing nothing.
                foreach (int branchIndex in validBranchIndices)
                {
                    if (planResult[branchIndex] == null)
                    {
                        planResult[branchIndex] = new Result(new List<Plan>(), "Could not map clustered generation result to this branch.");
                    }
                }

                // Filtering runs on the mapped and rotated-back results, so the filters see plans
                // in each branch's own orientation.
                DimensionalFilterResultFilter.Apply(planResult, dimensionalFilters);
                // Converts plans into Grasshopper plans using each branch's conversion, and tags
                // each plan with its branch path plus its index.
                Tuple<List<GHPlan>, string>[] sortResult = ToBatchResult(planResult, conversions, boundaryCurveTreeGH);
                SetDataToOutput(DA, sortResult, boundaryCurveTreeGH);

            }
            catch (Exception e)
            {
                // Errors are logged with the plugin version before being shown, and no output tree
                // is set for this solve.
                PluginUtils.ErrorLogging.Logger.LogError(e, "TorbeFen", PluginInfo.version);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Plan Generate failed: " + e.Message);
            }
        }

        /// <summary>
        /// A missing or negative value returns -1, the marker for "predict this count".
        /// Non-negative values are capped into [min, max].
        /// </summary>
        private static int ReadOptionalIntInput(IGH_DataAccess DA, int index, int min, int max)
        {
            int raw = -1;
            DA.GetData(index, ref raw);
            if (raw < 0)
            {
                return -1;
            }
            return raw.CapValue(min, max);
        }

        /// <summary>
        /// Returns the license default when the input is unwired. Otherwise the value is capped and
        /// a warning is added if it changed, so a trial input of 40 becomes 16 and a paid input of
        /// 2 becomes 4.
        /// </summary>
        private int ReadGenerationAttempts(IGH_DataAccess DA, int index, int licenseType)
        {
            bool isTrial = licenseType == 0;
            int defaultAttempts = isTrial ? TrialDefaultGenerationAttempts : ProDefaultGenerationAttempts;
            int maxAttempts = isTrial ? TrialMaxGenerationAttempts : ProMaxGenerationAttempts;
            int attempts = defaultAttempts;
            if (!DA.GetData(index, ref attempts))
            {
                return defaultAttempts;
            }

            int cappedAttempts = attempts.CapValue(MinGenerationAttempts, maxAttempts);
            if (cappedAttempts != attempts)
            {
                string licenseName = isTrial ? "Trial" : "Paid";
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    licenseName + " generation attempts must be between " + MinGenerationAttempts +
                    " and " + maxAttempts + ". Using " + cappedAttempts + ".");
            }

            return cappedAttempts;
        }
        
        /// <summary>
        /// Max(branchCount, 1) keeps the degree of parallelism valid when there are no unique
        /// geometries, and the cap limits it to 4. For example, 0 gives 1, and 10 gives 4.
        /// </summary>
        private static ParallelOptions CreateBranchParallelOptions(int branchCount)
        {
            return new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Min(Math.Max(branchCount, 1), MinGenerationAttempts)
            };
        }

        /// <summary>
        /// Undefined integers, for example 999, become Other. United_States is also mapped to
        /// Other.
        /// </summary>
        private static Country ParseCountry(int countryInt)
        {
            var country = (Yolo.PlanLibrary.Meta.Country)(Enum.IsDefined(typeof(Country), countryInt) ? countryInt : (int)Country.Other);
            if (country == Yolo.PlanLibrary.Meta.Country.United_States)
            {
                return Yolo.PlanLibrary.Meta.Country.Other;
            }

            return country;
        }

        /// <summary>
        /// Adds one named value per supported country, so the integer input shows country names in
        /// Grasshopper.
        /// </summary>
        private static void AddCountryNamedValues(Param_Integer paramCountry)
        {
            if (paramCountry == null)
            {
                return;
            }

            foreach (Country country in SupportedCountries)
            {
                paramCountry.AddNamedValue(country.ToString(), (int)country);
            }
        }

        /// <summary>
        /// An empty tree fails even when all three counts are equal, so zero paths are rejected
        /// before any branch loop runs.
        /// </summary>
        private static bool VerifyTrees(GH_Structure<GH_Curve> boundaryCurveTreeGh, GH_Structure<GH_Point> entranceTreeGh, GH_Structure<GH_Curve> facadeTreeGh)
        {
            if (boundaryCurveTreeGh.PathCount == 0 || entranceTreeGh.PathCount == 0 || facadeTreeGh.PathCount == 0)
            {
                return false;
            }

            return boundaryCurveTreeGh.PathCount == entranceTreeGh.PathCount && boundaryCurveTreeGh.PathCount == facadeTreeGh.PathCount;
        }

        /// <summary>
        /// Takes the first non-null curve in the branch found by index. The two feedback texts tell
        /// an empty or missing branch apart from one whose items are all unusable.
        /// </summary>
        private static bool TryGetFirstCurveFromBranch(GH_Structure<GH_Curve> tree, int branchIndex, string missingBranchFeedback, string invalidItemFeedback, out Curve curve, out string feedback)
        {
            curve = null;
            feedback = missingBranchFeedback;
            System.Collections.IList branch = tree.get_Branch(branchIndex);
            if (branch == null || branch.Count == 0)
            {
                return false;
            }

            foreach (object item in branch)
            {
                if (item is GH_Curve ghCurve && ghCurve.Value != null)
                {
                    curve = ghCurve.Value;
                    feedback = "Successful";
                    return true;
                }
            }

            feedback = invalidItemFeedback;
            return false;
        }

        /// <summary>
        /// Accepts the first GH_Point item. Point3d is a value type, so no null check on Value is
        /// possible. The "invalid" feedback applies when no item is a GH_Point.
        /// </summary>
        private static bool TryGetFirstPointFromBranch(GH_Structure<GH_Point> tree, int branchIndex, string missingBranchFeedback, string invalidItemFeedback, out Point3d point, out string feedback)
        {
            point = Point3d.Unset;
            feedback = missingBranchFeedback;
            System.Collections.IList branch = tree.get_Branch(branchIndex);
            if (branch == null || branch.Count == 0)
            {
                return false;
            }

            foreach (object item in branch)
            {
                if (item is GH_Point ghPoint)
                {
                    point = ghPoint.Value;
                    feedback = "Successful";
                    return true;
                }
            }

            feedback = invalidItemFeedback;
            return false;
        }

        /// <summary>
        /// Collects every non-null curve and fails only if the branch is missing, empty, or left no
        /// usable curve. A successful result therefore always holds at least one facade.
        /// </summary>
        private static bool TryGetCurvesFromBranch(
            GH_Structure<GH_Curve> tree,
            int branchIndex,
            string missingBranchFeedback,
            string invalidItemFeedback,
            out List<Curve> curves,
            out string feedback)
        {
            curves = new List<Curve>();
            feedback = missingBranchFeedback;
            System.Collections.IList branch = tree.get_Branch(branchIndex);
            if (branch == null || branch.Count == 0)
            {
                return false;
            }

            foreach (object item in branch)
            {
                if (item is GH_Curve ghCurve && ghCurve.Value != null)
                {
                    curves.Add(ghCurve.Value);
                }
            }

            if (curves.None())
            {
                feedback = invalidItemFeedback;
                return false;
            }

            feedback = "Successful";
            return true;
        }

        /// <summary>
        /// Validates and converts one branch into a generation input. It rotates the geometry so
        /// the boundary lines up with the axes, converts it to integer and float forms, resolves
        /// the room program, and records the cluster keys and the rotate-back data. Every out value
        /// is preset so that each early return leaves them defined, with feedback naming the
        /// reason.
        /// </summary>
        private bool TryCreateInputForBranch(
            GH_Structure<GH_Curve> boundaryCurveTreeGh,
            GH_Structure<GH_Point> entranceTreeGh,
            GH_Structure<GH_Curve> facadeTreeGh,
            int branchIndex,
            UnitSystem unitSystem,
            Country country,
            int beds,
            int baths,
            int wc,
            int storage,
            int kitchen,
            int walkInCloset,
            int meterbox,
            out Input generateInput,
            out InputGeometryFloat inputGeometryFloat,
            out int clusterPreferenceA,
            out int clusterPreferenceB,
            out Conversion conversion,
            out double rotateBackAngle,
            out ClipperLib.IntPoint rotateBackAnchor,
            out string feedback)
        {
            generateInput = null;
            inputGeometryFloat = null;
            clusterPreferenceA = 0;
            clusterPreferenceB = 0;
            conversion = null;
            rotateBackAngle = 0;
            rotateBackAnchor = Geo.origin;
            feedback = "Invalid input.";

            if (!TryGetFirstCurveFromBranch(
                boundaryCurveTreeGh,
                branchIndex,
                "No boundary in branch " + branchIndex + ".",
                "Boundary cannot be casted to curve in branch " + branchIndex + ".",
                out Curve boundaryCurve,
                out feedback))
            {
                return false;
            }

            if (!TryGetFirstPointFromBranch(
                entranceTreeGh,
                branchIndex,
                "No entrance point in branch " + branchIndex + ".",
                "Entrance point is null in branch " + branchIndex + ".",
                out Point3d entrancePoint,
                out feedback))
            {
                return false;
            }

            if (!TryGetCurvesFromBranch(
                facadeTreeGh,
                branchIndex,
                "No facades in branch " + branchIndex + ".",
                "Facade curves are null in branch " + branchIndex + ".",
                out List<Curve> facadeCurves,
                out feedback))
            {
                return false;
            }

            // A closed boundary is needed before alignment and projection, because the later
            // polygon conversion treats it as a region.
            if (!boundaryCurve.IsClosed)
            {
                feedback = "Boundary should be a closed curve in branch " + branchIndex + ".";
                return false;
            }

            // This first check works on the raw curve and tolerates a global rotation, because
            // edge angles are measured after subtracting the boundary's own alignment angle.
            if (!IsRectilinearApproximately(boundaryCurve))
            {
                feedback = "For Generate, the boundary should be rectilinear (orthogonal).";
                return false;
            }

            // Boundary, facades and entrance are all rotated by the same angle about the
            // boundary's bounding-box center, so facade-on-boundary and entrance relations hold in
            // the aligned frame.
            double axisAlignmentRotation = ComputeAxisAlignmentRotation(boundaryCurve);
            Point3d rotationCenter = boundaryCurve.GetBoundingBox(true).Center;
            Curve rotatedBoundary = RotateCurveRhino(boundaryCurve, axisAlignmentRotation, rotationCenter);
            // Straightened after rotation, so the stored boundary consists of line segments in the
            // aligned frame.
            rotatedBoundary = rotatedBoundary.ToStraightEdged();
            List<Curve> rotatedFacadeCurves = facadeCurves.Select(f => RotateCurveRhino(f, axisAlignmentRotation, rotationCenter)).ToList();
            Point3d rotatedEntrance = RotatePointRhino(entrancePoint, axisAlignmentRotation, rotationCenter);

            // The entrance only needs to be near the boundary. Its closest point on the rotated
            // boundary is what gets used.
            Point3d entranceOnBoundary = rotatedBoundary.ClosestPoint(rotatedEntrance);
            if (!entranceOnBoundary.IsValid)
            {
                feedback = "Could not project entrance point to boundary in branch " + branchIndex + ".";
                return false;
            }

            // The tolerance is in model units, so the facade check scales with the document's unit
            // system.
            double geometryTolerance = GetGeometryTolerance(unitSystem);
            if (!AreFacadesOnBoundary(rotatedBoundary, rotatedFacadeCurves, geometryTolerance))
            {
                feedback = "Facade curve(s) should lie on the boundary curve in branch " + branchIndex + ".";
                return false;
            }

            var input = new InputUser(false, unitSystem)
            {
                Boundary = rotatedBoundary,
                Facades = rotatedFacadeCurves
            };
            // The entrance is set after initialization, and always as the projected point, never
            // the raw one.
            input.Entrance = entranceOnBoundary;

            // Returns a pair: Item1 for validity and Item2 for the message, which is passed
            // through as branch feedback.
            var inputValidity = input.ValidateBoundary(false, true);
            if (!inputValidity.Item1)
            {
                feedback = inputValidity.Item2;
                return false;
            }

            // Converts to integer plan geometry. The following checks and the generation input all
            // use this integer form.
            var convertedInput = new ConvertInput(input, unitSystem);
            if (convertedInput.EntrancePoints.None())
            {
                feedback = "Could not parse entrance point in branch " + branchIndex + ".";
                return false;
            }
            // Second alignment check, on the integer polygon, with the 1% slope test of
            // IsAxisAlignedApproximately. It catches boundaries that passed the angle test but
            // still have skewed edges after conversion.
            if (!IsAxisAlignedApproximately(convertedInput.Boundary))
            {
                feedback = "For Generate, the boundary should be rectilinear (orthogonal), but can be globally rotated.";
                return false;
            }

            // Compared against Settings.maxDimension in converted units, using the polygon's
            // axis-aligned extent.
            if (!IsWithinGenerateMaxDimension(convertedInput.Boundary))
            {
                feedback = "For Generate, the boundary cannot be wider or taller than 19.000 millimeters.";
                return false;
            }

            Program? program = BuildProgram(convertedInput, country, beds, baths, wc, storage, kitchen, walkInCloset, meterbox, out string programFeedback);
            if (program == null)
            {
                feedback = programFeedback;
                return false;
            }

            // Only the first converted entrance point is sent, and no overrides are passed.
            Planning.Generate.Input.Geometry input2dGeometry = new Planning.Generate.Input.Geometry(
                convertedInput.Boundary,
                convertedInput.Facades,
                convertedInput.EntrancePoints.First(),
                new List<Override>());

            Preferences preferences = new Preferences(program, CountryEnumToString(country));
            // A missing address becomes an empty string. CreateGenerateCacheKey blanks the address
            // anyway, so it never affects cache hits.
            string emailAddress = CustomSettingsPresenter.CustomSettings.EmailAddress ?? "";
            generateInput = new Input(input2dGeometry, preferences, new Planning.Generate.Input.Settings(true, 0), emailAddress);
            conversion = convertedInput.Conversion;

            // The float copy is built from the same rotated input and is used only for clustering.
            // Simplify is applied before it is handed to FindClusters.
            ConvertInputFloat convertedInputFloat = new ConvertInputFloat(input, conversion.UnitSystem);
            inputGeometryFloat = new InputGeometryFloat(
                convertedInputFloat.Boundary,
                convertedInputFloat.EntrancePoints,
                convertedInputFloat.EntranceLines,
                convertedInputFloat.Facades);
            inputGeometryFloat.Simplify();

            // Cluster keys: the packed room program and the country's integer value.
            clusterPreferenceA = PackProgramForCluster(program);
            clusterPreferenceB = (int)country;
            // Undoing the alignment needs the opposite angle around the same center, converted
            // into the integer coordinates that plans use.
            rotateBackAngle = -axisAlignmentRotation;
            rotateBackAnchor = conversion.RhinoPointToIntPoint(rotationCenter);
            feedback = "Successful";
            return true;
        }

        /// <summary>
        /// Prefers the document's absolute tolerance, floored at RhinoMath.ZeroTolerance. Without a
        /// document it uses 1/scale from the unit's scale factor (a factor of 1000 gives 0.001),
        /// and 0.001 otherwise.
        /// </summary>
        private static double GetGeometryTolerance(UnitSystem unitSystem)
        {
            if (RhinoDoc.ActiveDoc != null)
            {
                return Math.Max(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, RhinoMath.ZeroTolerance);
            }

            if (RhinoUtils.Settings.rhinoScaleFactors.TryGetValue(unitSystem, out double scale) && scale > RhinoMath.ZeroTolerance)
            {
                return Math.Max(1 / scale, RhinoMath.ZeroTolerance);
            }

            return 0.001;
        }

        /// <summary>
        /// Null inputs fail. An empty facade list would pass, but TryGetCurvesFromBranch never
        /// supplies one.
        /// </summary>
        private static bool AreFacadesOnBoundary(Curve boundary, IEnumerable<Curve> facades, double tolerance)
        {
            if (boundary == null || facades == null)
            {
                return false;
            }

            foreach (Curve facade in facades)
            {
                if (!IsCurveOnBoundary(boundary, facade, tolerance))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Tests sample points, not whole curves. These are the start, end and length midpoint,
        /// plus the midpoint of each segment, so an L-shaped two-segment facade yields 5 samples.
        /// Each must lie within the tolerance of the boundary. Very short curves are rejected
        /// outright.
        /// </summary>
        private static bool IsCurveOnBoundary(Curve boundary, Curve curve, double tolerance)
        {
            if (boundary == null || curve == null || curve.IsShort(RhinoMath.ZeroTolerance))
            {
                return false;
            }

            // Check a few stable points instead of requiring the entire nested facade to be inside.
            List<Point3d> samplePoints = new List<Point3d> { curve.PointAtStart, curve.PointAtEnd };
            if (curve.NormalizedLengthParameter(0.5, out double middle))
            {
                samplePoints.Add(curve.PointAt(middle));
            }

            foreach (Curve segment in Extensions.SafeDuplicateSegments(curve))
            {
                if (segment.NormalizedLengthParameter(0.5, out double segmentMiddle))
                {
                    samplePoints.Add(segment.PointAt(segmentMiddle));
                }
            }

            foreach (Point3d samplePoint in samplePoints)
            {
                if (boundary.CPDistance(samplePoint) > tolerance)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A fresh reference-identity visited set is made for each plan, so geometry shared inside
        /// one plan is rotated once. Plans are never deduplicated across each other. A zero angle
        /// skips all work.
        /// </summary>
        private static void RotatePlans(IEnumerable<Plan> plans, double angleInRadians, ClipperLib.IntPoint anchor)
        {
            if (plans == null || angleInRadians.EqualDoubles(0))
            {
                return;
            }

            foreach (Plan plan in plans)
            {
                HashSet<object> visited = new HashSet<object>(new global::Utils.ReferenceEqualityComparer());
                RotatePlan(plan, anchor, angleInRadians, visited);
            }
        }

        /// <summary>
        /// Always returns a duplicate, even for a zero angle, so the caller's input curves stay
        /// unchanged.
        /// </summary>
        private static Curve RotateCurveRhino(Curve curve, double angleInRadians, Point3d center)
        {
            if (curve == null)
            {
                return null;
            }

            Curve duplicate = curve.DuplicateCurve();
            if (angleInRadians.EqualDoubles(0))
            {
                return duplicate;
            }

            duplicate.Rotate(angleInRadians, Vector3d.ZAxis, center);
            return duplicate;
        }

        /// <summary>
        /// Point3d is a value type, so transforming the local copy leaves the caller's point
        /// unchanged.
        /// </summary>
        private static Point3d RotatePointRhino(Point3d point, double angleInRadians, Point3d center)
        {
            if (angleInRadians.EqualDoubles(0))
            {
                return point;
            }

            Point3d rotated = point;
            Transform rotation = Transform.Rotation(angleInRadians, Vector3d.ZAxis, center);
            rotated.Transform(rotation);
            return rotated;
        }

        /// <summary>
        /// Returns the negated, length-weighted mean of each edge's direction folded into [-45°,
        /// 45°]. For a rectangle rotated 30°, the edges at 30°, 120°, 210° and -60° all fold to
        /// 30°, so the result is -30°. Rotating by that aligns the rectangle with the axes.
        /// </summary>
        private static double ComputeAxisAlignmentRotation(Curve boundary)
        {
            Curve[] segments = boundary.SafeDuplicateSegments();
            if (segments.Length == 0)
            {
                return 0;
            }

            double weightedAngle = 0;
            double totalLength = 0;
            double? referenceAngle = null;

            foreach (Curve segment in segments)
            {
                var start = segment.PointAtStart;
                var end = segment.PointAtEnd;
                double dx = end.X - start.X;
                double dy = end.Y - start.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                // Degenerate edges are skipped, so they add neither angle nor weight.
                if (length < 1e-6)
                {
                    continue;
                }

                double axisAngle = WrapToQuarterTurn(Math.Atan2(dy, dx));
                // Wrapped near the first edge's angle, so that edges at +45 and -45 degrees do not cancel out.
                referenceAngle ??= axisAngle;
                // Each angle is unfolded near the first edge's angle. Edges at 44° and -44° give
                // 44° and 46°, averaging 45° instead of 0°.
                axisAngle = referenceAngle.Value + WrapToQuarterTurn(axisAngle - referenceAngle.Value);
                weightedAngle += axisAngle * length;
                totalLength += length;
            }

            // A boundary made only of degenerate edges gives no rotation.
            if (totalLength < 1e-6)
            {
                return 0;
            }

            return -(weightedAngle / totalLength);
        }

        /// <summary>
        /// Folds an angle into [-π/4, π/4] modulo a quarter turn. For example, 100° becomes 10° and
        /// 80° becomes -10°. C#'s % keeps the sign of the dividend, so negative input is folded
        /// from below, and -60° becomes 30°.
        /// </summary>
        private static double WrapToQuarterTurn(double angle)
        {
            double quarterTurn = Math.PI / 2;
            double wrapped = angle % quarterTurn;
            if (wrapped > Math.PI / 4)
            {
                wrapped -= quarterTurn;
            }
            else if (wrapped < -Math.PI / 4)
            {
                wrapped += quarterTurn;
            }
            return wrapped;
        }

        /// <summary>
        /// After removing the global alignment angle, every non-degenerate edge must lie within
        /// atan(0.01), about 0.57°, of an axis. A curve whose edges are all degenerate returns
        /// false.
        /// </summary>
        private static bool IsRectilinearApproximately(Curve curve)
        {
            Curve[] segments = curve.SafeDuplicateSegments();
            if (segments.Length == 0)
            {
                return false;
            }

            double alignmentRotation = ComputeAxisAlignmentRotation(curve);
            double maxAllowedAngle = Math.Atan(0.01);
            bool anySegment = false;

            foreach (Curve segment in segments)
            {
                var start = segment.PointAtStart;
                var end = segment.PointAtEnd;
                double dx = end.X - start.X;
                double dy = end.Y - start.Y;

                if (Math.Sqrt(dx * dx + dy * dy) < 1e-6)
                {
                    continue;
                }

                anySegment = true;
                double axisAngle = WrapToQuarterTurn(Math.Atan2(dy, dx) + alignmentRotation);
                if (Math.Abs(axisAngle) > maxAllowedAngle)
                {
                    return false;
                }
            }

            return anySegment;
        }

        /// <summary>
        /// Integer check: the shorter of |dx| and |dy| may be at most 1% of the longer. An edge
        /// with dx 1000 and dy 5 passes (0.005), while dy 20 fails (0.02). Zero-length lines are
        /// skipped, so a polygon with no lines passes.
        /// </summary>
        private static bool IsAxisAlignedApproximately(PFPolygon polygon)
        {
            foreach (PFLine line in polygon.ExplodeToLines())
            {
                long dx = Math.Abs(line.End().X - line.Start().X);
                long dy = Math.Abs(line.End().Y - line.Start().Y);
                long longEdge = Math.Max(dx, dy);
                if (longEdge == 0)
                {
                    continue;
                }

                double ratio = (double)Math.Min(dx, dy) / longEdge;
                if (ratio > 0.01)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The extent comes from line endpoints. An empty polygon fails, so the min and max
        /// sentinels can never produce a width.
        /// </summary>
        private static bool IsWithinGenerateMaxDimension(PFPolygon polygon)
        {
            PFLine[] lines = polygon.ExplodeToLines();
            if (lines == null || lines.Length == 0)
            {
                return false;
            }

            long minX = long.MaxValue;
            long maxX = long.MinValue;
            long minY = long.MaxValue;
            long maxY = long.MinValue;

            foreach (PFLine line in lines)
            {
                ClipperLib.IntPoint start = line.Start();
                ClipperLib.IntPoint end = line.End();

                minX = Math.Min(minX, Math.Min(start.X, end.X));
                maxX = Math.Max(maxX, Math.Max(start.X, end.X));
                minY = Math.Min(minY, Math.Min(start.Y, end.Y));
                maxY = Math.Max(maxY, Math.Max(start.Y, end.Y));
            }

            long width = maxX - minX;
            long height = maxY - minY;
            return width <= Planning.Generate.Settings.maxDimension && height <= Planning.Generate.Settings.maxDimension;
        }

        /// <summary>
        /// Prediction runs only if at least one count is negative, and only once for all counts. If
        /// it throws, the branch fails with feedback rather than the whole solve.
        /// </summary>
        private static Program? BuildProgram(
            ConvertInput convertedInput,
            Country country,
            int beds,
            int baths,
            int wc,
            int storage,
            int kitchen,
            int walkInCloset,
            int meterbox,
            out string feedback)
        {
            feedback = "Successful";

            Dictionary<string, int> predictedProgram = null;
            if (beds < 0 || baths < 0 || wc < 0 || storage < 0 || kitchen < 0 || walkInCloset < 0 || meterbox < 0)
            {
                try
                {
                    predictedProgram = Planning.Generate.PredictProgram.Run(
                        convertedInput.Boundary,
                        convertedInput.Facades,
                        convertedInput.EntrancePoints.First(),
                        country);
                }
                catch
                {
                    feedback = "Could not predict a room program from the input geometry.";
                    return null;
                }
            }

            // Prediction keys differ from the parameter names in places, for example the meter box
            // is read from "FuseBox". The bounds here match the ones used at input time.
            int resolvedBeds = ValueOrPrediction(beds, predictedProgram, "Bed", 0, 4);
            int resolvedBaths = ValueOrPrediction(baths, predictedProgram, "Bath", 1, 4);
            int resolvedWc = ValueOrPrediction(wc, predictedProgram, "WC", 0, 1);
            int resolvedStorage = ValueOrPrediction(storage, predictedProgram, "Storage", 0, 1);
            int resolvedKitchen = ValueOrPrediction(kitchen, predictedProgram, "Kitchen", 0, 1);
            int resolvedWalkInCloset = ValueOrPrediction(walkInCloset, predictedProgram, "WalkInCloset", 0, 1);
            int resolvedMeterbox = ValueOrPrediction(meterbox, predictedProgram, "FuseBox", 0, 1);

            return new Program(
                resolvedBeds,
                resolvedBaths,
                resolvedWc,
                resolvedStorage,
                resolvedKitchen,
                resolvedWalkInCloset,
                resolvedMeterbox,
                0);
        }

        /// <summary>
        /// An explicit value wins and is capped. A missing prediction or key gives min, so baths
        /// set to -1 with no "Bath" key resolves to 1. A predicted value is capped into the same
        /// range.
        /// </summary>
        private static int ValueOrPrediction(int explicitValue, Dictionary<string, int> predictedProgram, string key, int min, int max)
        {
            if (explicitValue >= 0)
            {
                return explicitValue.CapValue(min, max);
            }

            if (predictedProgram == null || !predictedProgram.TryGetValue(key, out int predictedValue))
            {
                return min;
            }

            return predictedValue.CapValue(min, max);
        }
        
        private static HttpClient CreateGenerateHttpClient()
        {
            var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(30);
            return client;
        }

        /// <summary>
        /// Looks up the memory cache first, then the disk cache, which is used only if it holds
        /// exactly `tries` responses, and finally the network. A deep copy of the input is taken
        /// before the attempts so parsing always uses unmodified geometry. Results are cached only
        /// when every attempt returned a non-blank response string.
        /// </summary>
        private static Result GeneratePlans(Input input, int tries)
        {
            if (tries <= 0)
            {
                return new Result(new List<Plan>(), DefaultNoPlansFeedback);
            }

            Input originalInput = input.DeepCopy();
            string responseCacheKey = CreateGenerateCacheKey(input, tries);
            string resultMemoryCacheKey = CreateGenerateResultMemoryCacheKey(responseCacheKey, tries);
            // Returns the cached Result instance itself. Callers must copy before mutating, as
            // TransformAndRotateResult does.
            if (TryGetGenerateResultFromMemoryCache(resultMemoryCacheKey, out Result memoryCachedResult))
            {
                return memoryCachedResult;
            }

            if (GenerateResponseCache.TryGet(responseCacheKey, out List<string> cachedResponseStrings) &&
                cachedResponseStrings.Count == tries)
            {
                Result cachedResult = BuildResultFromResponseStrings(originalInput, cachedResponseStrings);
                SetGenerateResultMemoryCache(resultMemoryCacheKey, cachedResult);
                return cachedResult;
            }

            // These ServicePointManager values are process-wide and are set again on every network
            // pass, so they also affect other HTTP traffic in the same process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.UseNagleAlgorithm = false;
            System.Net.ServicePointManager.DefaultConnectionLimit = Math.Max(
                System.Net.ServicePointManager.DefaultConnectionLimit,
                tries);

            // Each attempt gets its own copy with a distinct TryIndex, and all attempts run at
            // once. Blocking with GetResult is safe here because the awaits use
            // ConfigureAwait(false), so no continuation needs the blocked thread.
            Tuple<bool, Plan, string, string>[] attemptResults = Task.WhenAll(Enumerable.Range(0, tries).Select(async i =>
            {
                Input attemptInput = input.DeepCopy();
                attemptInput.Settings.TryIndex = i;
                return await TryGenerateSingleAsync(originalInput, attemptInput).ConfigureAwait(false);
            })).GetAwaiter().GetResult();

            // Item4 holds the raw response. Failures built without one, such as HTTP errors,
            // timeouts and usage-limit replies, have a null response, which stops the set from
            // reaching `tries` and being cached.
            List<string> responseStrings = attemptResults
                .Select(result => result.Item4)
                .Where(responseString => !string.IsNullOrWhiteSpace(responseString))
                .ToList();
            if (responseStrings.Count == tries)
            {
                GenerateResponseCache.Set(responseCacheKey, responseStrings);
            }

            Result result = BuildResultFromAttemptResults(attemptResults);
            if (responseStrings.Count == tries)
            {
                SetGenerateResultMemoryCache(resultMemoryCacheKey, result);
            }
            return result;
        }

        private static bool TryGetGenerateResultFromMemoryCache(string key, out Result result)
        {
            lock (GenerateResultMemoryCacheLock)
            {
                return GenerateResultMemoryCache.TryGetValue(key, out result);
            }
        }

        private static void SetGenerateResultMemoryCache(string key, Result result)
        {
            if (result == null)
            {
                return;
            }

            lock (GenerateResultMemoryCacheLock)
            {
                if (!GenerateResultMemoryCache.ContainsKey(key))
                {
                    while (GenerateResultMemoryCache.Count >= GenerateResultMemoryCacheCapacity &&
                        GenerateResultMemoryCacheOrder.Count > 0)
                    {
                        string oldestKey = GenerateResultMemoryCacheOrder.Dequeue();
                        GenerateResultMemoryCache.Remove(oldestKey);
                    }

                    GenerateResultMemoryCacheOrder.Enqueue(key);
                }

                GenerateResultMemoryCache[key] = result;
            }
        }

        /// <summary>
        /// The key is built from a copy with the email blanked and TryIndex reset to 0. Identical
        /// geometry and preferences therefore share one key for a given attempt count, whoever
        /// sends them.
        /// </summary>
        private static string CreateGenerateCacheKey(Input input, int tries)
        {
            Input keyInput = input.DeepCopy();
            keyInput.EmailAddress = "";
            keyInput.Settings.TryIndex = 0;
            string inputJson = IO.Serialize(new Total(keyInput), true);
            return GenerateResponseCache.CreateKey(inputJson, tries);
        }

        /// <summary>
        /// Adds the serialized custom settings to the response key. A settings change misses the
        /// memory cache but can still hit the disk cache, and the stored responses are then parsed
        /// again under the new settings.
        /// </summary>
        private static string CreateGenerateResultMemoryCacheKey(string responseCacheKey, int tries)
        {
            string filterJson = IO.Serialize(CustomSettingsPresenter.CustomSettings, false);
            return GenerateResponseCache.CreateKey(responseCacheKey + "\n" + filterJson, tries);
        }

        /// <summary>
        /// Parses cached responses in parallel. AsOrdered keeps attempt order, so deduplication
        /// keeps the same first plan as a live run would.
        /// </summary>
        private static Result BuildResultFromResponseStrings(Input originalInput, IEnumerable<string> responseStrings)
        {
            Tuple<bool, Plan, string, string>[] attemptResults = responseStrings
                .AsParallel()
                .AsOrdered()
                .Select(responseString => TryCreatePlanFromResponse(originalInput, responseString))
                .ToArray();

            return BuildResultFromAttemptResults(attemptResults);
        }

        /// <summary>
        /// Deduplicates successful plans, completes them, and chooses feedback by priority: any
        /// usage-limit message first (the last one seen wins), then "Successful" if any plan
        /// completed, then the first failure message. For example, two parse failures followed by a
        /// usage-limit failure report the usage-limit text, even if plans exist.
        /// </summary>
        private static Result BuildResultFromAttemptResults(IEnumerable<Tuple<bool, Plan, string, string>> attemptResults)
        {
            List<Plan> plans = new List<Plan>();
            string feedback = DefaultNoPlansFeedback;
            string usageLimitFeedback = "";

            foreach (var result in attemptResults)
            {
                bool success = result.Item1;
                Plan generatedPlan = result.Item2;
                string resultFeedback = result.Item3;

                if (!success)
                {
                    if (IsUsageLimitFeedback(resultFeedback))
                    {
                        usageLimitFeedback = resultFeedback;
                    }
                    if (feedback == DefaultNoPlansFeedback && !string.IsNullOrWhiteSpace(resultFeedback))
                    {
                        feedback = resultFeedback;
                    }
                    continue;
                }

                // Plans are compared with every plan kept so far, and the first of each equivalent
                // group is kept.
                if (generatedPlan != null && !plans.Any(existing => Same(existing, generatedPlan)))
                {
                    plans.Add(generatedPlan);
                }
            }

            // Completion runs per plan in parallel. Each plan is a distinct object, so the work
            // does not share mutable state across items.
            var completionResults = plans
                .AsParallel()
                .AsOrdered()
                .Select(TryCompleteGeneratedPlan)
                .ToList();

            var successfulCompletedPlans = completionResults
                .Where(result => result.Item1)
                .Select(result => result.Item2)
                .ToList();

            // A completion error is used as feedback only if no attempt already supplied one.
            var firstFailedCompletion = completionResults.FirstOrDefault(result => !result.Item1);
            if (feedback == DefaultNoPlansFeedback && firstFailedCompletion != null)
            {
                feedback = firstFailedCompletion.Item3;
            }

            bool anyCompleted = successfulCompletedPlans.Count > 0;
            string finalFeedback = !string.IsNullOrWhiteSpace(usageLimitFeedback)
                ? usageLimitFeedback
                : anyCompleted
                    ? "Successful"
                    : feedback;

            return new Result(successfulCompletedPlans, finalFeedback);
        }

        /// <summary>
        /// Turns any exception from CompletePlan into a failed tuple, so one bad plan cannot abort
        /// the whole result.
        /// </summary>
        private static Tuple<bool, Plan, string> TryCompleteGeneratedPlan(Plan plan)
        {
            try
            {
                ParseInput.CompletePlan(plan, false);
                return Tuple.Create(true, plan, "Successful");
            }
            catch (Exception ex)
            {
                return Tuple.Create(false, (Plan)null, "Generation response failed: " + ex.Message);
            }
        }

        private static bool IsUsageLimitFeedback(string feedback)
        {
            return !string.IsNullOrWhiteSpace(feedback) &&
                feedback.StartsWith(UsageLimitFeedbackPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// The optional response string decides whether this failure still counts toward a
        /// complete, cacheable response set.
        /// </summary>
        private static Tuple<bool, Plan, string, string> GenerateFailure(string feedback, string responseString = null)
        {
            return Tuple.Create(false, (Plan)null, feedback, responseString);
        }

        private static Tuple<bool, Plan, string, string> GenerateSuccess(Plan plan, string responseString)
        {
            return Tuple.Create(true, plan, "Successful", responseString);
        }
        
        /// <summary>
        /// Posts the serialized attempt input as JSON and reads the body. On a non-success status,
        /// the body (or the status code and reason when the body is blank) becomes feedback, with
        /// no response string. Timeouts from the 30-second client limit surface as
        /// TaskCanceledException.
        /// </summary>
        private static async Task<Tuple<bool, Plan, string, string>> TryGenerateSingleAsync(Input originalInput, Input input)
        {            
            try
            {
                string serializedInput = IO.Serialize(new Total(input), true);
                string resultString = "";
                using (var content = new StringContent(serializedInput, System.Text.Encoding.UTF8, "application/json"))
                using (var response = await GenerateHttpClient.PostAsync(HP.GenerateEndpoint, content).ConfigureAwait(false))
                {
                    resultString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        return GenerateFailure(
                            string.IsNullOrWhiteSpace(resultString)
                                ? "Generation request failed: " + (int)response.StatusCode + " " + response.ReasonPhrase
                                : resultString,
                            null);
                    }
                }

                // Parsing is checked against originalInput, which shares geometry with every
                // attempt and differs only in TryIndex.
                return TryCreatePlanFromResponse(originalInput, resultString);
            }
            catch (TaskCanceledException ex)
            {
                return GenerateFailure("Generation request timed out: " + ex.Message);
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                return GenerateFailure("Generation request failed: " + ex.Message);
            }
            catch (Exception ex)
            {
                return GenerateFailure("Generation request failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns one response string into a plan. A service refusal keeps the raw string, so it can
        /// still be cached, unless it is a usage-limit message. Rooms must be axis-aligned, walls
        /// are built from shared room edges, and the entrance is snapped to the request's boundary.
        /// The plan must parse and pass the settings-based room validation.
        /// </summary>
        private static Tuple<bool, Plan, string, string> TryCreatePlanFromResponse(Input originalInput, string resultString)
        {
            try
            {
                Output output = IO.SafeDeserialize<Output>(resultString, true, out bool ok);
                if (output == null || !ok)
                {
                    return GenerateFailure("Could not parse response from generation service.", resultString);
                }

                if (!output.ok)
                {
                    string feedback = string.IsNullOrWhiteSpace(output.feedback) ? "Generation service did not return a valid plan." : output.feedback;
                    return IsUsageLimitFeedback(feedback)
                        ? GenerateFailure(feedback)
                        : GenerateFailure(feedback, resultString);
                }

                if (output.Rooms == null || output.Entrance == null)
                {
                    return GenerateFailure("Generation service returned empty geometry.", resultString);
                }

                if (!AreRoomsAxisAlignedApproximately(output.Rooms))
                {
                    return GenerateFailure("Generated internal geometry is not axis aligned.", resultString);
                }

                // The walls come from the request boundary and the returned rooms, so the plan
                // geometry stays in the aligned frame used for generation.
                var internalWallLines = CreateInternalWalls(originalInput.Geometry.Boundary, output.Rooms);

                output.Entrance.SnapTo(originalInput.Geometry.Boundary);
                ParseInput parseInput = new ParseInput(
                    originalInput.Geometry.Boundary,
                    internalWallLines,
                    originalInput.Geometry.Facades,
                    output.Entrance.ToIntPoint());

                var flatRooms = output.GetFlatRooms();
                var finalPlan = parseInput.MakePlanGeometry(false, flatRooms.Item1, flatRooms.Item2);
                if (finalPlan == null || !finalPlan.Meta.ParsedInputToRoomsCorrectly)
                {
                    return GenerateFailure("Generated room layout could not be parsed into a valid plan.", resultString);
                }

                if (!Generate.ValidatePlanAgainstSettings(finalPlan))
                {
                    return GenerateFailure("Generated plan does not satisfy active TorbeFen room-size filters.", resultString);
                }

                return GenerateSuccess(finalPlan, resultString);
            }
            catch (Exception ex)
            {
                return GenerateFailure("Generation response failed: " + ex.Message, resultString);
            }
        }

        /// <summary>
        /// Two plans count as the same when they have equal room counts and their sorted per-room
        /// values match within 1e-5. Each value is the room's area plus the KnownIndexes entry for
        /// its function, so rooms with equal area but different functions usually produce different
        /// values.
        /// </summary>
        private static bool Same(Plan a, Plan b)
        {
            if (a.Rooms.Length != b.Rooms.Length)
            {
                return false;
            }

            List<double> aAreas = a.Rooms.Select(r => r.Boundary.Area() + RoomFunctions.KnownIndexes[r.RoomFunction]).OrderBy(v => v).ToList();
            List<double> bAreas = b.Rooms.Select(r => r.Boundary.Area() + RoomFunctions.KnownIndexes[r.RoomFunction]).OrderBy(v => v).ToList();

            return Similarity.Same(aAreas, bAreas, Common.EqualDoubles, 1e-05);
        }

        /// <summary>
        /// Gathers every non-degenerate room edge, passes the list through RemoveDuplicates, and
        /// keeps only the lines that FilterOnFullContainment accepts for the boundary. The result
        /// is returned as polylines for ParseInput.
        /// </summary>
        private static IEnumerable<PFPolyline> CreateInternalWalls(PFPolygon boundary, Dictionary<string, PFPolygon[]> rooms)
        {
            var roomEdges = rooms.GetFlattenedValues()
                .SelectMany(roomPolygon => roomPolygon.ExplodeToLines())
                .Where(l => l.Length() > 0)
                .ToList();
            var sharedEdges = Geo.RemoveDuplicates(roomEdges);

            return boundary.FilterOnFullContainment(sharedEdges).Select(l => l.ToPolyline());
        }

        /// <summary>
        /// A null room dictionary fails. Otherwise every room polygon must pass the same 1% slope
        /// test as the boundary.
        /// </summary>
        private static bool AreRoomsAxisAlignedApproximately(Dictionary<string, PFPolygon[]> rooms)
        {
            if (rooms == null)
            {
                return false;
            }

            return rooms.GetFlattenedValues().All(IsAxisAlignedApproximately);
        }

        /// <summary>
        /// Node tuples hold the float geometry, the branch index and the two cluster keys. Invalid
        /// branches are left out, which is why callers read a node's Item2 to find its branch.
        /// </summary>
        private static DAG<Tuple<InputGeometryFloat, int, int, int>, EnrichedEdge<TransformFloat>> FindClusters(BranchGenerationInput[] branchInputs)
        {
            var allInputIndexed = new List<Tuple<InputGeometryFloat, int, int, int>>();
            for (int i = 0; i < branchInputs.Length; i++)
            {
                var branchInput = branchInputs[i];
                if (branchInput == null || !branchInput.IsValid)
                {
                    continue;
                }

                allInputIndexed.Add(Tuple.Create(
                    branchInput.InputGeometryFloat,
                    i,
                    branchInput.ClusterPreferenceA,
                    branchInput.ClusterPreferenceB));
            }
            return ClusterInputs.Run(allInputIndexed);
        }

        /// <summary>
        /// Copies the root's plans and drops their drawings. It then reflects, rotates about the
        /// origin and translates by the cluster transform in the aligned frame, rebuilds the
        /// drawings, and finally rotates everything, drawings included, back by the branch's own
        /// angle. Changing this order would misplace plans or leave drawings out of sync.
        /// </summary>
        private static Result TransformAndRotateResult(
            Result uniqueResult,
            TransformFloat transformToBranch,
            BranchGenerationInput branchInput)
        {
            if (uniqueResult == null)
            {
                return new Result(new List<Plan>(), DefaultNoPlansFeedback);
            }

            List<Plan> transformedPlans = DeepCopyPlans(uniqueResult.Plans);
            // With drawings dropped, the cluster transforms skip them (MarkVisited ignores null),
            // and EnsureDrawings rebuilds them from the transformed geometry.
            InvalidateDrawings(transformedPlans);

            // The identity transform is cheap: a zero rotation and a zero translation both return
            // early.
            if (transformedPlans.Any() && transformToBranch != null)
            {
                if (transformToBranch.Reflection)
                {
                    ReflectPlans(transformedPlans);
                }

                RotatePlans(transformedPlans, transformToBranch.Rotation, Geo.origin);
                TranslatePlans(transformedPlans, new ClipperLib.IntPoint(transformToBranch.Translation.X, transformToBranch.Translation.Y));
            }

            EnsureDrawings(transformedPlans);

            RotatePlans(transformedPlans, branchInput.RotateBackAngle, branchInput.RotateBackAnchor);
            string resultFeedback = string.IsNullOrWhiteSpace(uniqueResult.Feedback) ? "Successful" : uniqueResult.Feedback;
            return new Result(transformedPlans, resultFeedback);
        }

        private static List<Plan> DeepCopyPlans(IEnumerable<Plan> plans)
        {
            List<Plan> copies = new List<Plan>();
            if (plans == null)
            {
                return copies;
            }

            foreach (Plan plan in plans)
            {
                if (plan == null)
                {
                    continue;
                }

                copies.Add(plan.Copy());
            }

            return copies;
        }

        /// <summary>
        /// A zero translation is skipped. As with rotation, each plan gets its own visited set.
        /// </summary>
        private static void TranslatePlans(IEnumerable<Plan> plans, ClipperLib.IntPoint translation)
        {
            if (plans == null || (translation.X == 0 && translation.Y == 0))
            {
                return;
            }

            foreach (Plan plan in plans)
            {
                HashSet<object> visited = new HashSet<object>(new global::Utils.ReferenceEqualityComparer());
                TranslatePlan(plan, translation, visited);
            }
        }

        /// <summary>
        /// A plan with an AssetPlan is rotated as a whole through Plan.Rotate. Otherwise every
        /// reachable geometry and furniture object is rotated once, with the visited set preventing
        /// double transforms of shared instances. The drawing is rotated last if one exists.
        /// </summary>
        private static void RotatePlan(Plan plan, ClipperLib.IntPoint anchor, double angleInRadians, ISet<object> visited)
        {
            if (!MarkVisited(plan, visited))
            {
                return;
            }

            if (plan.AssetPlan != null)
            {
                plan.Rotate(anchor, angleInRadians);
                return;
            }

            TransformPlanReferences(plan, visited, geometry =>
            {
                geometry.Rotate(anchor, angleInRadians);
            }, furniturePoint =>
            {
                furniturePoint.Rotate(anchor, angleInRadians);
            }, furnitureLine =>
            {
                furnitureLine.Rotate(anchor, angleInRadians);
            }, furnitureCorner =>
            {
                furnitureCorner.Rotate(anchor, angleInRadians);
            }, doorPoint =>
            {
                doorPoint.Rotate(anchor, angleInRadians);
            });

            if (MarkVisited(plan.Drawing, visited))
            {
                plan.Drawing.Rotate(anchor, angleInRadians);
            }
        }

        /// <summary>
        /// Unlike rotation, translation always walks all references. It then also shifts the
        /// drawing and, if present, the AssetPlan, converted to a Point2D.
        /// </summary>
        private static void TranslatePlan(Plan plan, ClipperLib.IntPoint translation, ISet<object> visited)
        {
            if (!MarkVisited(plan, visited))
            {
                return;
            }

            TransformPlanReferences(plan, visited, geometry =>
            {
                geometry.Translate(translation);
            }, furniturePoint =>
            {
                // Furniture and door items may have no inner geometry, so null-conditional calls
                // skip those items.
                furniturePoint.Point?.Translate(translation);
            }, furnitureLine =>
            {
                furnitureLine.Polyline?.Translate(translation);
            }, furnitureCorner =>
            {
                furnitureCorner.Line?.Translate(translation);
            }, doorPoint =>
            {
                doorPoint.Point?.Translate(translation);
            });

            if (MarkVisited(plan.Drawing, visited))
            {
                plan.Drawing.Translate(translation);
            }

            if (plan.AssetPlan != null && MarkVisited(plan.AssetPlan, visited))
            {
                plan.AssetPlan.Translate(translation.ToPoint2D());
            }
        }

        /// <summary>
        /// Visits plan-level geometry first and then each room. Objects shared between a plan and
        /// its rooms are transformed only at their first visit.
        /// </summary>
        private static void TransformPlanReferences(
            Plan plan,
            ISet<object> visited,
            Action<PFMultiPoint> transformGeometry,
            Action<FurniturePoint> transformFurniturePoint,
            Action<FurnitureLine> transformFurnitureLine,
            Action<FurnitureCorner> transformFurnitureCorner,
            Action<DoorPoint> transformDoorPoint)
        {
            TransformGeometry(plan.Boundary, visited, transformGeometry);
            TransformGeometryCollection(plan.Facades, visited, transformGeometry);
            TransformFurniturePoint(plan.Entrance, visited, transformFurniturePoint);
            TransformGeometryCollection(plan.BackWall, visited, transformGeometry);
            TransformGeometryCollection(plan.NonRoomWall, visited, transformGeometry);
            TransformGeometryCollection(plan.InteriorWall, visited, transformGeometry);
            TransformGeometryCollection(plan.VirtualDividers, visited, transformGeometry);

            if (plan.Rooms != null)
            {
                foreach (Room room in plan.Rooms)
                {
                    TransformRoomReferences(
                        room,
                        visited,
                        transformGeometry,
                        transformFurniturePoint,
                        transformFurnitureLine,
                        transformFurnitureCorner,
                        transformDoorPoint);
                }
            }
        }

        /// <summary>
        /// Covers room outline and walls, the entrance door point, every furniture option set, and
        /// the lines of every door option. A room reachable from several places is processed only
        /// once.
        /// </summary>
        private static void TransformRoomReferences(
            Room room,
            ISet<object> visited,
            Action<PFMultiPoint> transformGeometry,
            Action<FurniturePoint> transformFurniturePoint,
            Action<FurnitureLine> transformFurnitureLine,
            Action<FurnitureCorner> transformFurnitureCorner,
            Action<DoorPoint> transformDoorPoint)
        {
            if (!MarkVisited(room, visited))
            {
                return;
            }

            TransformGeometry(room.Boundary, visited, transformGeometry);
            TransformGeometryCollection(room.Facade, visited, transformGeometry);
            TransformGeometryCollection(room.BackWall, visited, transformGeometry);
            TransformGeometryCollection(room.InternalWall, visited, transformGeometry);
            TransformGeometryCollection(room.NonRoomWall, visited, transformGeometry);
            TransformDoorPoint(room.Entrance, visited, transformDoorPoint);

            if (room.FurnitureDesigner?.FurnitureOptions != null)
            {
                foreach (FurnitureSet furnitureSet in room.FurnitureDesigner.FurnitureOptions)
                {
                    TransformFurnitureSetReferences(
                        furnitureSet,
                        visited,
                        transformFurniturePoint,
                        transformFurnitureLine,
                        transformFurnitureCorner);
                }
            }

            if (room.DoorDesigner?.DoorOptions != null)
            {
                foreach (DoorLine doorLine in room.DoorDesigner.DoorOptions)
                {
                    TransformDoorLine(doorLine, visited, transformGeometry);
                }
            }
        }

        /// <summary>
        /// Each furniture set is processed once per plan. Its points, polylines and corners are
        /// each passed to their own transform.
        /// </summary>
        private static void TransformFurnitureSetReferences(
            FurnitureSet furnitureSet,
            ISet<object> visited,
            Action<FurniturePoint> transformFurniturePoint,
            Action<FurnitureLine> transformFurnitureLine,
            Action<FurnitureCorner> transformFurnitureCorner)
        {
            if (!MarkVisited(furnitureSet, visited))
            {
                return;
            }

            if (furnitureSet.Points != null)
            {
                foreach (FurniturePoint furniturePoint in furnitureSet.Points)
                {
                    TransformFurniturePoint(furniturePoint, visited, transformFurniturePoint);
                }
            }

            if (furnitureSet.Polys != null)
            {
                foreach (FurnitureLine furnitureLine in furnitureSet.Polys)
                {
                    TransformFurnitureLine(furnitureLine, visited, transformFurnitureLine);
                }
            }

            if (furnitureSet.Corners != null)
            {
                foreach (FurnitureCorner furnitureCorner in furnitureSet.Corners)
                {
                    TransformFurnitureCorner(furnitureCorner, visited, transformFurnitureCorner);
                }
            }
        }

        /// <summary>
        /// The inner point is marked before the transform, so any later visit of that same instance
        /// through the visited set is skipped.
        /// </summary>
        private static void TransformFurniturePoint(FurniturePoint furniturePoint, ISet<object> visited, Action<FurniturePoint> transform)
        {
            if (!MarkVisited(furniturePoint, visited))
            {
                return;
            }

            MarkVisited(furniturePoint.Point, visited);
            transform(furniturePoint);
        }

        private static void TransformFurnitureLine(FurnitureLine furnitureLine, ISet<object> visited, Action<FurnitureLine> transform)
        {
            if (!MarkVisited(furnitureLine, visited))
            {
                return;
            }

            transform(furnitureLine);
        }

        private static void TransformFurnitureCorner(FurnitureCorner furnitureCorner, ISet<object> visited, Action<FurnitureCorner> transform)
        {
            if (!MarkVisited(furnitureCorner, visited))
            {
                return;
            }

            transform(furnitureCorner);
        }

        /// <summary>
        /// If the inner point is null or already visited, the transform is skipped, so a point
        /// shared with other geometry never moves twice.
        /// </summary>
        private static void TransformDoorPoint(DoorPoint doorPoint, ISet<object> visited, Action<DoorPoint> transform)
        {
            if (!MarkVisited(doorPoint, visited))
            {
                return;
            }

            if (!MarkVisited(doorPoint.Point, visited))
            {
                return;
            }

            transform(doorPoint);
        }

        /// <summary>
        /// Door options carry only a line, which is handled like any other plan geometry.
        /// </summary>
        private static void TransformDoorLine(DoorLine doorLine, ISet<object> visited, Action<PFMultiPoint> transformGeometry)
        {
            if (!MarkVisited(doorLine, visited))
            {
                return;
            }

            TransformGeometry(doorLine.Line, visited, transformGeometry);
        }

        /// <summary>
        /// Null collections are ignored. Each element goes through TransformGeometry, which skips
        /// null and already-visited instances.
        /// </summary>
        private static void TransformGeometryCollection<T>(IEnumerable<T> geometries, ISet<object> visited, Action<PFMultiPoint> transformGeometry)
            where T : PFMultiPoint
        {
            if (geometries == null)
            {
                return;
            }

            foreach (T geometry in geometries)
            {
                TransformGeometry(geometry, visited, transformGeometry);
            }
        }

        private static void TransformGeometry(PFMultiPoint geometry, ISet<object> visited, Action<PFMultiPoint> transform)
        {
            if (!MarkVisited(geometry, visited))
            {
                return;
            }

            transform(geometry);
        }
        
        /// <summary>
        /// Applies the cluster's reflection by calling MirrorYZ on each reachable object, with one
        /// visited set per plan. AssetPlan receives no special treatment here.
        /// </summary>
        private static void ReflectPlans(IEnumerable<Plan> plans)
        {
            if (plans == null)
            {
                return;
            }

            foreach (Plan plan in plans)
            {
                HashSet<object> visited = new HashSet<object>(new global::Utils.ReferenceEqualityComparer());
                ReflectPlan(plan, visited);
            }
        }

        /// <summary>
        /// Mirrors the same plan-level members as TransformPlanReferences, then each room.
        /// </summary>
        private static void ReflectPlan(Plan plan, ISet<object> visited)
        {
            if (!MarkVisited(plan, visited))
            {
                return;
            }

            MirrorGeometry(plan.Boundary, visited);
            MirrorGeometryCollection(plan.Facades, visited);
            MirrorFurniturePoint(plan.Entrance, visited);
            MirrorGeometryCollection(plan.BackWall, visited);
            MirrorGeometryCollection(plan.NonRoomWall, visited);
            MirrorGeometryCollection(plan.InteriorWall, visited);
            MirrorGeometryCollection(plan.VirtualDividers, visited);

            if (plan.Rooms != null)
            {
                foreach (Room room in plan.Rooms)
                {
                    ReflectRoom(room, visited);
                }
            }
        }

        private static void ReflectRoom(Room room, ISet<object> visited)
        {
            if (!MarkVisited(room, visited))
            {
                return;
            }

            MirrorGeometry(room.Boundary, visited);
            MirrorGeometryCollection(room.Facade, visited);
            MirrorGeometryCollection(room.BackWall, visited);
            MirrorGeometryCollection(room.InternalWall, visited);
            MirrorGeometryCollection(room.NonRoomWall, visited);
            MirrorDoorPoint(room.Entrance, visited);

            if (room.FurnitureDesigner?.FurnitureOptions != null)
            {
                foreach (FurnitureSet furnitureSet in room.FurnitureDesigner.FurnitureOptions)
                {
                    MirrorFurnitureSet(furnitureSet, visited);
                }
            }

            if (room.DoorDesigner?.DoorOptions != null)
            {
                foreach (var doorLine in room.DoorDesigner.DoorOptions)
                {
                    // A null door line is passed through safely, because MarkVisited returns false
                    // for null.
                    MirrorGeometry(doorLine?.Line, visited);
                }
            }

            // Rebuild the snapper caches after all furniture/door mirroring.
            room.RefreshCornerSnapper();
        }

        /// <summary>
        /// The mirror counterpart of TransformFurnitureSetReferences, with the same once-per-plan
        /// guard.
        /// </summary>
        private static void MirrorFurnitureSet(FurnitureSet furnitureSet, ISet<object> visited)
        {
            if (!MarkVisited(furnitureSet, visited))
            {
                return;
            }

            if (furnitureSet.Points != null)
            {
                foreach (FurniturePoint furniturePoint in furnitureSet.Points)
                {
                    MirrorFurniturePoint(furniturePoint, visited);
                }
            }

            if (furnitureSet.Polys != null)
            {
                foreach (FurnitureLine furnitureLine in furnitureSet.Polys)
                {
                    MirrorFurnitureLine(furnitureLine, visited);
                }
            }

            if (furnitureSet.Corners != null)
            {
                foreach (FurnitureCorner furnitureCorner in furnitureSet.Corners)
                {
                    MirrorFurnitureCorner(furnitureCorner, visited);
                }
            }
        }

        /// <summary>
        /// The inner point is marked first, matching TransformFurniturePoint, and the furniture
        /// point then mirrors itself.
        /// </summary>
        private static void MirrorFurniturePoint(FurniturePoint furniturePoint, ISet<object> visited)
        {
            if (!MarkVisited(furniturePoint, visited))
            {
                return;
            }

            MarkVisited(furniturePoint.Point, visited);
            furniturePoint.MirrorYZ();
        }

        private static void MirrorFurnitureLine(FurnitureLine furnitureLine, ISet<object> visited)
        {
            if (!MarkVisited(furnitureLine, visited))
            {
                return;
            }

            furnitureLine.MirrorYZ();
        }

        private static void MirrorFurnitureCorner(FurnitureCorner furnitureCorner, ISet<object> visited)
        {
            if (!MarkVisited(furnitureCorner, visited))
            {
                return;
            }

            furnitureCorner.MirrorYZ();
        }

        /// <summary>
        /// The point is mirrored only on its first visit, but the Mirrored flag is toggled whenever
        /// the door point itself is first visited. Each door point therefore flips its flag exactly
        /// once per reflection.
        /// </summary>
        private static void MirrorDoorPoint(DoorPoint doorPoint, ISet<object> visited)
        {
            if (!MarkVisited(doorPoint, visited))
            {
                return;
            }

            if (MarkVisited(doorPoint.Point, visited))
            {
                doorPoint.Point?.MirrorYZ();
            }
            doorPoint.Mirrored = !doorPoint.Mirrored;
        }

        private static void MirrorGeometryCollection<T>(IEnumerable<T> geometries, ISet<object> visited)
            where T : PFMultiPoint
        {
            if (geometries == null)
            {
                return;
            }

            foreach (T geometry in geometries)
            {
                MirrorGeometry(geometry, visited);
            }
        }

        private static void MirrorGeometry(PFMultiPoint geometry, ISet<object> visited)
        {
            if (!MarkVisited(geometry, visited))
            {
                return;
            }

            geometry.MirrorYZ();
        }

        /// <summary>
        /// Returns true only the first time a non-null instance is seen. The set's
        /// reference-identity comparer makes equal but distinct objects count as separate.
        /// </summary>
        private static bool MarkVisited(object instance, ISet<object> visited)
        {
            if (instance == null)
            {
                return false;
            }

            return visited.Add(instance);
        }

        /// <summary>
        /// Drops each plan's drawing so it is rebuilt from geometry after the cluster transform.
        /// </summary>
        private static void InvalidateDrawings(IEnumerable<Plan> plans)
        {
            if (plans == null)
            {
                return;
            }

            foreach (Plan plan in plans)
            {
                if (plan == null)
                {
                    continue;
                }

                plan.Drawing = null;
            }
        }

        /// <summary>
        /// Rebuilds only the drawings that are missing, leaving existing ones in place.
        /// </summary>
        private static void EnsureDrawings(IEnumerable<Plan> plans)
        {
            if (plans == null)
            {
                return;
            }

            foreach (Plan plan in plans)
            {
                if (plan == null || plan.Drawing != null)
                {
                    continue;
                }

                plan.MakeDrawing();
            }
        }

        /// <summary>
        /// Packs the program into bits: beds 0–2, baths 3–5, WC 6, storage 7, kitchen 8, walk-in
        /// closet 9, fuse box 10, shaft 11. For example, 2 beds, 1 bath, WC and kitchen give 2 | 8
        /// | 64 | 256 = 330. Counts above the bit width are capped first.
        /// </summary>
        private static int PackProgramForCluster(Program program)
        {
            int beds = program.Beds.CapValue(0, 7) & 7;
            int baths = program.Baths.CapValue(0, 7) & 7;
            int wc = program.WC.CapValue(0, 1) & 1;
            int storage = program.Storage.CapValue(0, 1) & 1;
            int kitchen = program.Kitchen.CapValue(0, 1) & 1;
            int walkInCloset = program.WalkInCloset.CapValue(0, 1) & 1;
            int fuseBox = program.FuseBox.CapValue(0, 1) & 1;
            int shaft = program.Shaft.CapValue(0, 1) & 1;

            return beds | (baths << 3) | (wc << 6) | (storage << 7) | (kitchen << 8) | (walkInCloset << 9) | (fuseBox << 10) | (shaft << 11);
        }

        /// <summary>
        /// No reflection, no rotation and no translation, so TransformAndRotateResult only rotates
        /// the root's plans back.
        /// </summary>
        private static TransformFloat IdentityClusterTransform()
        {
            return new TransformFloat(false, 0.0, new Point2D(0.0, 0.0));
        }

        /// <summary>
        /// Enum values without a name fall back to the "Other" string.
        /// </summary>
        private static string CountryEnumToString(Country country)
        {
            if (CountryNames.TryGetValue(country, out string countryName))
            {
                return countryName;
            }

            return CountryNames[Country.Other];
        }

        /// <summary>
        /// License type 0 gets the trial limit, and any other value gets the licensed limit.
        /// </summary>
        private static int UniqueGeometryLimitByLicense(int licenseType)
        {
            return licenseType == 0 ? FreeTrialUniqueGeometryLimit : LicensedUniqueGeometryLimit;
        }

        /// <summary>
        /// Breadth-first walk from the given roots over outgoing edges, collecting branch indices.
        /// The visited set stops nodes reachable from several roots from being processed twice.
        /// </summary>
        private static HashSet<int> CollectClusterBranchIndexes(DAG<Tuple<InputGeometryFloat, int, int, int>, EnrichedEdge<TransformFloat>> graph, IEnumerable<int> rootNodeIndexes)
        {
            HashSet<int> branchIndexes = new HashSet<int>();
            HashSet<int> visitedNodes = new HashSet<int>();
            Queue<int> queue = new Queue<int>(rootNodeIndexes);

            while (queue.Count > 0)
            {
                int nodeIndex = queue.Dequeue();
                if (!visitedNodes.Add(nodeIndex))
                {
                    continue;
                }

                branchIndexes.Add(graph.Nodes[nodeIndex].Item2);
                foreach (int childNodeIndex in graph.GetOutgoingNodeIndices(nodeIndex))
                {
                    queue.Enqueue(childNodeIndex);
                }
            }

            return branchIndexes;
        }

        /// <summary>
        /// Its Ok, FeedBack and LicenseType fields drive the error path, the attempt limits and the
        /// unique-geometry limit in SolveInstance.
        /// </summary>
        private static CheckResult CheckLic()
        {
            return new Check("TorbeFen").CheckLicense(5);
        }

        /// <summary>
        /// Builds one entry per boundary path. A null result leaves its entry null, and a null
        /// conversion yields an empty plan list that still carries feedback. Plan paths are the
        /// branch path plus the plan index.
        /// </summary>
        private static Tuple<List<GHPlan>, string>[] ToBatchResult(Result[] results, Conversion[] conversions, GH_Structure<GH_Curve> boundaryCurveTreeGH)
        {
            Tuple<List<GHPlan>, string>[] sortResult = new Tuple<List<GHPlan>, string>[boundaryCurveTreeGH.PathCount];
            for (int i = 0; i < boundaryCurveTreeGH.PathCount; i++)
            {
                if (results[i] != null)
                {
                    List<GHPlan> eachPlans = new List<GHPlan>();

                    List<Plan> rhinoPlans = results[i].Plans ?? new List<Plan>();
                    
                    Conversion conversion = conversions[i];
                    GH_Path path = boundaryCurveTreeGH.Paths[i];

                    if (rhinoPlans.Any() && conversion != null)
                    {
                        for (int index = 0; index < rhinoPlans.Count; index++)
                        {
                            var plan2D = rhinoPlans[index];
                            // Drawings should already exist from EnsureDrawings, so this covers
                            // plans that arrive without one.
                            if (plan2D.Drawing == null)
                            {
                                plan2D.MakeDrawing();
                            }

                            Tuple<RhinoPlan2DGH, Drawing> input = Tuple.Create(new RhinoPlan2DGH(plan2D, plan2D.Drawing, conversion), plan2D.Drawing);
                            GHPlan plan = Fit.RhinoPlanToGHPlan(input, path.AppendElement(index));
                            eachPlans.Add(plan);
                        }
                    }

                    string resultFeedback = string.IsNullOrWhiteSpace(results[i].Feedback) ? "Successful" : results[i].Feedback;
                    sortResult[i] = Tuple.Create(eachPlans, resultFeedback);
                }
            }

            return sortResult;
        }

        /// <summary>
        /// Empty branches keep their path in the output and report feedback that is not
        /// "Successful", as an error for usage limits and as a warning otherwise. Non-empty
        /// branches are added under the first plan's path minus its index, which is the branch path
        /// again. A usage-limit message that comes with plans is only a warning.
        /// </summary>
        private void SetDataToOutput(IGH_DataAccess DA, Tuple<List<GHPlan>, string>[] planResult, GH_Structure<GH_Curve> boundaryCurveTreeGH)
        {
            DataTree<GHPlan> output = new DataTree<GHPlan>();
            for (int i = 0; i < planResult.Length; i++)
            {
                if (planResult[i] != null)
                {
                    var plans = planResult[i].Item1;
                    if (plans.None())
                    {
                        output.EnsurePath(boundaryCurveTreeGH.Paths[i]);
                        if (planResult[i].Item2 != "Successful")
                        {
                            GH_RuntimeMessageLevel level = IsUsageLimitFeedback(planResult[i].Item2)
                                ? GH_RuntimeMessageLevel.Error
                                : GH_RuntimeMessageLevel.Warning;
                            AddRuntimeMessage(level, planResult[i].Item2);
                        }
                    }
                    else
                    {
                        GH_Path culledPath = plans.First().Path.CullElement();
                        output.AddRange(plans, culledPath);

                        if (IsUsageLimitFeedback(planResult[i].Item2))
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, planResult[i].Item2);
                        }
                    }
                }
            }
            // The whole tree is set at once, so branch structure follows the boundary input even
            // when some branches are empty.
            DA.SetDataTree(0, output);
        }
        
        protected override System.Drawing.Bitmap Icon => PluginUtils.Properties.Resources.generate_ultimate_final;
    }
    
}
