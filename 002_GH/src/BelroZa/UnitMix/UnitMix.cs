/*
 * Splits the boundary into sub-regions and lists runs of adjacent sub-regions whose total area
 * fits each bed count's area range. It then runs a search several times from different start
 * regions. Create fills SubRegions first, then UnitProposals from them, and each ProposeMix hands
 * both to Search with the normalized Percentages. The mix that leaves the least sub-region area
 * unassigned wins.
 */
using BelroZa.OutputTypes;
using BelroZa.UnitMix;
using RhinoUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;
using Curve = Rhino.Geometry.Curve;

namespace BelroZa.UnitMix
{
    class UnitMix
    {

        /// <summary>
        /// Minimum and maximum unit area for each bed count, indexed 0 to 4. A run of regions
        /// qualifies only when its area lies strictly between the two.
        /// </summary>
        readonly int[][] AreaRanges = new[]
        {
            new[] {20, 47},
            new[] {47, 66},
            new[] {66, 87},
            new[] {90, 120},
            new[] {115, 150},
        };

        readonly int tries;

        /// <summary>
        /// Keyed by bed count, and holds only the bed counts whose percentage is not near zero.
        /// </summary>
        Dictionary<int, List<UnitProposal>> UnitProposals;

        internal Curve BoundaryRegion { get; set; }
        internal Curve EntranceRegion { get; set; }
        internal List<Curve> Facades { get; set; }
        internal double[] Percentages { get; set; }
        internal SubRegion[] SubRegions { get; set; }

        public UnitMix(Curve boundaryRegion, Curve entrance, List<Curve> facades, double[] percentages, int tries)
        {
            BoundaryRegion = boundaryRegion;
            // Both curves get MakeCCW before CreateSubRegions reads them.
            BoundaryRegion.MakeCCW();
            EntranceRegion = entrance;
            EntranceRegion.MakeCCW();
            Facades = facades;
            NormalizePercentages(percentages);
            Percentages = percentages;
            this.tries = tries;
        }

        /// <summary>
        /// Maps each entry p to p / sum, so {2, 1, 1} gives {0.5, 0.25, 0.25}.
        /// </summary>
        private static void NormalizePercentages(double[] percentages)
        {
            double sum = percentages.Sum();
            percentages.MapForLoop(p => p / sum);
        }

        internal MixProposal Create()
        {
            // get regions
            CreateSubRegions();

            // create unit proposals
            CreateUnitProposals();

            // run it n times with a different entry point
            MixProposal[] mixProposals = new MixProposal[tries];
            // Spreads the start indexes across the sub-regions. For example, 10 regions and 3
            // tries give stride 3 and starts 0, 3 and 6. With more tries than regions, the stride
            // is 1.
            int stride = Math.Max(SubRegions.Length / tries, 1);

            for (int i = 0; i < tries; i++)
            {
                int startIndex = stride * i;
                mixProposals[i] = ProposeMix(startIndex);
            }

            // Picks the mix whose leftover sub-regions have the smallest total area.
            return mixProposals.OrderBy(mix => SubRegions.SelectByIndexes(mix.RegionsLeft).Sum(r => r.Area)).First();
        }

        private MixProposal ProposeMix(int startIndex)
        {
            // create bed assignements
            Search search = new Search(UnitProposals, SubRegions, Percentages, startIndex);

            List<IEnumerable<UnitProposal>> search_results = search.CreateProposal();

            // Sub-region indexes that no chosen unit covers.
            IEnumerable<int> RegionsLeft = Enumerable.Range(0, SubRegions.Length).Except(
                search_results.SelectMany(b => b.SelectMany(br => br.RegionIndexes)));

            return new MixProposal(search_results.SelectMany(b => b).ToList(), search_results.SelectMany(o => o.Select(f => f.Beds)).ToList(), RegionsLeft);
        }

        private void CreateUnitProposals()
        {
            Dictionary<int, List<UnitProposal>> unitProposals = new Dictionary<int, List<UnitProposal>>();

            // Percentages needs at least five entries, one for each bed count from 0 to 4.
            for (int i = 4; i >= 0; i--)
            {
                if (!Common.AlmostEqualsZero(Percentages[i]))
                {
                    unitProposals.Add(i, CreateUnitProposals(i));
                }
            }
            UnitProposals = unitProposals;
        }

        private List<UnitProposal> CreateUnitProposals(int beds)
        {
            int[] r = AreaRanges[beds];
            double averageTargetArea = r.Average();

            List<UnitProposal> unitProposals = new List<UnitProposal>();

            for (int i = 0; i < SubRegions.Length; i++)
            {
                // skip if too big
                if (SubRegions[i].Area > r[1]) continue;

                // find all combinations
                int span = 1;

                List<UnitProposal> proposals = new List<UnitProposal>();

                // Grows a run of consecutive regions starting at i and wraps past the end by
                // modulo. With range 47 to 66 and areas 30, 25 and 20, it rejects 30, keeps 55,
                // then stops at 75.
                while (span <= SubRegions.Length)
                {
                    IEnumerable<int> index_collection = Enumerable.Range(0, span).Select(index => (i + index) % SubRegions.Length);

                    double area = SubRegions.SelectByIndexes(index_collection).Sum(region => region.Area);

                    // bail out if too big
                    if (area > r[1]) break;

                    // The bounds are exclusive, so an area exactly on a bound is not kept.
                    if (area > r[0] && area < r[1])
                    {
                        proposals.Add(new UnitProposal(new HashSet<int>(index_collection), beds, area));
                    }
                    span++;
                }

                // Runs from the same start are ordered by closeness to the range midpoint, which
                // is 56.5 for one bed.
                IOrderedEnumerable<UnitProposal> orderedProposals = proposals.OrderBy(p =>
                    Math.Abs(p.Area - averageTargetArea));

                unitProposals.AddRange(orderedProposals);
            }
            return unitProposals;
        }


        private void CreateSubRegions()
        {
            SubRegionCreator subRegionCreator = new SubRegionCreator(BoundaryRegion, EntranceRegion);
            SubRegions = subRegionCreator.Create();
        }
    }
}
