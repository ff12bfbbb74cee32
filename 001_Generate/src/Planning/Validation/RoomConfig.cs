/*
 * Builds the usable interior of each room by cutting wall bands out of its boundary, then tests
 * those interiors against the user's minimum area and minimum dimension for five room functions.
 * Both constructors pass a boundary, interior walls and rooms to ClipRooms, which fills
 * InternalRoomPolygons. Allows then combines the area and dimension checks, reading the limits
 * from the custom settings on each call.
 */
namespace Planning.Validation
{
    using Geometry;
    using System.Collections.Generic;
    using System.Linq;
    using Utils;
    using Yolo;
    using Yolo.Library;
    using Yolo.PlanLibrary;
    using Yolo.Settings;

    internal class RoomConfig
    {
        /// <summary>
        /// Set by either constructor; each entry keeps its source room's function.
        /// </summary>
        internal IList<RoomBase> InternalRoomPolygons { get; set; }

        public RoomConfig(LibraryFloorplan libraryPlan)
        {
            var rooms = libraryPlan.AllRooms();
            ClipRooms(libraryPlan.Boundary, libraryPlan.InternalWalls, rooms);
        }

        public RoomConfig(Yolo.Entities.Plan plan)
        {
            var rooms = plan.Rooms;
            ClipRooms(plan.Boundary, plan.InteriorWall.Select(l => l.ToPolyline()), rooms);
        }

        private void ClipRooms(PFPolygon boundary, IEnumerable<PFPolyline> internalWalls, IEnumerable<RoomBase> roomBases)
        {
            // Exterior edges are thickened by the exterior wall width and interior wall segments
            // by the interior width, so each room loses the wall bands along its sides.
            var exclusionZone = new List<PFPolygon>();
            exclusionZone.AddRange(
                boundary.ExplodeToLines().Select(l => l.Thicken(CustomSettingsPresenter.CustomSettings.SelectedWallWidthExterior)));
            exclusionZone.AddRange(
                internalWalls.SelectMany(l => l.ExplodeToLines()).Select(l =>
                    l.Thicken(CustomSettingsPresenter.CustomSettings.SelectedWallWidthInterior)));
            InternalRoomPolygons = new List<RoomBase>();
            foreach (var roomBase in roomBases)
            {
                // When clipping splits a room, only the largest piece is kept. Last needs at least
                // one piece to remain and throws on an empty result.
                var clippedPolygon = new RoomBase(roomBase.Boundary.ClipDifference(exclusionZone).OrderBy(d => d.Area()).Last(),
                    roomBase.RoomFunction);
                InternalRoomPolygons.Add(clippedPolygon);
            }
        }

        public bool AllowMinimalArea(string roomFunction, double minimalAreaMeters)
        {
            var rooms = InternalRoomPolygons.Where(r => r.RoomFunction == roomFunction);
            // Limits are in square metres and geometry in square millimetres, hence the factor
            // 1e6; a function with no rooms passes.
            return rooms.None() || rooms.All(r=> r.Boundary.Area() >= minimalAreaMeters * 1e6);
        }

        private bool AllowsMinimalDimension(string roomFunction, double minimalDimension)
        {
            var rooms = InternalRoomPolygons.Where(r => r.RoomFunction == roomFunction);
            if (rooms.None()) return true;
            foreach (var r in rooms)
            {
                // The smallest side of the largest empty rectangle, in millimetres, must reach the
                // limit in metres times 1000; for example, a 2.5 m limit needs 2500.
                if (r.Boundary.LargestEmptyRectangle(false, new List<PFMultiPoint>()).MinSize() < minimalDimension * 1000)
                    return false;
            }

            return true;
        }

        internal bool Allows()
        {
            // Dimensions are checked only when every area check has passed.
            return AllowsMinimalAreas() && AllowsMinimalDimensions();
        }

        private bool AllowsMinimalDimensions()
        {
            var livingRoom = AllowsMinimalDimension("Living",
                CustomSettingsPresenter.CustomSettings.MinimalDimensionLivingRoom);
            var bed = AllowsMinimalDimension("Bed",
                CustomSettingsPresenter.CustomSettings.MinimalDimensionBedroom);
            var bath = AllowsMinimalDimension("Bath",
                CustomSettingsPresenter.CustomSettings.MinimalDimensionBathroom);
            var wc = AllowsMinimalDimension("WC",
                CustomSettingsPresenter.CustomSettings.MinimalDimensionWC);
            var storage = AllowsMinimalDimension("Storage",
                CustomSettingsPresenter.CustomSettings.MinimalDimensionStorage);
            // All five results are computed before they are combined, even after an earlier one
            // has failed.
            return livingRoom && bed && bath && wc && storage;
        }

        private bool AllowsMinimalAreas()
        {
            var livingRoom = AllowMinimalArea("Living",
                CustomSettingsPresenter.CustomSettings.MinimalAreaLivingRoom);
            var bed = AllowMinimalArea("Bed",
                CustomSettingsPresenter.CustomSettings.MinimalAreaBedroom);
            var bath = AllowMinimalArea("Bath",
                CustomSettingsPresenter.CustomSettings.MinimalAreaBathroom);
            var wc = AllowMinimalArea("WC",
                CustomSettingsPresenter.CustomSettings.MinimalAreaWC);
            var storage = AllowMinimalArea("Storage",
                CustomSettingsPresenter.CustomSettings.MinimalAreaStorage);
            return livingRoom && bed && bath && wc && storage;
        }
    }
}
