/*
 * Finds the folder that holds the plugin's asset files by building a list of candidate folders and
 * returning the first one that exists and contains a marker file. Candidates come first from the
 * assembly's own folder and its parent, then from each versioned install under the Rhino packages
 * folder in application data, with the newest package version first. Blank candidates and
 * case-insensitive duplicates are dropped. If no candidate qualifies, the first candidate is
 * returned anyway, or an empty string when there are none. The listed filesystem and path
 * exceptions raised while looking for candidates become empty results rather than errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BelroZa
{
    internal static class AssetPaths
    {
        internal static string GetAssetsPath()
        {
            string fallbackPath = "";
            // Candidates are already filtered to non-blank, so the fallback is set on the first
            // pass and never changes after that.
            foreach (string candidate in GetAssetsPathCandidates())
            {
                if (string.IsNullOrWhiteSpace(fallbackPath))
                {
                    fallbackPath = candidate;
                }

                if (IsUsableAssetsPath(candidate))
                {
                    return candidate;
                }
            }

            // Reached only when no candidate has the marker file, so callers may get a path that
            // does not exist.
            return fallbackPath;
        }

        internal static string GetModelsPath()
        {
            // For example, an assets path of C:\p\Assets gives C:\p\Assets\Models\. An empty
            // assets path gives the relative path Models\.
            return EnsureTrailingDirectorySeparator(Path.Combine(GetAssetsPath(), "Models"));
        }

        private static string EnsureTrailingDirectorySeparator(string path)
        {
            // An empty path is returned unchanged, and either separator kind counts as already
            // terminated.
            if (string.IsNullOrEmpty(path) ||
                path[path.Length - 1] == Path.DirectorySeparatorChar ||
                path[path.Length - 1] == Path.AltDirectorySeparatorChar)
            {
                return path;
            }

            return path + Path.DirectorySeparatorChar;
        }

        private static IEnumerable<string> GetAssetsPathCandidates()
        {
            List<string> candidates = new List<string>();

            // Order matters: the assembly-relative candidates are checked before any package
            // install.
            AddAssemblyAssetsPathCandidates(candidates);
            AddPackageManagerAssetsPathCandidates(candidates);

            return candidates
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private static void AddAssemblyAssetsPathCandidates(List<string> candidates)
        {
            string assemblyDirectory = GetAssemblyDirectory();
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                return;
            }

            // For an assembly in C:\p\bin this adds C:\p\bin\Assets and then C:\p\Assets.
            candidates.Add(Path.Combine(assemblyDirectory, "Assets"));

            string parentDirectory = TryGetParentDirectory(assemblyDirectory);
            if (!string.IsNullOrWhiteSpace(parentDirectory))
            {
                candidates.Add(Path.Combine(parentDirectory, "Assets"));
            }
        }

        private static void AddPackageManagerAssetsPathCandidates(List<string> candidates)
        {
            AddPackageManagerAssetsPathCandidates(
                candidates,
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        }

        private static void AddPackageManagerAssetsPathCandidates(List<string> candidates, string appDataRoot)
        {
            if (string.IsNullOrWhiteSpace(appDataRoot))
            {
                return;
            }

            // Each subfolder of the packages root is treated as one Rhino version folder. Under
            // each, the BelroZa folder's subfolders are taken as package versions.
            string rhinoPackagesRoot = Path.Combine(appDataRoot, "McNeel", "Rhinoceros", "packages");
            foreach (string rhinoVersionDirectory in SafeGetDirectories(rhinoPackagesRoot))
            {
                string packageRoot = Path.Combine(rhinoVersionDirectory, "BelroZa");
                foreach (string packageVersionDirectory in SafeGetDirectories(packageRoot)
                    .OrderByDescending(GetPackageVersion))
                {
                    candidates.Add(Path.Combine(packageVersionDirectory, "Assets"));
                }
            }
        }

        private static Version GetPackageVersion(string packageVersionDirectory)
        {
            // A folder name that does not parse maps to 0.0, so it sorts after every parsed
            // version above 0.0.
            return Version.TryParse(Path.GetFileName(packageVersionDirectory), out Version version)
                ? version
                : new Version(0, 0);
        }

        private static bool IsUsableAssetsPath(string assetsPath)
        {
            // The folder must contain doNotRemove.txt; an existing folder alone is not enough.
            return Directory.Exists(assetsPath) && File.Exists(Path.Combine(assetsPath, "doNotRemove.txt"));
        }

        private static IEnumerable<string> SafeGetDirectories(string path)
        {
            // A blank or missing path gives an empty sequence without throwing. Only the listed
            // exception types are caught below, and any others propagate.
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return Enumerable.Empty<string>();
            }

            try
            {
                return Directory.GetDirectories(path);
            }
            catch (Exception ex) when (
                ex is UnauthorizedAccessException ||
                ex is IOException ||
                ex is ArgumentException ||
                ex is NotSupportedException ||
                ex is PathTooLongException)
            {
                return Enumerable.Empty<string>();
            }
        }

        private static string GetAssemblyDirectory()
        {
            Assembly assembly = typeof(BelroZaInfo).Assembly;

            // Location is tried first. It is an empty string for assemblies loaded from bytes, and
            // in that case CodeBase, a file: URI, is the fallback.
            if (TryGetDirectoryFromPath(assembly.Location, out string directory))
            {
                return directory;
            }

            if (TryGetDirectoryFromCodeBase(assembly, out directory))
            {
                return directory;
            }

            return "";
        }

        private static bool TryGetDirectoryFromCodeBase(Assembly assembly, out string directory)
        {
            directory = "";

            // Every exception from reading CodeBase is caught, not only the path-related ones.
            try
            {
                return TryGetDirectoryFromPath(assembly.CodeBase, out directory);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool TryGetDirectoryFromPath(string assemblyPath, out string directory)
        {
            directory = "";

            if (string.IsNullOrWhiteSpace(assemblyPath))
            {
                return false;
            }

            try
            {
                string localPath = ToLocalPath(assemblyPath);
                directory = Path.GetDirectoryName(localPath);
                return !string.IsNullOrWhiteSpace(directory);
            }
            catch (Exception ex) when (
                ex is ArgumentException ||
                ex is NotSupportedException ||
                ex is PathTooLongException ||
                ex is UriFormatException)
            {
                // The out value is reset so callers never see a partially computed directory.
                directory = "";
                return false;
            }
        }

        private static string ToLocalPath(string path)
        {
            // Only strings starting with file: are parsed as URIs. A UriFormatException from a
            // malformed one is caught by TryGetDirectoryFromPath.
            if (!path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            Uri uri = new Uri(path, UriKind.Absolute);
            return uri.LocalPath;
        }

        private static string TryGetParentDirectory(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                return "";
            }

            try
            {
                // GetParent returns null for a root folder, which becomes an empty string.
                return Directory.GetParent(directory)?.FullName ?? "";
            }
            catch (Exception ex) when (
                ex is ArgumentException ||
                ex is NotSupportedException ||
                ex is PathTooLongException)
            {
                return "";
            }
        }
    }
}
