/*
 * Tests for domain arithmetic, rounding helpers, the auto-filling dictionary and the DAG adjacency
 * queries, each checking concrete values.
 */
using System.Collections.Generic;
using System.Linq;
using Utils;
using Utils.Graph;
using Xunit;

namespace BelroZa.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void IntersectDomainsGivesPairwiseOverlaps()
        {
            // Each domain in the first list is intersected with each in the second. [0,10]∩[5,25]
            // gives [5,10] and [20,30]∩[5,25] gives [20,25].
            var overlaps = MultiDomain.IntersectDomains(new List<Domain> { new Domain(0, 10), new Domain(20, 30) },
                new List<Domain> { new Domain(5, 25) }).ToList();
            Assert.Equal(new[] { (5L, 10L), (20L, 25L) }, overlaps.Select(d => (d.Va, d.Vb)));
        }

        [Fact]
        public void DomainFromCenterAndNearestValue()
        {
            // A fraction of 0.2 around 1000 spans 200 either way, giving 800 to 1200.
            Domain domain = Common.DomainFromCenter(1000, 0.2);
            Assert.Equal((800L, 1200L), (domain.Va, domain.Vb));
            // Values round to the nearest multiple of 1000. 1500 goes up to 2000, 2499 goes to
            // 2000, and -1600 goes to -2000.
            Assert.Equal(new[] { 1000L, 2000L, 2000L, -2000L },
                new[] { 1499L, 1500L, 2499L, -1600L }.Select(v => v.NearestValue(1000)));
        }

        [Fact]
        public void DefaultDictionaryCreatesMissingValues()
        {
            // Reading a missing key creates its set, and SafeAdd accepts either a single element
            // or a whole set.
            var dictionary = new DefaultDictionary<ushort, HashSet<ushort>>();
            dictionary[3].SafeAdd((ushort)7);
            dictionary[3].SafeAdd(new HashSet<ushort> { 8 });
            Assert.Equal(new ushort[] { 7, 8 }, dictionary[3]);
            Assert.Single(dictionary.Keys);
        }

        [Fact]
        public void DagRootsAndOutgoingEdges()
        {
            var dag = new DAG<string, EnrichedEdge<int>>();
            int a = dag.AddNode("a"), b = dag.AddNode("b"), c = dag.AddNode("c"), d = dag.AddNode("d");
            dag.AddEdge(a, b, new EnrichedEdge<int>(a, b, 1));
            dag.AddEdge(a, c, new EnrichedEdge<int>(a, c, 2));
            // Roots include d, which has no edges at all, not only a.
            Assert.Equal(new[] { a, d }, dag.NodesWithoutIncomingEdges());
            Assert.Equal(new[] { b, c }, dag.GetOutgoingNodeIndices(a));
            Assert.Equal(new[] { 1, 2 }, dag.GetOutgoingEdges(a).Select(e => e.Data));
            Assert.Empty(dag.GetOutgoingEdges(b));
        }
    }
}
