/*
 * Reads the first integer of a tree branch by position. It returns -1 when the tree, the index,
 * the branch or the value is unusable.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace BelroZa
{
    internal static class Utils
    {
        internal static int GetIntFromBranch(int index, GH_Structure<GH_Integer> ghTree)
        {
            int value = -1;
            if (ghTree == null || index < 0 || index >= ghTree.PathCount)
            {
                return value;
            }

            try
            {
                var branch = ghTree.get_Branch(index);
                // Only the first item counts, and it must convert to an int; otherwise -1 stays,
                // and any exception also leaves -1.
                if (branch != null && branch.Count > 0 && GH_Convert.ToInt32(branch[0], out int converted, GH_Conversion.Both))
                {
                    value = converted;
                }
            }
            catch
            {
                // Keep previous contract: malformed input returns -1.
            }

            return value;
        }
    }
}
