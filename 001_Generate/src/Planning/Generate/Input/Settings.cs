/*
 * Per-request generation flags: whether the entrance may be adjusted, plus a try index.
 */
namespace Planning.Generate.Input
{
    public class Settings
    {
        public Settings(bool allowEntranceToAdjust, int tryIndex)
        {
            AllowEntranceToAdjust = allowEntranceToAdjust;
            TryIndex = tryIndex;
        }

        /// <summary>
        /// The true initializer never survives, because the only constructor assigns the value
        /// passed in.
        /// </summary>
        public bool AllowEntranceToAdjust { get; set; } = true;
        public int TryIndex { get; set; }
        public Settings DeepCopy()
        {
            return new Settings(AllowEntranceToAdjust, TryIndex);
        }
    }
}
