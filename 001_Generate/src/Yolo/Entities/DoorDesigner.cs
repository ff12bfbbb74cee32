/*
 * Holds the door line options; Copy builds a new list from each option's own Copy, so no DoorLine
 * is shared.
 */
namespace Yolo.Entities
{
    using System.Collections.Generic;
    using System.Linq;
    using Yolo.DoorPlacing;

    public class DoorDesigner
    {
        public List<DoorLine> DoorOptions { get; set; } = new List<DoorLine>();

        internal DoorDesigner Copy()
        {
            return new DoorDesigner { DoorOptions = DoorOptions.Select(d => d.Copy()).ToList() };
        }
    }
}
