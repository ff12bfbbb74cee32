/*
 * One candidate unit: the sub-region indexes it joins, its bed count and their summed area.
 */
using System.Collections.Generic;

namespace BelroZa.UnitMix
{
    class UnitProposal
    {
        /// <summary>
        /// A set, so each sub-region index appears only once.
        /// </summary>
        internal HashSet<int> RegionIndexes { get; set; }
        internal int Beds { get; set; }
        internal double Area { get; set; }
        public UnitProposal(HashSet<int> regionIndexes,  int beds, double area)
        {
            RegionIndexes = regionIndexes;
            Beds = beds;
            Area = area;
        }
    }
}
