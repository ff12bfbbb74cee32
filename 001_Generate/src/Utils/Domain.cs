/*
 * An integer interval [Va, Vb] and the pairwise intersection of two interval sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Utils
{
    public class Domain
    {
        public long Va { get; set; }
        public long Vb { get; set; }

        public Domain(long va, long vb)
        {
            Va = va;
            Vb = vb;
        }

        public long Range()
        {
            return Vb - Va;
        }
    }

    public static class MultiDomain
    {
        public static IEnumerable<Domain> IntersectDomains(IEnumerable<Domain> a, IEnumerable<Domain> b)
        {
            // Every pair is intersected and only positive lengths are kept: [0, 10] and [5, 20]
            // give [5, 10], while [0, 5] and [5, 9] only touch and are dropped.
            return a.SelectMany(x => b.Select(y => new Domain(Math.Max(x.Va, y.Va), Math.Min(x.Vb, y.Vb))))
                .Where(d => d.Range() > 0).ToList();
        }
    }
}
