/*
 * Holds one candidate mix: the chosen unit proposals, a list of bed counts and the region indexes
 * left, all set by the constructor.
 */
using System.Collections.Generic;

namespace BelroZa.UnitMix;

internal class MixProposal {
    internal List<UnitProposal> UnitProposals { get; set; }
    internal List<int> BedCounts { get; set; }
    internal IEnumerable<int> RegionsLeft { get; set; }

    public MixProposal(List<UnitProposal> unitProposals, List<int> bedCounts, IEnumerable<int> regionsLeft) {
        UnitProposals = unitProposals;
        BedCounts = bedCounts;
        RegionsLeft = regionsLeft;
    }
}
