/*
 * Defines a component that splits one room into its outer boundary, its interior boundary and its
 * function text. It also outputs point-based furniture block instances, but only when the room is
 * a GHRoom. Other room types give an empty list on that output.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using PPlugin = PluginUtils.Properties;

namespace BelroZa.Components
{
    public class DeconstructRoomComponent : GH_Component
    {
        public DeconstructRoomComponent() : base("Deconstruct Room", "DeRoom", "Deconstruct a Room", "TorbeFen", "Plan") { }
        public override Guid ComponentGuid => new Guid("1AE66720-0091-4F3D-8919-95672BF35143");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Room", "R", "Room to deconstruct", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Boundary", "B", "Room Boundary", GH_ParamAccess.item);
            pManager.AddGeometryParameter("Interior Boundary", "IB", "Internal Room Boundary", GH_ParamAccess.item);
            pManager.AddTextParameter("Function", "F", "Room Function", GH_ParamAccess.item);
            pManager.AddGeometryParameter("Point-based Furniture Block Instances", "FB", "Block instances generated from point-based furniture in this room; excludes polyline-based furniture such as closets and kitchens", GH_ParamAccess.list);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            RhinoUtils.RhinoRoom rhinoRoom = null;
            // The input is read as the base RhinoRoom type, so rooms that are not GHRoom instances
            // are accepted too.
            DA.GetData(0, ref rhinoRoom);

            // Null covers both an unconnected input and data that could not be read as a
            // RhinoRoom.
            if(rhinoRoom == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Room is not valid");
                return;
            }


            DA.SetData(0, rhinoRoom.Curve);
            DA.SetData(1, rhinoRoom.InteriorCurve);
            DA.SetData(2, rhinoRoom.Function);
            // The type pattern picks the furniture list only from a GHRoom; any other RhinoRoom
            // gets an empty array.
            DA.SetDataList(3, rhinoRoom is GHRoom ghRoom ? ghRoom.FurnitureBlockInstances : Array.Empty<Rhino.Geometry.GeometryBase>());
        }
        protected override Bitmap Icon
        {
            get
            {
                return PPlugin.Resources.deconstruct_room_ultimate_final;
            }
        }
    }
}
