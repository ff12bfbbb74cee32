/*
 * Keeps the plan array and its index in step: every change of plans goes through SetFloorplans,
 * which rebuilds the PlanIndexer over the new array.
 */
using System.Collections.Generic;
using System.Linq;
using Yolo.Library;

namespace Yolo.PlanLibrary
{
    public class Planlibrary
    {
        public LibraryFloorplan[] Floorplans { get; private set; }

        public PlanIndexer Indexer { get; private set; }

        public Planlibrary(IEnumerable<LibraryFloorplan> floorplans)
        {
            SetFloorplans(floorplans);
        }

        internal void SetFloorplans(IEnumerable<LibraryFloorplan> floorplans)
        {
            Floorplans = floorplans.ToArray();
            Indexer = new PlanIndexer(Floorplans);
        }

        public void RemoveCustomPlans()
        {
            // Positions shift after removal, so indices taken earlier may point at other plans.
            SetFloorplans(Floorplans.Where(p => !p.Meta.Custom));
        }
    }
}
