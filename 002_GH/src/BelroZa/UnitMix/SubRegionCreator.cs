/*
 * Cuts the area between an outer boundary curve and an inner entrance curve into sub-regions.
 * CreateSeparationLines samples each entrance segment about once per unit length and links each
 * sample to the nearest suitable boundary point. It drops lines that are too oblique or that cross
 * the entrance, and settles conflicts between segments whose lines cross. Create then closes each
 * line and the one after it into a polyline outline, and keeps outlines with non-zero area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RhinoUtils;
using Utils;

namespace BelroZa.UnitMix;

internal class SubRegionCreator {

    /// <summary>
    /// Tolerance for point equality, used for touching endpoints and zero-length lines.
    /// </summary>
    const double epsilon = 0.01;
    /// <summary>
    /// Target spacing between separation lines along an entrance segment.
    /// </summary>
    const double divisionLengthSubRegion = 1;

    internal Rhino.Geometry.Curve BoundaryRegion { get; set; }
    internal Rhino.Geometry.Curve EntranceRegion { get; set; }


    internal SubRegionCreator(
        Rhino.Geometry.Curve boundaryRegion,
        Rhino.Geometry.Curve entranceRegion
        ) {
        BoundaryRegion = boundaryRegion;
        EntranceRegion = entranceRegion;
    }

    internal SubRegion[] Create() {
        List<SeparationLine> lines = CreateSeparationLines();
        return CreateSubRegionsFromSeparationLines(lines).ToArray();
    }

    /// <summary>
    /// Creates subregions from separation lines.
    /// </summary>
    private List<SubRegion> CreateSubRegionsFromSeparationLines(List<SeparationLine> validLines) {
        var subRegions = new List<SubRegion>();
        for (int i = 0; i < validLines.Count; i++) {
            SeparationLine line = validLines[i];
            // Each region lies between a line and the one Next returns, so the order of the list
            // decides which lines pair up.
            SeparationLine nextLine = validLines.Next(i);

            bool lineStartTouches = line.Line.From.EpsilonEquals(nextLine.Line.From, epsilon);
            bool lineEndTouches = line.Line.To.EpsilonEquals(nextLine.Line.To, epsilon);

            // Both ends coincide, so the lines are the same and bound no area.
            if (lineStartTouches && lineEndTouches) {
                continue;
            }

            Rhino.Geometry.PolylineCurve curve;
            // The lines share their entrance end, so the region is the shorter boundary piece
            // between them, closed through that shared point.
            if (lineStartTouches) {
                // In counter clockwise winding order so entry point is last
                var pts = BoundaryRegion.Split(new[] { line.ParamBoundary, nextLine.ParamBoundary }).OrderBy(c => c.GetLength()).First().Points().ToList();
                pts.Add(line.Line.From);
                pts.Add(pts[0]);
                curve = new Rhino.Geometry.PolylineCurve(pts);

            } else if (lineEndTouches) {
                // The lines share their boundary end, so the region is the shorter entrance piece,
                // closed through the shared boundary point.
                var pts = EntranceRegion.Split(new[] { line.ParamEntrance, nextLine.ParamEntrance }).OrderBy(c => c.GetLength()).First().Points().ToList();
                pts.Add(line.Line.To);
                pts.Add(pts[0]);
                curve = new Rhino.Geometry.PolylineCurve(pts);

            } else {
                // Splitting a closed curve at two params gives two pieces, and the shorter one is
                // taken as the stretch between the lines. The entrance piece is reversed so the
                // outline runs along the boundary and back along the entrance.
                var pts = BoundaryRegion.Split(new[] { line.ParamBoundary, nextLine.ParamBoundary }).OrderBy(c => c.GetLength()).First().Points().ToList();
                var entrance = EntranceRegion.Split(new[] { line.ParamEntrance, nextLine.ParamEntrance }).OrderBy(c => c.GetLength()).First().Points().ToList();
                entrance.Reverse();
                pts.AddRange(entrance);
                pts.Add(pts[0]);

                curve = new Rhino.Geometry.PolylineCurve(pts);
            }

            double area = Rhino.Geometry.AreaMassProperties.Compute(curve)!.Area;
            if (area.AlmostEqualsZero()) {
                continue;
            }

            var subRegion = new SubRegion(curve, new(), new());
            subRegions.Add(subRegion);
        }
        return subRegions;
    }

    static bool IntersectsWithDivisionLine(Rhino.Geometry.Curve curve, Rhino.Geometry.Curve line) {
        var result = Rhino.Geometry.Intersect.Intersection.CurveCurve(curve, line, 1e-3, 1e-3);
        // The line starts on the entrance curve, so one intersection is expected; more than one
        // means it crosses the entrance elsewhere.
        return result.Count > 1;
    }

    /// <summary>
    /// Creates separation lines between boundary and entrance region. Returns the valid separation lines.
    /// </summary>
    private List<SeparationLine> CreateSeparationLines() {

        Rhino.Geometry.Curve[] boundarySegments = BoundaryRegion.SafeDuplicateSegments();
        Rhino.Geometry.Curve[] segments = EntranceRegion.SafeDuplicateSegments();
        var boundaryCandidateLines = CreateBoundaryCandidateLines(segments, boundarySegments);

        // One list per entrance segment, kept even when empty, so validLines[i] stays aligned with
        // segments[i] for the grouping below.
        var validLines = new List<List<SeparationLine>>();
        for (int i = 0; i < segments.Length; i++) {
            var tempValidLines = new List<SeparationLine>();
            if (boundaryCandidateLines[i].None()) {
                validLines.Add(tempValidLines);
                continue;
            }

            Rhino.Geometry.Curve segment = segments[i];
            Rhino.Geometry.Vector3d inputVector = segment.ToLine().ToVector();

            int divisionCount = (segment.GetLength() / divisionLengthSubRegion).ToRoundedInt();
            if (divisionCount == 0) {
                validLines.Add(tempValidLines);
                continue;
            }

            // With ends included this yields divisionCount + 1 params; for example, 5 divisions
            // give 6 lines at most, both segment ends included.
            double[] separationParams = segment.DivideByCount(divisionCount, true).ToArray();
            var boundaryParams = new double[separationParams.Length];

            // A 1e-3 step along the segment moves the two end samples just inside it, off the
            // corners it shares with neighbouring segments.
            var displacement = inputVector.ScaleToAbsoluteLength(1e-3);

            for (int j = 0; j < separationParams.Length; j++) {
                var paramE = separationParams[j];
                var point = segment.PointAt(paramE);
                Rhino.Geometry.Vector3d movement = default;
                // first and last points move inwards along the segment, all other stay.
                if (j == 0) {
                    movement = displacement;
                } else if (j == separationParams.Length - 1) {
                    movement = -displacement;
                }
                point.Transform(Rhino.Geometry.Transform.Translation(movement));

                var segmentClosestPoints = boundaryCandidateLines[i].Select(s => s.ClosestPoint(point));
                var minClosestPoint = segmentClosestPoints.OrderBy(p => p.DistanceTo(point)).First();

                // Moves the boundary point back by the same step, so the line keeps the direction
                // it had from the nudged sample.
                minClosestPoint.Transform(Rhino.Geometry.Transform.Translation(-movement));
                BoundaryRegion.ClosestPoint(minClosestPoint, out double paramB);
                boundaryParams[j] = paramB;
            }

            for (int j = 0; j < separationParams.Length; j++) {
                var paramE = separationParams[j];
                var paramB = boundaryParams[j];
                var pointB = BoundaryRegion.PointAt(paramB);
                var pointE = EntranceRegion.PointAt(paramE);
                if (pointE.EpsilonEquals(pointB, epsilon)) { continue; }

                var line = new Rhino.Geometry.Line(pointE, pointB);
                var vectorLine = line.ToVector();
                // The WorldXY angle lies in [0, 2π), and modulo π folds opposite directions
                // together. Only lines between 54° and 126° to the segment pass; a line at 210°
                // folds to 30° and is rejected.
                var angleDifference = Math.Abs(Rhino.Geometry.Vector3d.VectorAngle(inputVector, vectorLine, Rhino.Geometry.Plane.WorldXY)) % Math.PI;
                const double degFiftyFour = 0.9424777960769379;
                const double degOneTwentySix = 2.199114857512855;

                if (angleDifference < degFiftyFour || angleDifference > degOneTwentySix) {
                    continue;
                }

                if (IntersectsWithDivisionLine(EntranceRegion, line.ToNurbsCurve()))
                    continue;

                // Also rejects lines that overlap any entrance segment.
                if (LineBasedIntersection(line, segments)) {
                    continue;
                }

                var separationLine = new SeparationLine(paramE, paramB, line);
                tempValidLines.Add(separationLine);
            }

            validLines.Add(tempValidLines);
        }

        // Each group is a seed segment plus every later segment with a line crossing one of the
        // seed's lines. The grouping is not transitive, and a segment already in a group never
        // seeds a new one.
        var sets = new List<HashSet<int>>();
        for (int i = 0; i < validLines.Count; i++) {
            if (sets.Any(set => set.Contains(i))) { continue; }

            var candidates = new HashSet<int> { i };
            for (int j = i + 1; j < validLines.Count; j++) {
                if (IntersectingLineGroups(validLines[i], validLines[j])) {
                    candidates.Add(j);
                }
            }
            if (candidates.Count > 1) {
                sets.Add(candidates);
            }
        }

        var toRemove = new HashSet<int>();
        foreach (var set in sets) {
            // Sorted by line count ascending, all but the last are removed, so each group keeps
            // its segment with the most lines; with counts 3 and 7, the segment with 3 goes.
            var containingLines = set.OrderBy(index => validLines[index].Count);
            var indexesToRemove = containingLines.TakeAllButLast();
            toRemove.UnionWith(indexesToRemove);
        }

        var resultList = new List<SeparationLine>();

        for (int i = 0; i < validLines.Count; i++) {
            if (toRemove.Contains(i)) { continue; }
            resultList.AddRange(validLines[i]);
        }

        return resultList;
    }

    private bool LineBasedIntersection(Rhino.Geometry.Line line, Rhino.Geometry.Curve[] segments) {
        foreach (var segment in segments) {
            var l = segment.ToLine();
            if (LineBasedIntersection(line, l)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Counts as overlap when one line has both ends touching the other, or when the lines share no
    /// endpoint and each has an end touching the other. Lines that only meet at endpoints do not
    /// count.
    /// </summary>
    private bool LineBasedIntersection(Rhino.Geometry.Line a, Rhino.Geometry.Line b) {
        bool aFromBTouches = a.From.Touches(b, true);
        bool aEndBTouches = a.To.Touches(b, true);

        bool bFromATouches = b.From.Touches(a, true);
        bool bEndATouches = b.To.Touches(a, true);

        if (aFromBTouches && aEndBTouches || bFromATouches && bEndATouches) {
            return true;
        }

        bool touchesStart = a.From.EpsilonEquals(b.From, epsilon);
        bool aFromBTo = a.From.EpsilonEquals(b.To, epsilon);
        bool aToBTo = a.To.EpsilonEquals(b.To, epsilon);
        bool bFromATo = b.From.EpsilonEquals(a.To, epsilon);

        bool touchesAny = touchesStart || aFromBTo || aToBTo || bFromATo;
        if (!touchesAny && (aFromBTouches || aEndBTouches) && (bFromATouches || bEndATouches)) {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True when any line of a crosses any line of b other than at a shared endpoint; an empty
    /// group never intersects.
    /// </summary>
    private static bool IntersectingLineGroups(List<SeparationLine> a, List<SeparationLine> b) {
        for (int i = 0; i < a.Count; i++) {
            var aline = a[i];
            for (int j = 0; j < b.Count; j++) {
                var bline = b[j];
                if (aline.Line.Intersects(bline.Line) && !aline.Line.SharesEndPoint(bline.Line, epsilon)) {
                    return true;
                }
            }
        }
        return false;
    }
    
    /// <summary>
    /// Returns the smaller of the two directed angles, from 0 to π. Vectors 10° apart give 10° and
    /// 350°, so 10°. Nearly equal vectors (tolerance 0.1) and results near 2π count as 0.
    /// </summary>
    private static double MinAbsoluteAngleDifference(Rhino.Geometry.Vector3d a, Rhino.Geometry.Vector3d b) {
        if (a.EpsilonEquals(b, 0.1)) {
            return 0;
        }
        double dif1 = Rhino.Geometry.Vector3d.VectorAngle(a, b, Rhino.Geometry.Plane.WorldXY);
        double dif2 = Rhino.Geometry.Vector3d.VectorAngle(b, a, Rhino.Geometry.Plane.WorldXY);
        double minAngle = Math.Min(dif1, dif2);
        if (minAngle.AlmostEquals(Math.PI * 2)) {
            return 0;
        }
        return minAngle;
    }

    private static List<Rhino.Geometry.Curve>[] CreateBoundaryCandidateLines(Rhino.Geometry.Curve[] segments, Rhino.Geometry.Curve[] boundarySegments) {

        var boundaryCandidateLines = new List<Rhino.Geometry.Curve>[segments.Length];
        for (int i = 0; i < segments.Length; i++) {
            var segment = segments[i];
            var line = segment.ToLine();
            var vectorLine = line.ToVector();

            // Rotating WorldXY by the segment's angle and moving its origin to the segment start
            // gives a frame whose X axis runs along the segment.
            double vectorAngle = Rhino.Geometry.Vector3d.VectorAngle(Rhino.Geometry.Vector3d.XAxis, vectorLine, Rhino.Geometry.Plane.WorldXY);

            var rotatedXYPlane = Rhino.Geometry.Plane.WorldXY;
            rotatedXYPlane.Rotate(vectorAngle, Rhino.Geometry.Vector3d.ZAxis);
            rotatedXYPlane.Origin = line.From;


            var lineSegmentsSplits = boundarySegments.SelectMany(boundarySegment => boundarySegment.SplitWithLine(line)).ToList();

            var lineSegmentsFiltered = new List<Rhino.Geometry.Curve>();
            for (int j = 0; j < lineSegmentsSplits.Count; j++) {
                var c = lineSegmentsSplits[j];
                var center = c.PointAtNormalizedLength(0.5);

                rotatedXYPlane.RemapToPlaneSpace(center, out Rhino.Geometry.Point3d remappedPoint);
                // Negative local Y is the right of the segment's direction seen from +Z. For a
                // segment along +X from the origin, a piece centred at (5, -3) is kept and one at
                // (5, 3) is dropped.
                if (remappedPoint.Y < 0) {
                    lineSegmentsFiltered.Add(c);

                }
            }

            // Keeps pieces within 45° of the segment's direction; a piece running the opposite way
            // measures π and is dropped.
            var angleMatching = lineSegmentsFiltered.Where(seg => MinAbsoluteAngleDifference(seg.ToLine().ToVector(), vectorLine) < (Math.PI / 4));

            boundaryCandidateLines[i] = angleMatching.ToList();
        }
        return boundaryCandidateLines;
    }
}
