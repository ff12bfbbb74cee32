using System;
using System.Collections.Generic;
using System.Linq;
using Geometry.Float;
using Utils.Graph;

namespace Planning.Cluster
{
    // Inputs equal to an earlier one up to a quarter turn, a mirror and a move, with the same preferences (Item3, Item4),
    // hang under that one; the edge carries the transform that maps it onto them. Item2 is the caller's index.
    public static class ClusterInputs
    {
        private const double Tolerance = 1;

        public static DAG<Tuple<InputGeometryFloat, int, int, int>, EnrichedEdge<TransformFloat>> Run(List<Tuple<InputGeometryFloat, int, int, int>> inputs)
        {
            var dag = new DAG<Tuple<InputGeometryFloat, int, int, int>, EnrichedEdge<TransformFloat>>();
            var roots = new List<int>();
            foreach (var input in inputs)
            {
                int node = dag.AddNode(input);
                TransformFloat transform = null;
                int root = roots.FirstOrDefault(r => dag.Nodes[r].Item3 == input.Item3 && dag.Nodes[r].Item4 == input.Item4
                    && (transform = Match(dag.Nodes[r].Item1, input.Item1)) != null, -1);
                if (root < 0)
                    roots.Add(node);
                else
                    dag.AddEdge(root, node, new EnrichedEdge<TransformFloat>(root, node, transform));
            }
            return dag;
        }

        private static TransformFloat Match(InputGeometryFloat a, InputGeometryFloat b)
        {
            for (int variation = 0; variation < 8; variation++)
            {
                var turn = new TransformFloat(variation >= 4, variation % 4 * Math.PI / 2, new Point2D(0, 0));
                Point2D from = Centre(a.Boundary.Points.Select(turn.Apply)), to = Centre(b.Boundary.Points);
                var transform = new TransformFloat(turn.Reflection, turn.Rotation, new Point2D(Math.Round(to.X - from.X), Math.Round(to.Y - from.Y)));
                if (Same(new[] { a.Boundary.Points }, new[] { b.Boundary.Points }, transform, true)
                    && Same(a.EntrancePoints.Select(p => new List<Point2D> { p }), b.EntrancePoints.Select(p => new List<Point2D> { p }), transform, false)
                    && Same(a.EntranceLines.Select(l => new List<Point2D> { l.Start, l.End }), b.EntranceLines.Select(l => new List<Point2D> { l.Start, l.End }), transform, false)
                    && Same(a.Facades.Select(f => f.Points), b.Facades.Select(f => f.Points), transform, false))
                    return transform;
            }
            return null;
        }

        private static Point2D Centre(IEnumerable<Point2D> points)
        {
            var list = points.ToList();
            return new Point2D((list.Min(p => p.X) + list.Max(p => p.X)) / 2, (list.Min(p => p.Y) + list.Max(p => p.Y)) / 2);
        }

        // Every transformed element of a equals an element of b (same counts): point by point, either direction,
        // or as a point set when unordered (a polygon's start and direction are free).
        private static bool Same(IEnumerable<List<Point2D>> a, IEnumerable<List<Point2D>> b, TransformFloat transform, bool unordered)
        {
            var targets = b.ToList();
            var moved = a.Select(e => e.Select(transform.Apply).ToList()).ToList();
            return moved.Count == targets.Count && moved.All(m => targets.Any(t => m.Count == t.Count && (unordered
                ? m.All(p => t.Any(q => Near(p, q))) && t.All(q => m.Any(p => Near(p, q)))
                : m.Select((p, i) => Near(p, t[i])).All(x => x) || m.Select((p, i) => Near(p, t[t.Count - 1 - i])).All(x => x))));
        }

        private static bool Near(Point2D p, Point2D q)
        {
            return Math.Abs(p.X - q.X) <= Tolerance && Math.Abs(p.Y - q.Y) <= Tolerance;
        }
    }
}
