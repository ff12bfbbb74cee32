/*
 * Defines a component that unpacks one GHPlan into its wall, door, glass, frame and furniture
 * curve lists, its fit score, its rooms and its block instances, spread across ten outputs.
 * Nothing is computed: each output is filled directly from the matching plan property. The SetData
 * indices in SolveInstance must stay aligned with the order in which RegisterOutputParams adds the
 * outputs.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using PPlugin = PluginUtils.Properties;

namespace BelroZa.Components
{
    public class DeconstructPlanComponent : GH_Component
    {
        public DeconstructPlanComponent() : base("Deconstruct Plan", "DePlan", "Deconstruct a Plan", "TorbeFen", "Plan") { }
        public override Guid ComponentGuid => new Guid("9E43276A-3902-4008-8D07-93A52A8A8EE9");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // A generic parameter is used because the plan is a custom object rather than
            // geometry; SolveInstance reads it back as GHPlan.
            pManager.AddGenericParameter("Plan", "P", "Plan to deconstruct", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Interior Walls", "IW", "Interior Wall curves", GH_ParamAccess.list);
            pManager.AddGeometryParameter("Exterior Walls", "EW", "Exterior Wall curves", GH_ParamAccess.list);
            pManager.AddGeometryParameter("Door curves", "D", "", GH_ParamAccess.list);
            pManager.AddGeometryParameter("Glass", "G", "Glass curves", GH_ParamAccess.list);
            pManager.AddGeometryParameter("Window Frames", "W", "Window Frame curves", GH_ParamAccess.list);
            pManager.AddGeometryParameter("Furniture", "F", "Furniture curves", GH_ParamAccess.list);
            // Score is the only single-item output; every other output is a list.
            pManager.AddNumberParameter("Score", "S", "Score of fit", GH_ParamAccess.item);
            // Rooms is generic because it carries room objects rather than plain geometry.
            pManager.AddGenericParameter("Rooms", "R", "Rooms", GH_ParamAccess.list);
            pManager.AddGeometryParameter("Door Block Instances", "DB", "Door block instances", GH_ParamAccess.list);
            pManager.AddGeometryParameter("Point-based Furniture Block Instances", "FB", "Block instances generated from point-based furniture; excludes polyline-based furniture such as closets and kitchens", GH_ParamAccess.list);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GHPlan ghPlan = null;
            DA.GetData(0, ref ghPlan);

            // A missing input, or data that cannot be read as a GHPlan, leaves ghPlan null, which
            // stops the solve with an error and leaves every output empty.
            if(ghPlan == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Plan is not valid");
                return;
            }
            // Indices follow the registration order above, from 0 for interior walls to 9 for
            // point-based furniture block instances.
            DA.SetDataList(0, ghPlan.InteriorWalls);
            DA.SetDataList(1, ghPlan.ExteriorWalls);
            DA.SetDataList(2, ghPlan.Doors);
            DA.SetDataList(3, ghPlan.Glass);
            DA.SetDataList(4, ghPlan.WindowFrames);
            DA.SetDataList(5, ghPlan.Furniture);
            DA.SetData(6, ghPlan.Score);
            DA.SetDataList(7, ghPlan.Rooms);
            // Either block-instance list may be null on a plan, so each falls back to an empty
            // array and yields an empty output instead of null.
            DA.SetDataList(8, ghPlan.DoorBlockInstances ?? Array.Empty<Rhino.Geometry.GeometryBase>());
            DA.SetDataList(9, ghPlan.FurnitureBlockInstances ?? Array.Empty<Rhino.Geometry.GeometryBase>());
        }
        protected override Bitmap Icon
        {
            get
            {
                return PPlugin.Resources.deconstruct_plan_ultimate_final;
            }
        }
    }
}
