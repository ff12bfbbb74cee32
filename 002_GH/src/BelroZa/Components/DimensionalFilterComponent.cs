/*
 * Builds a DimensionalFilter that post-filters candidate plans, from a room function and up to
 * three optional limits: minimum area, maximum area and minimum short-side dimension.
 * SolveInstance checks the function text and reads each limit through
 * ReadOptionalNonNegativeNumber. It then checks that the two area bounds are in order and only
 * then outputs the filter. Any failed check adds an error and leaves the output empty, and an
 * omitted limit is passed on as null.
 */
using System;
using System.Drawing;

using Grasshopper.Kernel;

using Yolo.PlanFiltering;

using PPlugin = PluginUtils.Properties;

namespace BelroZa.Components
{
    public class DimensionalFilterComponent : GH_Component
    {
        public DimensionalFilterComponent() : base("Dimensional Filter", "DimFilter", "Create a post-filter for Plan Fit and Plan Generate room dimensions. Area is measured on the internal room polygon. Min Dimension checks the short side of the largest fitting internal rectangle, chosen to maximize that short side.", "TorbeFen", "Filter") { }
        public override Guid ComponentGuid => new Guid("AF2D0D21-B82E-45E3-86DC-FF673A94E90D");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Room Function", "R", "Room function string to match after trim/lowercase, for example Living, Bed, Bath, WC or Storage.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Min Area", "MinA", "Optional minimum room area in square meters, measured on the internal room polygon after thickened walls are excluded.", GH_ParamAccess.item);
            // Each number input is marked optional right after it is added, since Params.Input at
            // that index is the parameter just registered; the component can then solve with only
            // a room function connected.
            Params.Input[1].Optional = true;
            pManager.AddNumberParameter("Max Area", "MaxA", "Optional maximum room area in square meters, measured on the internal room polygon after thickened walls are excluded.", GH_ParamAccess.item);
            Params.Input[2].Optional = true;
            pManager.AddNumberParameter("Min Dimension", "MinD", "Optional minimum short-side dimension in millimeters. Uses the largest fitting rectangle inside the internal room polygon, chosen to maximize its short side.", GH_ParamAccess.item);
            Params.Input[3].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Dimensional Filter", "D", "Post-filter for Plan Fit and Plan Generate candidate plans.", GH_ParamAccess.item);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string roomFunction = "";
            // A missing input and a blank or whitespace-only string both stop the solve, since the
            // filter needs a function to match.
            if (!DA.GetData(0, ref roomFunction) || string.IsNullOrWhiteSpace(roomFunction))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Provide a room function.");
                return;
            }

            var minArea = ReadOptionalNonNegativeNumber(DA, 1, "Min Area");
            var maxArea = ReadOptionalNonNegativeNumber(DA, 2, "Max Area");
            var minDim = ReadOptionalNonNegativeNumber(DA, 3, "Min Dimension");
            // The helper has already added its own error for an invalid value, so this return adds
            // no further message.
            if (!minArea.Item1 || !maxArea.Item1 || !minDim.Item1)
            {
                return;
            }

            // The order check runs only when both bounds are present; for example, Min Area 12
            // with Max Area 10 is rejected, while Min Area 12 alone passes.
            if (minArea.Item2.HasValue && maxArea.Item2.HasValue && minArea.Item2.Value > maxArea.Item2.Value)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Min Area cannot be larger than Max Area.");
                return;
            }

            // The nullable limits are passed through unchanged, so a null tells the filter to skip
            // that check.
            DimensionalFilter filter = new DimensionalFilter(roomFunction, minArea.Item2, maxArea.Item2, minDim.Item2);

            DA.SetData(0, filter);
        }

        /// <summary>
        /// Returns a pair of ok flag and value: (true, null) when nothing is supplied, (false,
        /// null) after reporting a NaN, infinite or negative number, and (true, value) otherwise.
        /// For example, 0 gives (true, 0) and -1 gives (false, null).
        /// </summary>
        private Tuple<bool, double?> ReadOptionalNonNegativeNumber(IGH_DataAccess DA, int index, string name)
        {
            double value = 0.0;
            if (!DA.GetData(index, ref value))
            {
                return Tuple.Create(true, (double?)null);
            }

            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, name + " must be a non-negative number.");
                return Tuple.Create(false, (double?)null);
            }

            return Tuple.Create(true, (double?)value);
        }

        protected override Bitmap Icon
        {
            get
            {
                return PPlugin.Resources.dimensional_filter_ultimate_final;
            }
        }
    }
}
