// Stand-in for Clipper v6 (ClipperLib), which no registry serves: the point type and the class that an alias names.
// Polygon booleans and offsets are done with Clipper2 in the Geometry library.
namespace ClipperLib
{
    public struct IntPoint
    {
        public long X;
        public long Y;

        public IntPoint(long x, long y)
        {
            X = x;
            Y = y;
        }

        public IntPoint(double x, double y)
        {
            X = (long)x;
            Y = (long)y;
        }
    }

    public class Clipper
    {
    }
}
