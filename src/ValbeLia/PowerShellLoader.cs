/*
 * Finds PowerShell installations under the Program Files folders, keeps those whose
 * System.Management.Automation.dll targets a .NET major version no higher than the running
 * runtime's, and hands out a PowerShellContext for a requested PowerShell major version.
 * GetContext is the main entry point. It returns a cached context, or it calls
 * TryFindPowerShellInstall, which runs FindPowerShellInstallations and then
 * IsCompatibleWithCurrentRuntime on each result before choosing one by version. The context cache
 * is shared static state guarded by one lock and is keyed by the requested major version, not the
 * one actually found. Progress and failure messages all go through Request.RecordErrMsg.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using ReqRespDNClient;

namespace ValbeLia
{
    /// <summary>
    /// Static, so the context cache and lock are shared by every caller in the process.
    /// </summary>
    internal static class PowerShellLoader
    {
        // Cache loaded contexts by preferred major version
        private static readonly Dictionary<int, PowerShellContext> _contexts = new();
        /// <summary>
        /// Guards _contexts in GetContext and GetLoadedVersion, and serialises discovery so two
        /// threads asking for the same version create only one context.
        /// </summary>
        private static readonly object _loadLock = new object();

        /// <summary>
        /// Returns null when no usable installation exists; that failure is not cached, so each
        /// later call repeats the disk scan and metadata checks.
        /// </summary>
        public static PowerShellContext? GetContext(int preferredMajorVersion)
        {
            lock (_loadLock)
            {
                // Check if we already have a context for this version
                if (_contexts.TryGetValue(preferredMajorVersion, out var existing))
                {
                    return existing;
                }

                // Try to find PowerShell installation
                if (!TryFindPowerShellInstall(preferredMajorVersion, out var installPath, out var actualVersion))
                {
                    Request.RecordErrMsg(
                        "PowerShellLoader",
                        $"PowerShell {preferredMajorVersion}.x not found");
                    return null;
                }

                // Create new context
                var context = new PowerShellContext(installPath!, actualVersion!);
                // Stored under the requested major even when a different version was chosen, so
                // asking for 6 and getting 7 caches it under 6, and a later request for 7 builds a
                // separate context.
                _contexts[preferredMajorVersion] = context;
                return context;
            }
        }

        /// <summary>
        /// Picks an installation in three passes over the compatible list: exact major match, then
        /// any higher major, then anything at all; within a pass the first entry in discovery order
        /// wins.
        /// </summary>
        private static bool TryFindPowerShellInstall(
            int preferredMajorVersion,
            out string? installPath,
            out string? actualVersion)
        {
            installPath = null;
            actualVersion = null;

            var installations = FindPowerShellInstallations();

            // Filter for compatible installations (checking TargetFrameworkAttribute)
            var compatible = new List<PSInstallation>();
            foreach (var ps in installations)
            {
                if (IsCompatibleWithCurrentRuntime(ps.Path))
                {
                    compatible.Add(ps);
                }
            }

            // compatible is a subset of installations, so the difference is exactly how many the
            // runtime check rejected.
            if (compatible.Count < installations.Count)
            {
                var incompatibleCount = installations.Count - compatible.Count;
                Request.RecordErrMsg(
                    "PowerShellLoader",
                    $"Filtered out {incompatibleCount} incompatible PowerShell installation(s)");
            }

            if (compatible.Count == 0)
            {
                Request.RecordErrMsg(
                    "PowerShellLoader",
                    "No compatible PowerShell installations found");
                return false;
            }

            // Strategy 1: Exact match on major version
            foreach (var ps in compatible)
            {
                // If two directories share the requested major, such as "7" and "7-preview",
                // whichever Directory.GetDirectories returned first is used.
                if (ps.MajorVersion == preferredMajorVersion)
                {
                    installPath = ps.Path;
                    actualVersion = ps.Version;
                    return true;
                }
            }

            // Strategy 2: Find a higher version
            foreach (var ps in compatible)
            {
                // Exact matches already returned above, so this effectively finds a strictly
                // higher major, taking the first listed rather than the lowest; for preferred 6
                // with [9, 8] in that order, 9 is chosen.
                if (ps.MajorVersion >= preferredMajorVersion)
                {
                    installPath = ps.Path;
                    actualVersion = ps.Version;
                    Request.RecordErrMsg(
                        "PowerShellLoader",
                        $"Using PowerShell {actualVersion} instead of {preferredMajorVersion}.x");
                    return true;
                }
            }

            // Strategy 3: Use the first available
            foreach (var ps in compatible)
            {
                // Reached only when every compatible install is older than requested; for
                // preferred 8 with [6, 7] listed, the loop returns 6 on its first iteration.
                installPath = ps.Path;
                actualVersion = ps.Version;
                Request.RecordErrMsg(
                    "PowerShellLoader",
                    $"Using PowerShell {actualVersion} (preferred {preferredMajorVersion}.x not found)");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the assembly's metadata through System.Reflection.Metadata without loading it.
        /// Returns false only when the dll is missing, the target version can't be parsed, or it
        /// needs a newer .NET major than Environment.Version; every other outcome, including
        /// exceptions, counts as compatible.
        /// </summary>
        private static bool IsCompatibleWithCurrentRuntime(string psInstallPath)
        {
            try
            {
                var assemblyPath = Path.Combine(psInstallPath, "System.Management.Automation.dll");
                if (!File.Exists(assemblyPath))
                {
                    Request.RecordErrMsg(
                        "PowerShellLoader",
                        "Did not find PowerShell at " + psInstallPath);
                    return false;
                }

                // The stream and PEReader are disposed when the method returns, so the metadata
                // reader must not be used after that.
                using var stream = File.OpenRead(assemblyPath);
                using var pe = new PEReader(stream);
                var reader = pe.GetMetadataReader();

                // Walks every custom attribute row in the metadata, not just assembly-level ones;
                // the first TargetFrameworkAttribute found decides the result.
                foreach (var attrHandle in reader.CustomAttributes)
                {
                    var attr = reader.GetCustomAttribute(attrHandle);
                    // An attribute type defined in another assembly has its constructor recorded
                    // as a MemberReference; constructors defined inside this assembly are skipped.
                    if (attr.Constructor.Kind == HandleKind.MemberReference)
                    {
                        var memberRef = reader.GetMemberReference((MemberReferenceHandle)attr.Constructor);
                        var typeRef = reader.GetTypeReference((TypeReferenceHandle)memberRef.Parent);
                        var typeName = reader.GetString(typeRef.Name);

                        if (typeName == "TargetFrameworkAttribute")
                        {
                            // A custom attribute blob starts with a two-byte prolog, followed by
                            // the constructor arguments, the first being the framework name as a
                            // serialized string.
                            var blobReader = reader.GetBlobReader(attr.Value);
                            blobReader.ReadUInt16(); // prolog
                            var frameworkName = blobReader.ReadSerializedString();
                            Request.RecordErrMsg(
                                "PowerShellLoader",
                                "Found PowerShell at " + psInstallPath + " targeting " + frameworkName);
                            var currentDotnetVersion = Environment.Version.Major;

                            // parse something like ".NETCoreApp,Version=v9.0", parse the .net version
                            int requiredVersion = 0;
                            // For ".NETCoreApp,Version=v9.0", Substring from the last '=' gives
                            // "=v9.0", trimming 'v' and '=' gives "9.0", and the part before the
                            // first dot parses to 9; on a runtime with major 8 that install is
                            // rejected.
                            var lastEqualIndex = frameworkName!.LastIndexOf('=');
                            if (-1 != lastEqualIndex)
                            {
                                int.TryParse(frameworkName.Substring(lastEqualIndex).Trim("v=".ToCharArray()).Split('.')[0],
                                out requiredVersion);
                            }
                            // Stays 0 when the name has no '=' or the number fails to parse, since
                            // TryParse writes 0 on failure.
                            if (0 == requiredVersion)
                            {
                                Request.RecordErrMsg(
                                    "PowerShellLoader", $"Skipping PowerShell at {psInstallPath} because can't determine required .NET version from {frameworkName}");
                                return false;
                            }
                            else if (requiredVersion > currentDotnetVersion)
                            {
                                Request.RecordErrMsg(
                                    "PowerShellLoader",
                                    $"Skipping PowerShell at {psInstallPath} - requires .NET {requiredVersion}, but running on .NET {currentDotnetVersion}");
                                return false;
                            }
                            return true;
                        }
                    }
                }

                // No TargetFrameworkAttribute was found, so the install is kept rather than
                // excluded.
                Request.RecordErrMsg(
                    "PowerShellLoader",
                    "Can't determine version of Powershell at " + psInstallPath + " - assuming compatible");
                // can't determine - assume compatible (fallback to loading)
                return true;
            }
            catch (Exception ex)
            {
                // Any error reading the file - assume compatible
                Request.RecordErrMsg(
                    "PowerShellLoader",
                    "Error checking compatibility for " + psInstallPath + ": " + ex.Message);
                // Unreadable or malformed files don't exclude an install; they are logged and
                // treated as compatible.
                return true;
            }
        }

        /// <summary>
        /// Path is the version directory, Version is that directory's name verbatim, and
        /// MajorVersion is the integer before its first '.' or '-'.
        /// </summary>
        private class PSInstallation
        {
            public string Path { get; set; } = null!;
            public string Version { get; set; } = null!;
            public int MajorVersion { get; set; }
        }

        private static List<PSInstallation> FindPowerShellInstallations()
        {
            var installations = new List<PSInstallation>();

            // Search in Program Files
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (!string.IsNullOrEmpty(programFiles))
            {
                var psRoot = Path.Combine(programFiles, "PowerShell");
                if (Directory.Exists(psRoot))
                {
                    foreach (var versionDir in Directory.GetDirectories(psRoot))
                    {
                        if (File.Exists(Path.Combine(versionDir, "System.Management.Automation.dll")))
                        {
                            try
                            {
                                // Parse version from directory name
                                var dirName = Path.GetFileName(versionDir);
                                // "7-preview" and "7.4" both yield "7"; a name like "latest" fails
                                // TryParse and the directory is skipped silently.
                                var versionPart = dirName.Split('.', '-')[0];
                                if (int.TryParse(versionPart, out var majorVersion))
                                {
                                    installations.Add(new PSInstallation
                                    {
                                        Path = versionDir,
                                        Version = dirName,
                                        MajorVersion = majorVersion
                                    });
                                }
                            }
                            catch
                            {
                                // Ignore malformed directory names
                            }
                        }
                    }
                }
            }

            // Search in Program Files on the system drive
            var systemDrive = Path.GetPathRoot(Environment.SystemDirectory);
            // GetPathRoot gives just the drive root, such as "C:\", so this comparison with the
            // full ProgramFiles path rarely matches. The second search adds "<root>Program
            // Files\PowerShell", which differs from the first when ProgramFiles resolves
            // elsewhere, for example to the x86 folder in a 32-bit process on 64-bit Windows.
            if (!string.IsNullOrEmpty(systemDrive) && systemDrive != programFiles)
            {
                var altPsRoot = Path.Combine(systemDrive, "Program Files", "PowerShell");
                if (Directory.Exists(altPsRoot))
                {
                    foreach (var versionDir in Directory.GetDirectories(altPsRoot))
                    {
                        if (File.Exists(Path.Combine(versionDir, "System.Management.Automation.dll")))
                        {
                            try
                            {
                                var dirName = Path.GetFileName(versionDir);
                                var versionPart = dirName.Split('.', '-')[0];
                                if (int.TryParse(versionPart, out var majorVersion))
                                {
                                    // Avoid duplicates if same as before
                                    if (!installations.Any(i => i.Path.Equals(versionDir, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        // Added only if no earlier entry has the same path
                                        // ignoring case, so a directory reached through both roots
                                        // is listed once.
                                        installations.Add(new PSInstallation
                                        {
                                            Path = versionDir,
                                            Version = dirName,
                                            MajorVersion = majorVersion
                                        });
                                    }
                                }
                            }
                            catch
                            {
                                // Ignore malformed directory names
                            }
                        }
                    }
                }
            }

            // Logged even when nothing was found, producing a count of 0 and an empty list.
            Request.RecordErrMsg(
                "PowerShellLoader",
                $"Found {installations.Count} PowerShell installation(s): {string.Join(", ", installations.Select(i => i.Version))}");
            return installations;
        }

        /// <summary>
        /// Rescans the disk on every call and neither reads nor fills the context cache. The result
        /// is a comma-separated list of majors of compatible installs in discovery order, with
        /// duplicates kept ("7" and "7-preview" give "7,7"), or an empty string when none qualify.
        /// </summary>
        public static string GetSupportedPowershellVersions()
        {
            var supported = "";
            var installations = PowerShellLoader.FindPowerShellInstallations();
            foreach (var ps in installations)
            {
                if (IsCompatibleWithCurrentRuntime(ps.Path))
                {
                    if (supported.Length > 0)
                        supported += ",";
                    supported += $"{ps.MajorVersion}";
                }
            }
            return supported;
        }

        // Public query methods
        public static bool IsPowerShellAvailable(int preferredMajorVersion = 7)
        {
            // Calls GetContext rather than only probing, so a positive answer also creates and
            // caches a context for that key.
            return GetContext(preferredMajorVersion) != null;
        }

        /// <summary>
        /// Only reads the cache and never triggers discovery; it returns "Not loaded" until
        /// GetContext has succeeded for this exact key.
        /// </summary>
        public static string GetLoadedVersion(int preferredMajorVersion = 7)
        {
            lock (_loadLock)
            {
                if (_contexts.TryGetValue(preferredMajorVersion, out var context))
                {
                    // Under a fallback choice this is the cached context's version, which can
                    // differ from the requested major.
                    return context.Version;
                }
                return "Not loaded";
            }
        }
    }
}
