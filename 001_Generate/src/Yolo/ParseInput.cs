/*
 * Turns a boundary, facades, an entrance point and per-function room polygons into a Plan.
 * MakePlanGeometry builds the rooms, places the entrance door on the nearest boundary edge and
 * checks that the rooms tile the boundary. If every polygon has at least three points, it then
 * cuts each room edge into facade, back, internal or non-room pieces. CompletePlan relies on those
 * pieces to pick door options, a door for each room and a furniture set for each wall.
 * MakePlanFromLibraryPlan chains the two steps and turns a room with no door wall into a failed
 * parse flag.
 */
namespace Yolo
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Clipper2Lib;
    using Geometry;
    using Yolo.DoorPlacing;
    using Yolo.DoorPlacing.PlacePoint;
    using Yolo.DrawingPlan;
    using Yolo.Entities;
    using Yolo.Furnishing;
    using Yolo.Furnishing.Entities;
    using Yolo.Library;
    using IntPoint = ClipperLib.IntPoint;

    public class ParseInput
    {
        /// <summary>
        /// Distance in mm within which a point counts as lying on a segment. It is used when
        /// cutting and classifying edges and when finding the entrance room and the door wall.
        /// </summary>
        internal const double Tolerance = 5;
        /// <summary>
        /// Internal wall pieces shorter than this are not offered as door options.
        /// </summary>
        private const int MinDoorWall = 900;
        private readonly PFPolygon boundary;
        private readonly List<PFPolyline> facades;
        private readonly IntPoint entrance;

        // The internal walls follow from the rooms' shared edges, so that argument is not needed here.
        public ParseInput(PFPolygon boundary, IEnumerable<PFPolyline> internalWalls, IEnumerable<PFPolyline> facades, IntPoint entrance)
        {
            this.boundary = boundary;
            // A null facade list is treated as having no facades.
            this.facades = facades?.ToList() ?? new List<PFPolyline>();
            this.entrance = entrance;
        }

        public Plan MakePlanFromLibraryPlan(LibraryFloorplan libraryPlan, bool _, bool __)
        {
            // Only the room functions and copies of the room boundaries come from libraryPlan. The
            // boundary, facades and entrance are the ones given to the constructor, and both flags
            // are ignored.
            var plan = MakePlanGeometry(false, libraryPlan.Rooms.Select(r => r.RoomFunction).ToList(),
                libraryPlan.Rooms.Select(r => r.Boundary.DeepCopy()).ToList());
            // Doors and furniture are only attempted on plans whose rooms tile the boundary.
            if (plan.Meta.ParsedInputToRoomsCorrectly)
            {
                try
                {
                    CompletePlan(plan, false);
                }
                catch (InvalidOperationException)
                {
                    // CompletePlan throws this when a room other than the entrance room has no
                    // usable door wall. The plan is still returned, flagged as failed, and rooms
                    // before the failing one keep the doors and furniture already set.
                    plan.Meta.ParsedInputToRoomsCorrectly = false;
                }
            }

            return plan;
        }

        public Plan MakePlanGeometry(bool _, List<string> functions, List<PFPolygon> polygons)
        {
            // Rooms pair functions[i] with polygons[i], so polygons needs at least as many entries
            // as functions. The polygons are used as given, not copied.
            var plan = new Plan
            {
                Boundary = boundary.DeepCopy(),
                Facades = facades.Select(f => f.DeepCopy()).ToList(),
                Rooms = functions.Select((f, i) => new Room(polygons[i], f)).ToArray(),
            };
            var edges = boundary.ExplodeToLines();
            // First throws when the boundary has no edges.
            var nearest = edges.OrderBy(e => e.Distance(new PFPoint(entrance))).First();
            var inward = PlanGeometry.Frame(boundary, nearest.Start(), nearest.End()).N;
            // The door sits at the point of that edge closest to the given entrance. Its rotation
            // atan2(-N.X, N.Y) turns local y onto N when N is a unit vector: N (0,1) gives 0 and N
            // (1,0) gives -π/2. Furnish uses the same formula.
            plan.Entrance = new FurniturePoint(FurnitureType.EntranceDoor, new PFPoint(nearest.ClosestPoint(entrance)),
                Math.Atan2(-inward.X, inward.Y));
            plan.Meta.ParsedInputToRoomsCorrectly = Tiles(polygons);
            // Edges cannot be classified without three points per polygon, so the plan is returned
            // with the rooms' wall lists left empty.
            if (!polygons.All(p => p.Points.Count >= 3))
            {
                return plan;
            }

            var facadeEdges = facades.SelectMany(f => f.ExplodeToLines()).ToList();
            // Every vertex of the boundary, the facades and the rooms is a possible cut point, so
            // a room edge is split wherever another outline has a corner along it.
            var splitters = boundary.Points.Concat(facades.SelectMany(f => f.Points)).Concat(polygons.SelectMany(p => p.Points)).ToList();
            foreach (var room in plan.Rooms)
            {
                foreach (var edge in room.Boundary.ExplodeToLines())
                {
                    // Checks run in the order facade, boundary, neighbouring room, none. The
                    // neighbour's index is part of the kind, so adjacent pieces facing different
                    // rooms, such as I0 and I2, are never joined.
                    foreach (var (piece, kind) in Pieces(edge, splitters, p =>
                        On(p, facadeEdges) ? "F" : On(p, edges) ? "B" : Neighbour(plan, room, p) is Room other ? "I" + Array.IndexOf(plan.Rooms, other) : "N"))
                    {
                        (kind == "F" ? room.Facade : kind == "B" ? room.BackWall : kind == "N" ? room.NonRoomWall : room.InternalWall).Add(piece);
                    }
                }
            }

            plan.BackWall = plan.Rooms.SelectMany(r => r.BackWall).Select(l => l.DeepCopy()).ToList();
            plan.NonRoomWall = plan.Rooms.SelectMany(r => r.NonRoomWall).Select(l => l.DeepCopy()).ToList();
            // A wall between two rooms is collected once from each side, hence the pass through
            // Geo.RemoveDuplicates before copying.
            plan.InteriorWall = Geo.RemoveDuplicates(plan.Rooms.SelectMany(r => r.InternalWall)).Select(l => l.DeepCopy()).ToList();
            return plan;
        }

        public static void CompletePlan(Plan plan, bool _)
        {
            // Needs the wall pieces from MakePlanGeometry, and replaces each room's DoorDesigner,
            // Entrance and FurnitureDesigner.
            var entrancePoint = plan.Entrance?.Point;
            // The entrance room is one with an edge within Tolerance of the entrance point, with
            // Living or Circulation preferred when several qualify. It is null when there is no
            // entrance or no room touches it.
            var entranceRoom = entrancePoint == null ? null : plan.Rooms
                .Where(r => r.Boundary.ExplodeToLines().Any(e => e.Distance(entrancePoint) <= Tolerance))
                .OrderBy(r => IsOpen(r.RoomFunction) ? 0 : 1).FirstOrDefault();
            for (int i = 0; i < plan.Rooms.Length; i++)
            {
                var room = plan.Rooms[i];
                var shared = room.InternalWall.Where(l => l.Length() >= MinDoorWall).ToList();
                // Pieces facing an open room are used as door options if there are any; otherwise
                // every shared piece that is long enough is used.
                var preferred = shared.Where(l => Neighbour(plan, room, l) is Room other && IsOpen(other.RoomFunction)).ToList();
                room.DoorDesigner = new DoorDesigner { DoorOptions = (preferred.Any() ? preferred : shared).Select(l => new DoorLine(l.DeepCopy())).ToList() };
                // The entrance room takes the plan entrance as its door, with the 1000 mm entrance
                // door width, even if it also has door options.
                if (room == entranceRoom)
                {
                    room.Entrance = new DoorPoint(plan.Entrance.Point, ExternalFurnitureLibrary.Sizes[FurnitureType.EntranceDoor].Width);
                }
                else if (room.DoorDesigner.DoorOptions.Count == 0)
                {
                    // Reached only by a room that is not the entrance room and has no shared piece
                    // of at least MinDoorWall.
                    throw new InvalidOperationException($"Room {i} ({room.RoomFunction}) has no wall of at least {MinDoorWall} mm shared with another room for a door.");
                }
                else
                {
                    // Otherwise the door goes at the midpoint of the first option, with the 800 mm
                    // interior door width.
                    var line = room.DoorDesigner.DoorOptions[0].Line;
                    room.Entrance = new DoorPoint(new PFPoint(PlanGeometry.P((line.Start().X + line.End().X) / 2.0, (line.Start().Y + line.End().Y) / 2.0)),
                        ExternalFurnitureLibrary.Sizes[FurnitureType.InteriorDoor].Width);
                }

                var door = room.Entrance.Point;
                // Walls away from the door come first, longest first, then any wall within
                // Tolerance of the door. For example, edges of 3000, 4000 (holding the door) and
                // 2500 are tried in the order 3000, 2500, 4000. Walls whose Furnish result is null
                // are dropped.
                room.FurnitureDesigner = new FurnitureDesigner
                {
                    FurnitureOptions = room.Boundary.ExplodeToLines()
                        .OrderBy(e => e.Distance(door) <= Tolerance ? 1 : 0).ThenByDescending(e => e.Length())
                        .Select(e => Furnish(room, e, door.ToIntPoint())).Where(s => s != null).ToList()
                };
            }
        }

        /// <summary>
        /// An exact, case-sensitive match on the function string.
        /// </summary>
        private static bool IsOpen(string function)
        {
            return function == "Living" || function == "Circulation";
        }

        // One furniture set against the wall, from the room function's recipe, laid out from the end away from the door;
        // null when the wall is too short or the furniture does not fit in the room.
        private static FurnitureSet Furnish(Room room, PFLine wall, IntPoint door)
        {
            // Swaps the ends when the door is nearer a, so a is always the end away from the door
            // and the layout starts there.
            IntPoint a = wall.Start(), b = wall.End();
            if (Geo.Distance(door, a) < Geo.Distance(door, b))
            {
                (a, b) = (b, a);
            }

            // u runs from a to b; the layout is offset along N, the frame vector that
            // MakePlanGeometry names inward.
            var (u, n) = PlanGeometry.Frame(room.Boundary, a, b);
            // Laid out clear of the walls: an exterior wall stands inside the boundary, an interior one half in the room.
            var settings = Settings.CustomSettingsPresenter.CustomSettings;
            // For example, walls of 300 exterior and 100 interior give max(300, 50) = 300, so a
            // 4000 wall leaves a usable length of 3400.
            double inset = Math.Max(settings.SelectedWallWidthExterior, settings.SelectedWallWidthInterior / 2.0);
            double length = wall.Length() - 2 * inset, rotation = Math.Atan2(-n.X, n.Y);
            // At(0, 0) is a moved inset along u and inset along N; distances are in plan units
            // when u and N are unit vectors.
            IntPoint At(double along, double off) =>
                PlanGeometry.P(a.X + u.X * (inset + along) + n.X * (inset + off), a.Y + u.Y * (inset + along) + n.Y * (inset + off));
            // The item's centre sits half its depth off the inset line, so its back edge lies on
            // that line; a bed, 2000 deep, is centred 1000 off it.
            FurniturePoint Item(FurnitureType type, double along, double off = 0) =>
                new FurniturePoint(type, new PFPoint(At(along, off + ExternalFurnitureLibrary.Sizes[type].Depth / 2.0)), rotation);
            FurnitureLine Along(FurnitureType type) => new FurnitureLine(type, new PFPolyline(new[]
                { At(0, ExternalFurnitureLibrary.Sizes[type].Depth / 2.0), At(length, ExternalFurnitureLibrary.Sizes[type].Depth / 2.0) }));
            var set = new FurnitureSet();
            switch (room.RoomFunction)
            {
                // When a guard fails, the case falls through to default, so a wall too short for
                // its function's recipe gives null, as does any function not listed.
                case "Bed" when length >= 1800:
                    set.Points.Add(Item(FurnitureType.Bed, length / 2));
                    break;
                case "Bath" when length >= 2000:
                    // Bath layout from a: a 900 square shower, then a 400-wide toilet centred at
                    // 1200 (1000 to 1400) and a 600-wide sink at 1700 (1400 to 2000). The sink
                    // ends at 2000, which matches the minimum length.
                    set.Corners.Add(new FurnitureCorner(FurnitureType.Shower, new PFLine(At(0, 0), At(900, 900))));
                    set.Points.Add(Item(FurnitureType.Toilet, 1200));
                    set.Points.Add(Item(FurnitureType.Sink, 1700));
                    break;
                case "WC" when length >= 600:
                    set.Points.Add(Item(FurnitureType.Toilet, length / 2));
                    break;
                case "Living" when length >= 2000:
                    set.Points.Add(Item(FurnitureType.Sofa, length / 2));
                    // The table's centre is 1500 plus half its 900 depth, 1950, off the inset
                    // line, placing it in front of the sofa.
                    set.Points.Add(Item(FurnitureType.Table, length / 2, 1500));
                    break;
                case "Kitchen" when length >= 1200:
                    set.Polys.Add(Along(FurnitureType.KitchenCounter));
                    break;
                // The when guard applies to both function names.
                case "Storage" or "WalkInCloset" when length >= 600:
                    set.Polys.Add(Along(FurnitureType.Shelving));
                    break;
                case "FuseBox" when length >= 600:
                    set.Points.Add(Item(FurnitureType.MeterBox, length / 2));
                    break;
                default:
                    return null;
            }

            var outlines = set.Points.Select(p => p.Outline()).Concat(set.Polys.SelectMany(l => l.Outlines())).Concat(set.Corners.Select(c => c.Outline()));
            // Only outline vertices are tested, each with room.Boundary.Contains; a single vertex
            // outside rejects the whole set.
            return outlines.All(o => o.Points.All(room.Boundary.Contains)) ? set : null;
        }

        private static Room Neighbour(Plan plan, Room room, PFLine piece)
        {
            // Returns the first other room with an edge holding both ends of the piece, or null if
            // there is none.
            return plan.Rooms.FirstOrDefault(o => o != room && On(piece, o.Boundary.ExplodeToLines()));
        }

        private static bool On(PFLine piece, IEnumerable<PFLine> segments)
        {
            // Both ends must be near the same segment. For example, the piece (0,0)-(1000,3) lies
            // on (0,0)-(2000,0), since both distances are at most 5.
            return segments.Any(s => s.Distance(new PFPoint(piece.Start())) <= Tolerance && s.Distance(new PFPoint(piece.End())) <= Tolerance);
        }

        // The edge cut at every splitter point lying on it; neighbouring pieces of the same kind are joined again.
        private static IEnumerable<(PFLine, string)> Pieces(PFLine edge, IEnumerable<IntPoint> splitters, Func<PFLine, string> kindOf)
        {
            IntPoint a = edge.Start(), b = edge.End();
            double length = edge.Length();
            // Cut points are the splitters within Tolerance of the edge, projected onto it and
            // ordered by distance from a. Those within Tolerance of either end are dropped, and b
            // closes the list.
            var cuts = splitters.Where(p => edge.Distance(new PFPoint(p)) <= Tolerance).Select(edge.ClosestPoint)
                .Select(p => (p, t: Geo.Distance(a, p)))
                .Where(c => c.t > Tolerance && c.t < length - Tolerance).OrderBy(c => c.t).Select(c => c.p).Append(b);
            IntPoint start = a, end = a;
            string kind = null;
            foreach (var cut in cuts)
            {
                // Skips a cut equal to the current end, such as two splitters projecting to the
                // same point, which would otherwise give a zero-length piece.
                if (cut.X == end.X && cut.Y == end.Y)
                {
                    continue;
                }

                string next = kindOf(new PFLine(end, cut));
                // A change of kind closes the running piece at the last cut. For example, cuts at
                // 2000 and 4000 plus b at 6000, with kinds F, F, B, yield (a to 4000, F) and (4000
                // to 6000, B).
                if (kind != null && next != kind)
                {
                    yield return (new PFLine(start, end), kind);
                    start = end;
                }

                kind = next;
                end = cut;
            }

            // kind stays null only when every cut equalled a, that is for an edge with a == b,
            // which yields nothing.
            if (kind != null)
            {
                yield return (new PFLine(start, end), kind);
            }
        }

        // The rooms are valid polygons that cover the boundary exactly once.
        private bool Tiles(List<PFPolygon> polygons)
        {
            // Any room path with fewer than three points or no positive area fails at once.
            var rooms = Geo.ToPositivePaths(polygons);
            if (rooms.Any(r => r.Count < 3 || Clipper.Area(r) <= 0))
            {
                return false;
            }

            var outline = Geo.ToPositivePaths(new[] { boundary });
            // The allowance is 0.1% of the boundary area: a 1e8 mm² (100 m²) outline allows 1e5
            // mm².
            double area = Clipper.Area(outline), tolerance = 1e-3 * area;
            var union = Clipper.Union(rooms, FillRule.NonZero);
            // Room areas summing to the outline's area while the union also matches it rules out
            // overlaps. The union matching the outline rules out gaps, and the intersection check
            // makes sure the union lies on the outline rather than elsewhere with an equal area.
            return Math.Abs(rooms.Sum(r => Clipper.Area(r)) - area) <= tolerance
                && Math.Abs(Clipper.Area(union) - area) <= tolerance
                && Math.Abs(Clipper.Area(Clipper.Intersect(union, outline, FillRule.NonZero)) - area) <= tolerance;
        }
    }
}
