/*
 * Pairs a requested room Program with a country name; DeepCopy copies the Program and reuses the
 * country string.
 */
using Yolo.PlanLibrary.Meta;

namespace Planning.Generate.Input
{
    public class Preferences
    {
        public Preferences(Program program, string country)
        {
            Program = program;
            Country = country;
        }

        public Program Program { get; set; }

        public string Country { get; set; }

        public Preferences DeepCopy()
        {
            return new Preferences(Program.DeepCopy(), Country);
        }
    }
}
