/*
 * Loads the floor-plan library from a JSON file in a given folder. It can also append plans from
 * the custom library path in settings, marking each of them Custom. A missing, unreadable,
 * malformed or empty custom file leaves the library as loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Yolo.Library;
using Yolo.Settings;

namespace Yolo.PlanLibrary
{
    public static class Create
    {
        // dir: the Assets folder holding the library file (a JSON array of LibraryFloorplan).
        public static Planlibrary LoadPlanLibrary(string dir, bool addCustomPlans)
        {
            // The default library file name inside dir.
            return LoadPlanLibrary(dir, "doNotRemove.txt", addCustomPlans);
        }

        public static Planlibrary LoadPlanLibrary(string dir, string libraryName, bool addCustomPlans)
        {
            var library = new Planlibrary(global::Utils.IO.DeserializedObjectFromFilePath<List<LibraryFloorplan>>(Path.Combine(dir, libraryName), false));
            if (addCustomPlans)
            {
                AddCustomPlans(library);
            }
            return library;
        }

        // Adds the in-house plans (same format) at CustomSettings.FilePathCustomLibrary; a missing or unreadable file adds nothing.
        public static void AddCustomPlans(Planlibrary library)
        {
            string path = CustomSettingsPresenter.CustomSettings.FilePathCustomLibrary;
            // File.Exists is also false for a null or empty path, so an unset setting adds
            // nothing.
            if (!File.Exists(path))
            {
                return;
            }
            string text;
            try
            {
                // Only IO and access errors are swallowed; any other exception from the read
                // propagates.
                text = File.ReadAllText(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return;
            }
            List<LibraryFloorplan> custom = global::Utils.IO.SafeDeserialize<List<LibraryFloorplan>>(text, false, out bool ok);
            if (!ok || custom.Count == 0)
            {
                return;
            }
            // Plans are flagged before they are appended; the custom plans follow the existing
            // ones in library order.
            custom.ForEach(p => p.Meta.Custom = true);
            library.SetFloorplans(library.Floorplans.Concat(custom));
        }
    }
}
