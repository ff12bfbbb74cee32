/*
 * Registers this assembly's metadata with Grasshopper: a name, description and author fields, no
 * icon, and a fixed GUID that Grasshopper uses to identify the library.
 */
using Grasshopper;
using Grasshopper.Kernel;
using System;
using System.Drawing;

namespace BelroZa
{
    public class BelroZaInfo : Grasshopper.Kernel.GH_AssemblyInfo
    {
        public override string Name => "BelroZa";
        public override Bitmap Icon => null;
        public override string Description => "TorbeFen";
        public override Guid Id => new Guid("99520a33-c93f-43d9-9db9-1851a3412eb2");
        public override string AuthorName => "TorbeFen";
        public override string AuthorContact => "TorbeFen";

        public BelroZaInfo()
        {
        }
    }
}
