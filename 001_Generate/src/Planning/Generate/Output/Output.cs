/*
 * Carries a generation result: room polygons grouped by function name, the entrance point, an ok
 * flag with feedback and an error code, and usage and limit fields.
 */
using System;
using System.Collections.Generic;
using Geometry;

namespace Planning.Generate.Output
{
    public class Output
    {
        public Output(Dictionary<string, PFPolygon[]> rooms, PFPoint entrance)
        {
            Rooms = rooms;
            Entrance = entrance;
        }

        public bool ok { get; set; }
        public string feedback { get; set; }
        public string errorCode { get; set; }

        public Dictionary<string, PFPolygon[]> Rooms { get; set; }

        public PFPoint Entrance { get; set; }

        public int usage { get; set; }
        public int limit { get; set; }
        public int remaining { get; set; }
        public string period { get; set; }
        public string resetDate { get; set; }
        public string tier { get; set; }

        /// <summary>
        /// Flattens the rooms into two parallel lists in which index i pairs a function with one
        /// polygon, following dictionary order. For example, {Bed: [a, b], Bath: [c]} gives [Bed,
        /// Bed, Bath] and [a, b, c]. The starting capacity is the key count, and the lists grow
        /// past it when a function has several polygons.
        /// </summary>
        public Tuple<List<string>, List<PFPolygon>> GetFlatRooms()
        {
            List<string> functions = new List<string>(Rooms.Count);
            List<PFPolygon> rooms = new List<PFPolygon>(Rooms.Count);

            foreach (KeyValuePair<string, PFPolygon[]> room in Rooms)
            {
                for (int i = 0; i < room.Value.Length; i++)
                {
                    functions.Add(room.Key);
                    rooms.Add(room.Value[i]);
                }
            }
            return Tuple.Create(functions, rooms);
        }
    }
}
