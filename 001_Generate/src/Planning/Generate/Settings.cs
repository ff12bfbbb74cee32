/*
 * Shared generation constants: 40 cells per grid side at 500 units each, a maximum dimension of
 * 19000, and a mutable try limit of 8.
 */
using ClipperLib;

namespace Planning.Generate
{
    public static class Settings
    {
        public const int maxDimension = 190 * 100;
        public const int dim = 40;
        public const int gridSize = 500;

        public static int maxTries = 8;
    }
}
