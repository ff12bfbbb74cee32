/*
 * Drives Grasshopper components in tests: it fills each input parameter with volatile data, calls
 * ComputeData and reads outputs back flattened. Activate gives each caller its own config folder.
 * Parallel runs are turned off for the assembly because tests set process-wide environment
 * variables, such as the config folder and the service address, which concurrent tests would
 * overwrite.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BelroZa.Components;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelroZa.Tests
{
    // Runs components through the host stand-in as Grasshopper would.
    public static class Host
    {
        // Points the app-data folder at a new temporary folder and activates a trial there; returns that folder.
        public static string Activate(string email = "test@example.com")
        {
            string folder = Directory.CreateTempSubdirectory("torbefen-").FullName;
            // The variable is set before activating, so the trial is written into the new folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            // The inputs are name, company and email, in that order.
            Run(new ActivateComponent(), "Test User", "Test Company", email);
            return folder;
        }

        // inputs[i]: null = no data; Dictionary<GH_Path, IList> = tree; a non-string IList = list at {0}; else one item at {0}.
        public static T Run<T>(T c, params object[] inputs) where T : GH_Component
        {
            for (int i = 0; i < inputs.Length; i++)
            {
                IGH_Param param = c.Params.Input[i];
                // Clearing first stops earlier data from accumulating, and a null input leaves the
                // parameter empty. Parameters past inputs.Length keep whatever they already hold.
                param.ClearData();
                if (inputs[i] is IDictionary<GH_Path, IList> tree)
                {
                    // Each item goes at its own index within the branch's path.
                    foreach (KeyValuePair<GH_Path, IList> branch in tree)
                        for (int j = 0; j < branch.Value.Count; j++)
                            param.AddVolatileData(branch.Key, j, branch.Value[j]);
                }
                else if (inputs[i] is IList list && !(inputs[i] is string))
                {
                    for (int j = 0; j < list.Count; j++)
                        param.AddVolatileData(new GH_Path(0), j, list[j]);
                }
                else if (inputs[i] != null)
                {
                    param.AddVolatileData(new GH_Path(0), 0, inputs[i]);
                }
            }
            c.ComputeData();
            return c;
        }

        public static List<object> Out(GH_Component c, int index)
        {
            List<object> values = new List<object>();
            GH_Structure<IGH_Goo> data = c.Params.Output[index].VolatileData;
            // Walks branches by position and flattens them into one list. A null item stays null.
            for (int i = 0; i < data.PathCount; i++)
                foreach (IGH_Goo goo in data.get_Branch(i))
                    values.Add(goo?.ScriptVariable());
            return values;
        }
    }
}
