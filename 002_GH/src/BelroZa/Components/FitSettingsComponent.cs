/*
 * Collects seven fitting options, bounds each numeric one to a fixed range and packs them into one
 * FitSettings object, which the Plan Fit component reads as its settings input. Unconnected inputs
 * fall back to the defaults registered on each parameter. The unit system input offers a named
 * value for each Rhino unit system that is not on the avoid list.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace BelroZa.Components
{
    public class FitSettingsComponent : GH_Component
    {
        public FitSettingsComponent()
          : base("Fit Settings", "FSettings",
              "Settings for Fitting Plans",
              "TorbeFen", "Fit")
        {
        }

        public override Guid ComponentGuid => new Guid("FE517F62-1A31-423B-AE14-B58BE8D6680C");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("Width Interior", "WI", "Width Interior InteriorWalls, min value: 20 mm, max value: 500 mm", GH_ParamAccess.item, 100);
            Params.Input[0].Optional = true;

            pManager.AddIntegerParameter("Width Exterior", "WE", "Width Exterior InteriorWalls min value: 20 mm, max value: 500 mm", GH_ParamAccess.item, 200);
            Params.Input[1].Optional = true;

            pManager.AddNumberParameter("Down Scaling", "DS", "Scale factor to downscale plans to fit better. min value: .8", GH_ParamAccess.item, .98);
            Params.Input[2].Optional = true;

            pManager.AddNumberParameter("Up Scaling", "US", "Scale factor to upscale plans to fit better. max value: 1.2", GH_ParamAccess.item, 1.05);
            Params.Input[3].Optional = true;

            pManager.AddNumberParameter("Threshold Score", "T", "Only keep plans above a certain score.", GH_ParamAccess.item, 0);
            Params.Input[4].Optional = true;

            pManager.AddIntegerParameter("Amount Options", "A", "Amount of plan options per unique input, min value: 1, max value: 20", GH_ParamAccess.item, 3);
            Params.Input[5].Optional = true;

            // The default is the integer value of Meters; Plan Fit reads this value only when
            // there is no active Rhino document.
            pManager.AddIntegerParameter("Unit System", "U", "Unit System of the Rhino document, only required when using the GH script without a Rhino document", GH_ParamAccess.item, (int)Rhino.UnitSystem.Meters);
            Params.Input[6].Optional = true;
            Param_Integer paramUnitSystem = pManager[6] as Param_Integer;
            // Add a named value for each supported unit system, using the enum name and its byte value
            foreach (object thisEnum in Enum.GetValues(typeof(Rhino.UnitSystem)))
            {
                Rhino.UnitSystem unitSystem = (Rhino.UnitSystem)thisEnum;
                // Unit systems on the avoid list get no named value, yet SolveInstance does not
                // check the integer, so such a value can still be typed in.
                if (!RhinoUtils.Settings.unitSystemTypesToAvoid.Contains(unitSystem))
                {
                    paramUnitSystem.AddNamedValue(thisEnum.ToString(), (int)(byte)thisEnum);
                }
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Fit Settings", "S", "Fit Settings", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Inputs, not error checked since GH has a default value

            int wallWidthInterior = 100;
            DA.GetData(0, ref wallWidthInterior);
            // The bounds 20 and 500 follow the millimetre range given in the input description;
            // the exterior width below uses the same range.
            wallWidthInterior = global::Utils.Common.CapValue(wallWidthInterior, 20, 500);

            int wallWithExterior = 200;
            DA.GetData(1, ref wallWithExterior);
            wallWithExterior = global::Utils.Common.CapValue(wallWithExterior, 20, 500);

            double downScaling = .98;
            DA.GetData(2, ref downScaling);
            // Down scaling is bounded to 0.8 through 1 and up scaling to 1.01 through 1.2, so the
            // two ranges never overlap.
            downScaling = global::Utils.Common.CapValue(downScaling, .8, 1);

            double upScaling = 1.05;
            DA.GetData(3, ref upScaling);
            upScaling = global::Utils.Common.CapValue(upScaling, 1.01, 1.2);

            double thresholdScore = 0;
            DA.GetData(4, ref thresholdScore);
            // Capped to 0 through 1, so a threshold entered as a percentage such as 80 ends up as
            // 1.
            thresholdScore = global::Utils.Common.CapValue(thresholdScore, 0, 1);

            int amountOptions = 3;
            DA.GetData(5, ref amountOptions);
            // Bounded to 1 through 20; Plan Fit passes this count to the batch search as
            // AmountOptions.
            amountOptions = global::Utils.Common.CapValue(amountOptions, 1, 20);

            int unitSystem = 0;
            // No bounds are applied here. The local 0 matters only if GetData gets nothing,
            // because the parameter's registered default is Meters.
            DA.GetData(6, ref unitSystem);

            // Arguments follow the constructor's order: two integer wall widths, the scaling pair,
            // threshold, option count and unit system.
            FitSettings fitSettings = new FitSettings(wallWidthInterior, wallWithExterior, downScaling, upScaling, thresholdScore, amountOptions, unitSystem);

            DA.SetData(0, fitSettings);
        }

        protected override System.Drawing.Bitmap Icon => PluginUtils.Properties.Resources.fit_settings_final;
    }
}
