/*
 * Runs plan fitting over Grasshopper data trees: each branch of boundary curves, with its matching
 * entrance and facade branches and its bed and bath counts, becomes one fitting request.
 * SolveInstance reads every input and resolves the assets folder and a plan library that is cached
 * in a field across solves. It then writes wall widths and the in-house library path into shared
 * settings, checks the license, optionally merges in-house plans and converts every branch into
 * planning inputs. The batch search yields results per branch, dimensional filters prune them, and
 * fitted plans are written back under the boundary tree's branch paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Geometry;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Planning;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Utils;
using Yolo.PlanLibrary;
using Yolo.PlanLibrary.Meta;
using Yolo.Settings;
using SharedLicensing;
using PluginUtils;
using RhinoUtils;
using Yolo.PlanFiltering;

namespace BelroZa.Components
{
    public class FitComponent : GH_Component
    {
        /// <summary>
        /// Loaded on the first successful solve and reused afterwards. Each failed load resets it
        /// to null, so the next solve tries again. LoadPrivatePlans edits this same instance, so
        /// added plans stay in it between solves.
        /// </summary>
        Planlibrary library;

        public FitComponent()
            : base("Plan Fit", "Fit", "Fit Plans according to input geometry. Fits multiple plans per input.", "TorbeFen", "Fit")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // SolveInstance reads inputs by index, and the Optional flags below address
            // Params.Input by position, so inserting or reordering a parameter means updating
            // every index that follows.
            pManager.AddCurveParameter("Boundary", "B", "Boundary as closed curve", GH_ParamAccess.tree);
            pManager.AddGeometryParameter("Entrance(s)", "E", "Curve(s) or Point as input", GH_ParamAccess.tree);

            pManager.AddCurveParameter("Facade(s)", "F", "Facade(s) of the intended plan", GH_ParamAccess.tree);
            Params.Input[2].Optional = true;

            // The stored default of -1 fills the input when nothing is connected; the description
            // treats -1 as no constraint on the count.
            pManager.AddIntegerParameter("Beds", "Be", "Amount of beds, default -1 for any", GH_ParamAccess.tree, -1);
            Params.Input[3].Optional = true;

            pManager.AddIntegerParameter("Baths", "Ba", "Amount of baths, default -1 for any", GH_ParamAccess.tree, -1);
            Params.Input[4].Optional = true;

            // Read as a single item shared by every branch. The named values let users pick a
            // country by name while the enum travels on as its integer.
            pManager.AddIntegerParameter("Country", "C", "Country of the fitted plans", GH_ParamAccess.item, (int)Country.USA);
            Params.Input[5].Optional = true;
            Param_Integer country = pManager[5] as Param_Integer;
            country.AddNamedValue(Country.Austria.ToString(), (int)Country.Austria);
            country.AddNamedValue(Country.Canada.ToString(), (int)Country.Canada);
            country.AddNamedValue(Country.Ireland.ToString(), (int)Country.Ireland);
            country.AddNamedValue(Country.USA.ToString(), (int)Country.USA);

            // When nothing is connected, SolveInstance keeps its default-constructed FitSettings.
            pManager.AddGenericParameter("Fit Settings", "S", "Settings for fitting plans", GH_ParamAccess.item);
            Params.Input[6].Optional = true;

            pManager.AddBooleanParameter("In-House Plans", "I", "Only fit on In-House plans which your company created", GH_ParamAccess.item, false);
            Params.Input[7].Optional = true;

            // Defaults to an empty path; combined with input 7 set to true, an empty path makes
            // LoadPrivatePlans stop the solve with an error.
            pManager.AddTextParameter("Path In-House Plan Library", "P", "Path of the In-House plan Library", GH_ParamAccess.item, "");
            Params.Input[8].Optional = true;

            // List access, so the same set of filters is applied to the results of every branch at
            // once rather than per branch.
            pManager.AddGenericParameter(
                "Dimensional Filters",
                "D",
                "Optional post-filters created by the Dimensional Filter component. Applied after fitting candidates are found; " +
                "Min Dimension checks the short side of the largest fitting internal rectangle.",
                GH_ParamAccess.list);
            Params.Input[9].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // SetDataToOutput rebuilds this tree from the boundary tree's paths, so output
            // branches line up with input branches.
            pManager.AddGenericParameter("Plans", "P", "Fitted Plans", GH_ParamAccess.tree);
        }

        // Add image to the component
        protected override System.Drawing.Bitmap Icon
        {
            get { return PluginUtils.Properties.Resources.fit_ultimate_final; }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                GH_Structure<GH_Curve> boundaryCurveTreeGh;
                DA.GetDataTree(0, out boundaryCurveTreeGh);
                GH_Structure<IGH_GeometricGoo> entranceTreeGh;
                DA.GetDataTree(1, out entranceTreeGh);
                GH_Structure<GH_Curve> facadeTreeGh;
                DA.GetDataTree(2, out facadeTreeGh);
                GH_Structure<GH_Integer> bedTreeGH;
                DA.GetDataTree(3, out bedTreeGH);
                GH_Structure<GH_Integer> bathTreeGH;
                DA.GetDataTree(4, out bathTreeGH);
                // Starts at 0, but the input's stored default is USA, so an unconnected Country
                // still yields USA.
                int countriesAsInt = 0;
                DA.GetData(5, ref countriesAsInt);
                Country country = (Country)countriesAsInt;
                FitSettings fitSettings = new FitSettings();
                DA.GetData(6, ref fitSettings);
                bool pLibrary = false;
                DA.GetData(7, ref pLibrary);
                string privateLibrary = "";
                DA.GetData(8, ref privateLibrary);

                List<Yolo.PlanFiltering.DimensionalFilter> dimensionalFilters =
                    DimensionalFilterResultFilter.ReadFilters(DA, 9);

                Utilities.EnsureAppDataFolderExistence("TorbeFen");

                // Both helpers add their own error messages, so a false return only needs to end
                // the solve.
                if (!TryGetAssetsPath(out string assetsPath))
                {
                    return;
                }

                if (!TryEnsurePlanLibrary(assetsPath))
                {
                    return;
                }

                // This static model folder setting is assigned on every solve, before the batch
                // search runs.
                Yolo.Settings.HP.modelDirectory = AssetPaths.GetModelsPath();

                // NonNulls looks across all branches, so a tree holding only null curves stops
                // here with an error.
                if (!boundaryCurveTreeGh.NonNulls.Any())
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input curves are null, make sure the input curves contain geometry.");
                    return;
                }

                // Branch structures must match before GetAllInputs pairs the boundary, entrance
                // and facade branches by their index.
                if (!TreeVerification.VerifyTrees(boundaryCurveTreeGh, entranceTreeGh, facadeTreeGh))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Trees do not seem to match up");
                    return;
                }

                // Must run before LoadPrivatePlans, which reads the library path that this call
                // writes into the shared settings.
                PrepareSettings(fitSettings.WallWidthInterior, fitSettings.WallWithExterior, privateLibrary);

                // Check License
                CheckResult feedback;
                feedback = CheckLic();
                if (!feedback.Ok)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, feedback.FeedBack);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Try the Activate component to start the trial version, or buy a license on license-store.example");
                    return;
                }

                if (!LoadPrivatePlans(pLibrary))
                {
                    return;
                }

                // A document's model units take precedence; the Unit System setting is used only
                // when Grasshopper runs without an active Rhino document.
                UnitSystem unitSystem = RhinoDoc.ActiveDoc == null ? (UnitSystem)fitSettings.UnitSystem : RhinoDoc.ActiveDoc.ModelUnitSystem;

                // Holds one tuple per boundary branch in path order. That index order carries
                // through Compute and FitPlansBatch, so SetDataToOutput can map result i back to
                // boundaryCurveTreeGh.Paths[i].
                List<Tuple<Tuple<Planning.InputGeometry, Tuple<bool, string>>, InputGeometryFloat, int, int, Country, double, string>> allInputs = GetAllInputs(boundaryCurveTreeGh, entranceTreeGh, facadeTreeGh, bedTreeGH, bathTreeGH, country, fitSettings.ThresholdScore, assetsPath, unitSystem).ToList();

                if (allInputs.Any(input => input == null))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Ensure the input geometry is correct, there cannot be nulls, empty branches, or curves without area");
                    return;
                }

                FindPlansBatch planLib = new FindPlansBatch(allInputs, library, fitSettings.DownScaling, fitSettings.UpScaling, fitSettings.AmountOptions, pLibrary);
                Result[] result = planLib.Compute();
                // Its return value is unused, so the filters act on the result array itself,
                // before FitPlansBatch builds plan geometry from it.
                DimensionalFilterResultFilter.Apply(result, dimensionalFilters);
                Tuple<List<GHPlan>, string>[] planResult = Fit.FitPlansBatch(boundaryCurveTreeGh, entranceTreeGh, facadeTreeGh, unitSystem, result);
                SetDataToOutput(DA, planResult, boundaryCurveTreeGh);
            }
            catch (System.Exception exception)
            {
                // Everything from reading inputs to writing output sits inside this handler, so
                // any failure surfaces as a single error on the component.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Plan Fit failed: " + FormatExceptionMessage(exception));
            }
        }

        /// <summary>
        /// Resolves the assets folder through three checks, each reporting its own error. The
        /// resolver must not throw, the path must be a non-blank existing directory, and the marker
        /// file doNotRemove.txt must exist inside it. On a throw the out value is set to empty so
        /// it is always assigned.
        /// </summary>
        private bool TryGetAssetsPath(out string assetsPath)
        {
            try
            {
                assetsPath = AssetPaths.GetAssetsPath();
            }
            catch (System.Exception exception)
            {
                assetsPath = "";
                ReportPlanLibraryLoadFailure("Could not resolve the TorbeFen Assets folder.", assetsPath, exception);
                return false;
            }

            if (string.IsNullOrWhiteSpace(assetsPath) || !Directory.Exists(assetsPath))
            {
                ReportPlanLibraryLoadFailure("TorbeFen Assets folder was not found.", assetsPath, null);
                return false;
            }

            string packageMarkerPath = Path.Combine(assetsPath, "doNotRemove.txt");
            if (!File.Exists(packageMarkerPath))
            {
                ReportPlanLibraryLoadFailure("TorbeFen plan library file was not found.", assetsPath, null);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns at once when a library is already cached. Otherwise it loads from the assets
        /// path and keeps the result only if it has at least one floorplan. A load that throws or
        /// yields no plans leaves the field null, so a broken library is never reused.
        /// </summary>
        private bool TryEnsurePlanLibrary(string assetsPath)
        {
            if (library != null)
            {
                return true;
            }

            try
            {
                library = Create.LoadPlanLibrary(assetsPath, false);
            }
            catch (System.Exception exception)
            {
                library = null;
                ReportPlanLibraryLoadFailure("Could not load the bundled TorbeFen plan library.", assetsPath, exception);
                return false;
            }

            if (library?.Floorplans == null || library.Floorplans.Length == 0)
            {
                library = null;
                ReportPlanLibraryLoadFailure("The bundled TorbeFen plan library did not contain any plans.", assetsPath, null);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Combines the message, the expected marker file path and reinstall advice into one error.
        /// A blank assetsPath leaves out the path sentence; a folder X appends "Expected plan
        /// library file: X\doNotRemove.txt." on Windows. Exception details become a second message
        /// only when an exception is passed.
        /// </summary>
        private void ReportPlanLibraryLoadFailure(string message, string assetsPath, System.Exception exception)
        {
            string packageMarkerPath = string.IsNullOrWhiteSpace(assetsPath)
                ? ""
                : Path.Combine(assetsPath, "doNotRemove.txt");
            string pathDetail = string.IsNullOrWhiteSpace(packageMarkerPath)
                ? ""
                : " Expected plan library file: " + packageMarkerPath + ".";

            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                message + pathDetail +
                " Please reinstall or update BelroZa from Rhino PackageManager, then fully restart Rhino. " +
                "If this continues, send this message to TorbeFen support.");

            if (exception != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Details: " + FormatExceptionMessage(exception));
            }
        }

        /// <summary>
        /// Shows the type name and message, plus only the first inner exception; deeper nested
        /// exceptions are not included in the text.
        /// </summary>
        private static string FormatExceptionMessage(System.Exception exception)
        {
            if (exception == null)
            {
                return "Unknown error.";
            }
            string message = exception.GetType().Name + ": " + exception.Message;
            if (exception.InnerException != null)
            {
                message += " Inner exception: " + exception.InnerException.GetType().Name + ": " + exception.InnerException.Message;
            }
            return message;
        }

        /// <summary>
        /// Load the private plans
        /// </summary>
        /// <param name="pLibrary"></param>
        private bool LoadPrivatePlans(bool pLibrary)
        {
            // When pLibrary is false this returns true without touching the library.
            if (pLibrary)
            {
                // Open plan library
                if (string.IsNullOrEmpty(CustomSettingsPresenter.CustomSettings.FilePathCustomLibrary))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Make sure you connect a valid path to your in-house plan file.");
                    return false;
                }

                // Clears in-house plans added by an earlier solve first, so re-solving does not
                // stack them and the length comparison below measures only this load.
                library.RemoveCustomPlans();

                // The original amount of plans
                int amountCustomPlansFirst = library.Floorplans.Length;

                // Add the new private plans
                Create.AddCustomPlans(library);

                // Check if more plans got added, when custom plans are added the length of the array increases too
                if (library.Floorplans.Length == amountCustomPlansFirst)
                {
                    // For example, 500 plans before the add and still 500 after means nothing
                    // loaded, which raises this error; any plan read from the file raises the
                    // count.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Couldn't add custom plans. Make sure your .json file is correct.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Prepare the Settings for Planning
        /// </summary>
        /// <param name="interiorWallWidth"></param>
        /// <param name="exteriorWallWidth"></param>
        /// <param name="privateLibrary"></param>
        private void PrepareSettings(int interiorWallWidth, int exteriorWallWidth, string privateLibrary)
        {
            //When using Revit plugin, because of doubles rounding to 7 decimals, the plans are off
            CustomSettingsPresenter.CustomSettings.Revit = false;

            // Interior wall width
            CustomSettingsPresenter.CustomSettings.SelectedWallWidthInterior = interiorWallWidth;

            CustomSettingsPresenter.CustomSettings.SelectedWallWidthExterior = exteriorWallWidth;

            // Stored even when empty; an empty path counts as an error only when in-house plans
            // are requested.
            CustomSettingsPresenter.CustomSettings.FilePathCustomLibrary = privateLibrary;
        }

        /// <summary>
        /// Builds one entry per boundary branch and pairs the other trees' branches by index i. A
        /// valid branch becomes both an InputGeometry and a simplified InputGeometryFloat and
        /// carries its bed and bath counts. An invalid branch keeps its validation flag and
        /// message, with null geometry and counts of -1. Country, threshold and assets path are
        /// copied into every entry.
        /// </summary>
        private Tuple<Tuple<Planning.InputGeometry, Tuple<bool, string>>, InputGeometryFloat, int, int, Country, double, string>[] GetAllInputs(GH_Structure<GH_Curve> boundaryCurveTreeGh, GH_Structure<IGH_GeometricGoo> entranceTreeGh, GH_Structure<GH_Curve> facadeTreeGh, GH_Structure<GH_Integer> bedTreeGH, GH_Structure<GH_Integer> bathTreeGH, Country country, double scoreThreshold, string assetsPath, UnitSystem unitSystem)
        {
            Tuple<Tuple<Planning.InputGeometry, Tuple<bool, string>>, InputGeometryFloat, int, int, Country, double, string>[] allInputs = new Tuple<Tuple<Planning.InputGeometry, Tuple<bool, string>>, InputGeometryFloat, int, int, Country, double, string>[boundaryCurveTreeGh.PathCount];
            for (int i = 0; i < boundaryCurveTreeGh.PathCount; i++)
            {
                Tuple<InputGeometry, Tuple<bool, string>> input = Fit.ValidateInput(boundaryCurveTreeGh, i, entranceTreeGh, facadeTreeGh);
                if (input.Item2.Item1)
                {
                    // The same inputUser and the Conversion's unit system feed both converted
                    // versions, so the two geometries describe the same shapes.
                    Conversion conversion = ConvertInput(input.Item1, unitSystem, out InputUser inputUser);
                    ConvertInput castedInput = new ConvertInput(inputUser, conversion.UnitSystem);
                    ConvertInputFloat castedInputFloat = new ConvertInputFloat(inputUser, conversion.UnitSystem);
                    Planning.InputGeometry inputGeo = new Planning.InputGeometry(castedInput.Boundary, castedInput.EntrancePoints, castedInput.EntranceLines, castedInput.Facades);
                    InputGeometryFloat floatInputGeo = new InputGeometryFloat(castedInputFloat.Boundary, castedInputFloat.EntrancePoints, castedInputFloat.EntranceLines, castedInputFloat.Facades);
                    floatInputGeo.Simplify();
                    int beds = Utils.GetIntFromBranch(i, bedTreeGH);
                    int baths = Utils.GetIntFromBranch(i, bathTreeGH);

                    allInputs[i] = new Tuple<Tuple<Planning.InputGeometry, Tuple<bool, string>>, InputGeometryFloat, int, int, Country, double, string>(
                        new Tuple<Planning.InputGeometry, Tuple<bool, string>>(
                            inputGeo,
                            input.Item2),
                        floatInputGeo,
                        beds,
                        baths,
                        country,
                        scoreThreshold,
                        assetsPath);
                }
                else
                {
                    // The validation result stays in the slot, so the failure message travels with
                    // the branch instead of leaving the slot null.
                    allInputs[i] = Tuple.Create(Tuple.Create((Planning.InputGeometry)null, input.Item2), (InputGeometryFloat)null, -1, -1, country, scoreThreshold, assetsPath);
                }
            }

            return allInputs;
        }

        /// <summary>
        /// Copies validated geometry into an InputUser, with a straight-edged boundary and the
        /// facades as a list. The first entrance decides the mode: if it is a point, only that
        /// point's location is used and any other entrances are ignored; otherwise every entrance
        /// is taken as a curve. The Conversion is built from the unit system and the original
        /// boundary.
        /// </summary>
        internal static Conversion ConvertInput(InputGeometry iG, UnitSystem unitSystem, out InputUser iU)
        {
            Conversion conversion = new Conversion(unitSystem, iG.Boundary);
            iU = new InputUser(false, unitSystem);
            iU.Boundary = iG.Boundary.ToStraightEdged();
            if (iG.Entrances.First().ObjectType == ObjectType.Point)
            {
                Point entrance = (Point)iG.Entrances.First();
                iU.Entrance = entrance.Location;
            }
            else
            {
                iU.EntranceCurves = new List<Curve>();
                foreach (Curve curve in iG.Entrances)
                {
                    iU.EntranceCurves.Add(curve);
                }
            }
            iU.Facades = iG.Facades.ToList();

            return conversion;
        }

        /// <summary>
        /// Fills the output tree in result order, and a null result adds nothing. An empty plan
        /// list still creates the matching boundary path so branches stay aligned, and warns with
        /// its message unless that is exactly "Successful". Found plans go under the first plan's
        /// path with its last element culled, so {0;1;2} becomes {0;1}.
        /// </summary>
        private void SetDataToOutput(IGH_DataAccess DA, Tuple<List<GHPlan>, string>[] planResult, GH_Structure<GH_Curve> boundaryCurveTreeGH)
        {
            DataTree<GHPlan> tree = new DataTree<GHPlan>();
            for (int i = 0; i < planResult.Length; i++)
            {
                if (planResult[i] != null)
                {
                    List<GHPlan> plansFound = planResult[i].Item1;
                    if (plansFound.None())
                    {
                        tree.EnsurePath(boundaryCurveTreeGH.Paths[i]);
                        if (planResult[i].Item2 != "Successful")
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, planResult[i].Item2);
                        }
                    }
                    else
                    {
                        GH_Path path = plansFound.First().Path.CullElement();
                        tree.AddRange(plansFound, path);
                    }
                }
            }

            DA.SetDataTree(0, tree);
        }

        /// <summary>
        /// Returns the check result unchanged; SolveInstance shows its FeedBack text and stops
        /// whenever Ok is false.
        /// </summary>
        private static CheckResult CheckLic()
        {
            Check IO = new Check("TorbeFen");
            CheckResult feedback = IO.CheckLicense(5);
            return feedback;
        }

        public override Guid ComponentGuid
        {
            // Grasshopper uses this fixed identity to match saved definitions to this component,
            // so changing it detaches instances already placed in files.
            get { return new Guid("32db0311-28b6-4ca3-8d6b-97a3647490f3"); }
        }
    }
}
