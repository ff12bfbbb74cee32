/*
 * Picks, for each unit type with a non-zero share among the first five percentages, unit proposals
 * whose sub-regions do not overlap until their area passes that share of the total. Types run from
 * the highest index down. Regions taken by earlier types are closed to later ones, so this order
 * decides contested regions. startIndex rotates where each scan starts.
 */
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace BelroZa.UnitMix;

internal class Search {

    readonly double totalArea;
    readonly int startIndex;

    private Dictionary<int, List<UnitProposal>> UnitProposals { get; }
    private SubRegion[] SubRegions { get; }
    private double[] Percentages { get; }
    public Search(Dictionary<int, List<UnitProposal>> unitProposals, SubRegion[] subRegions, double[] percentages, int startIndex) {
        UnitProposals = unitProposals;
        SubRegions = subRegions;
        Percentages = percentages;
        totalArea = SubRegions.Sum(region => region.Area);
        this.startIndex = startIndex;
    }

    public List<IEnumerable<UnitProposal>> CreateProposal() {
        int[] indexes = Enumerable.Range(0, 5).Where(index => !Common.AlmostEqualsZero(Percentages[index])).Reverse().ToArray();

        var resultProposals = new List<IEnumerable<UnitProposal>>();
        foreach (int propIndex in indexes) {
            // Example: total area 1000 and a share of 0.3 give 300, so proposals are added until
            // their regions sum to more than 300 or the list runs out.
            double minArea = totalArea * Percentages[propIndex];

            var unitProposals = UnitProposals[propIndex];
            var addIndexes = new List<int>();
            for (int i = 0; i < unitProposals.Count; i++) {
                // With startIndex 2 and five proposals, the scan order is 2, 3, 4, 0, 1.
                var index = (i + startIndex) % unitProposals.Count;
                var prop = unitProposals[index];

                var set = new HashSet<int>(unitProposals.SelectByIndexes(addIndexes).SelectMany(pr => pr.RegionIndexes));
                set.UnionWith(resultProposals.SelectMany(p => p.SelectMany(pr => pr.RegionIndexes)));

                if (set.Intersect(prop.RegionIndexes).Any()) {
                    continue;
                }

                addIndexes.Add(index);

                var regionIndexes = unitProposals.SelectByIndexes(addIndexes).SelectMany(p => p.RegionIndexes);
                if (SubRegions.SelectByIndexes(regionIndexes).Sum(r => r.Area) > minArea) {

                    break;
                }
            }

            var proposals = unitProposals.SelectByIndexes(addIndexes);
            resultProposals.Add(proposals);
        }

        return resultProposals;
    }
}
