/*
 * Holds requested counts for eight room types, which the constructor takes in a fixed parameter
 * order.
 */
namespace Planning.Generate.Input
{
    public class Program
    {
        public Program(int beds, int baths, int wc, int storage, int kitchen, int walkInCloset, int fuseBox, int shaft)
        {
            Beds = beds;
            Baths = baths;
            WC = wc;
            Storage = storage;
            Kitchen = kitchen;
            WalkInCloset = walkInCloset;
            FuseBox = fuseBox;
            Shaft = shaft;
        }

        public int Beds { get; set; }
        public int Baths { get; set; }
        public int WC { get; set; }
        public int Storage { get; set; }
        public int Kitchen { get; set; }
        public int WalkInCloset { get; set; }
        public int FuseBox { get; set; }
        public int Shaft { get; set; }

        /// <summary>
        /// Copies all eight counts; they are plain integers, so the copy shares nothing with the
        /// source.
        /// </summary>
        public Program DeepCopy()
        {
            return new Program(Beds, Baths, WC, Storage, Kitchen, WalkInCloset, FuseBox, Shaft);
        }
    }
}
