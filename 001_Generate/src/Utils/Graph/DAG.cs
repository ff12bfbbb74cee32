/*
 * A graph stored as a node list and an edge list. AddNode returns the new index that AddEdge and
 * the queries use, and every query scans all edges linearly.
 */
using System.Collections.Generic;
using System.Linq;

namespace Utils.Graph
{
    /// <summary>
    /// An edge payload that repeats its endpoints next to the data, as ClusterInputs builds it.
    /// </summary>
    public class EnrichedEdge<T>
    {
        public int From { get; }
        public int To { get; }
        public T Data { get; }

        public EnrichedEdge(int from, int to, T data)
        {
            From = from;
            To = to;
            Data = data;
        }
    }

    public class DAG<TNode, TEdge>
    {
        public List<TNode> Nodes { get; } = new List<TNode>();
        private readonly List<(int From, int To, TEdge Edge)> edges = new List<(int, int, TEdge)>();

        public int AddNode(TNode node)
        {
            Nodes.Add(node);
            return Nodes.Count - 1;
        }

        public void AddEdge(int from, int to, TEdge edge)
        {
            // Neither the indices nor acyclicity are checked.
            edges.Add((from, to, edge));
        }

        public IEnumerable<int> NodesWithoutIncomingEdges()
        {
            // Returns the roots, the nodes that no edge points to, at a cost of nodes times edges.
            return Enumerable.Range(0, Nodes.Count).Where(i => edges.All(e => e.To != i)).ToList();
        }

        public IEnumerable<TEdge> GetOutgoingEdges(int node)
        {
            return edges.Where(e => e.From == node).Select(e => e.Edge).ToList();
        }

        public IEnumerable<int> GetOutgoingNodeIndices(int node)
        {
            return edges.Where(e => e.From == node).Select(e => e.To).ToList();
        }
    }
}
