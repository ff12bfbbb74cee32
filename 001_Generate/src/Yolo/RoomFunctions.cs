/*
 * Gives each room-function name a fixed index from 0 (Bed) to 8 (Circulation); lookups are
 * case-sensitive and must match these names exactly.
 */
namespace Yolo
{
    using System.Collections.Generic;

    public static class RoomFunctions
    {
        public static Dictionary<string, int> KnownIndexes { get; } = new Dictionary<string, int>
        {
            ["Bed"] = 0,
            ["Bath"] = 1,
            ["WC"] = 2,
            ["Storage"] = 3,
            ["Kitchen"] = 4,
            ["WalkInCloset"] = 5,
            ["FuseBox"] = 6,
            ["Living"] = 7,
            ["Circulation"] = 8,
        };
    }
}
