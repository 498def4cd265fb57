/*
 * Reads and writes the [Version] section of version.ini in the install root and picks which
 * version folder the launcher should start. A version folder is a subfolder of the install root
 * that holds galtavik.exe, named in Current, Previous or Pending. LoadOrNull parses the file into
 * the five properties, TryRollback edits them in memory, and Save or TrySave writes all of them
 * back with a fresh CurrentVersionDir and UpdatedAt. ResolveLaunchVersionDir prefers Pending, then
 * Current, from the file, and only when the file is absent scans the install root for V-named
 * folders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GaltaVikLauncher
{
    /// <summary>Lightweight version.ini reader/writer for launcher (.NET 4.0).</summary>
    internal sealed class VersionIni
    {
        public const string FileName = "version.ini";
        public const string Section = "Version";

        /// <summary>
        /// Current, Previous and Pending hold folder names relative to the install root, not full
        /// paths.
        /// </summary>
        public string Current { get; set; }
        public string Previous { get; set; }
        public string Pending { get; set; }
        /// <summary>
        /// Absolute path built from Current by RefreshCurrentVersionDir; empty when Current is
        /// blank.
        /// </summary>
        public string CurrentVersionDir { get; set; }
        public string UpdatedAt { get; set; }

        public static string GetPath(string installRoot)
        {
            return Path.Combine(installRoot, FileName);
        }

        /// <summary>
        /// Returns null only when the file does not exist; an existing but empty or section-less
        /// file gives an instance whose properties are all empty strings, and read errors
        /// propagate.
        /// </summary>
        public static VersionIni LoadOrNull(string installRoot)
        {
            var path = GetPath(installRoot);
            if (!File.Exists(path))
            {
                return null;
            }

            var map = ReadIniMap(path);
            return new VersionIni
            {
                Current = Get(map, "Current"),
                Previous = Get(map, "Previous"),
                Pending = Get(map, "Pending"),
                CurrentVersionDir = Get(map, "CurrentVersionDir"),
                UpdatedAt = Get(map, "UpdatedAt"),
            };
        }

        /// <summary>
        /// When version.ini exists its Pending and Current are the only candidates, so if neither
        /// holds galtavik.exe the result is null even if scanning would find other version folders;
        /// the returned name is trimmed.
        /// </summary>
        public static string ResolveLaunchVersionDir(string installRoot)
        {
            var ini = LoadOrNull(installRoot);
            if (ini != null)
            {
                if (IsValidVersionDir(installRoot, ini.Pending))
                {
                    return ini.Pending.Trim();
                }

                if (IsValidVersionDir(installRoot, ini.Current))
                {
                    return ini.Current.Trim();
                }

                return null;
            }

            // Discovery runs only when version.ini is absent; equal versions are ordered by name,
            // so V1.0 wins over V1 because both parse as 1.0.
            var versions = DiscoverVersionDirs(installRoot);
            if (versions.Count == 0)
            {
                return null;
            }

            // Picks the newest version by the number after the V (V10 over V9, V1.0.10 over
            // V1.0.9); names that do not parse as a version rank below those that do.
            return versions.OrderByDescending(ParseVersionOrNull)
                .ThenByDescending(x => x, StringComparer.OrdinalIgnoreCase)
                .First();
        }

        /// <summary>
        /// Expects a non-empty name whose first character is the V prefix; a bare V, a name like
        /// Vbeta, or one with more than four numeric parts gives null.
        /// </summary>
        private static Version ParseVersionOrNull(string dirName)
        {
            // System.Version needs two parts, so a bare number such as V10 is read as 10.0.
            string text = dirName.Substring(1);
            if (text.IndexOf('.') < 0)
            {
                text += ".0";
            }

            Version version;
            return Version.TryParse(text, out version) ? version : null;
        }

        /// <summary>
        /// Returns null when the folder fails IsValidVersionDir, so a non-null result names a file
        /// that existed at the time of the check.
        /// </summary>
        public static string ResolveExePath(string installRoot, string versionDirName)
        {
            if (!IsValidVersionDir(installRoot, versionDirName))
            {
                return null;
            }

            return Path.Combine(installRoot, versionDirName.Trim(), "galtavik.exe");
        }

        /// <summary>
        /// CurrentVersionDir is recomputed from Current and any earlier value is overwritten, so
        /// Current must be final before saving; UpdatedAt is likewise replaced with the local time
        /// and its offset.
        /// </summary>
        public void Save(string installRoot)
        {
            RefreshCurrentVersionDir(installRoot);
            UpdatedAt = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

            var sb = new StringBuilder();
            sb.AppendLine("[Version]");
            sb.AppendLine("Current=" + (Current ?? string.Empty));
            sb.AppendLine("Previous=" + (Previous ?? string.Empty));
            sb.AppendLine("Pending=" + (Pending ?? string.Empty));
            sb.AppendLine("CurrentVersionDir=" + (CurrentVersionDir ?? string.Empty));
            sb.AppendLine("UpdatedAt=" + (UpdatedAt ?? string.Empty));

            var path = GetPath(installRoot);
            // The content is written in full to a uniquely named file in the temp folder and only
            // then copied over version.ini, so a failure while writing leaves the existing
            // version.ini untouched.
            var tempFile = Path.Combine(Path.GetTempPath(), "galtavik-version-" + Guid.NewGuid().ToString("N") + ".ini");
            try
            {
                // UTF-8 without a byte order mark.
                File.WriteAllText(tempFile, sb.ToString(), new UTF8Encoding(false));
                File.Copy(tempFile, path, true);
            }
            finally
            {
                // Cleanup errors are ignored so they cannot replace the outcome of the copy.
                try
                {
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Only access and I/O errors become false; any other exception from Save reaches the
        /// caller.
        /// </summary>
        public bool TrySave(string installRoot)
        {
            try
            {
                Save(installRoot);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public void RefreshCurrentVersionDir(string installRoot)
        {
            if (string.IsNullOrWhiteSpace(Current))
            {
                CurrentVersionDir = string.Empty;
                return;
            }

            CurrentVersionDir = Path.Combine(installRoot, Current.Trim());
        }

        /// <summary>
        /// A folder counts as valid only if galtavik.exe exists in it; whitespace around the name is
        /// ignored.
        /// </summary>
        public static bool IsValidVersionDir(string installRoot, string versionDirName)
        {
            if (string.IsNullOrWhiteSpace(versionDirName))
            {
                return false;
            }

            var exe = Path.Combine(installRoot, versionDirName.Trim(), "galtavik.exe");
            return File.Exists(exe);
        }

        /// <summary>Swap Previous and Current; Pending is cleared.</summary>
        public bool TryRollback(string installRoot)
        {
            // Only Previous is checked; Current may be blank or invalid and becomes the new
            // Previous, or empty if blank. Example: Current=V2, Previous=V1 becomes Current=V1,
            // Previous=V2, so a second rollback returns to V2. Nothing is written here; the caller
            // must save.
            if (!IsValidVersionDir(installRoot, Previous))
            {
                return false;
            }

            string priorCurrent = Current;
            Current = Previous.Trim();
            Previous = string.IsNullOrWhiteSpace(priorCurrent) ? string.Empty : priorCurrent.Trim();
            Pending = string.Empty;
            RefreshCurrentVersionDir(installRoot);
            return true;
        }

        /// <summary>
        /// Returns bare names of direct subfolders only, in the order Directory.GetDirectories
        /// gives them; an absent root gives an empty list.
        /// </summary>
        public static List<string> DiscoverVersionDirs(string installRoot)
        {
            var result = new List<string>();
            if (!Directory.Exists(installRoot))
            {
                return result;
            }

            foreach (var dir in Directory.GetDirectories(installRoot))
            {
                var name = Path.GetFileName(dir);
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                // Only folders whose names start with V or v and contain galtavik.exe count as
                // versions.
                if (name[0] != 'V' && name[0] != 'v')
                {
                    continue;
                }

                var exe = Path.Combine(dir, "galtavik.exe");
                if (File.Exists(exe))
                {
                    result.Add(name);
                }
            }

            return result;
        }

        /// <summary>
        /// Missing keys read as empty strings, so properties loaded through it are never null.
        /// </summary>
        private static string Get(Dictionary<string, string> map, string key)
        {
            string v;
            if (!map.TryGetValue(key, out v))
            {
                return string.Empty;
            }

            return (v ?? string.Empty).Trim();
        }

        private static Dictionary<string, string> ReadIniMap(string path)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] lines;
            try
            {
                // If the UTF-8 read throws, the read is retried once with the default overload,
                // and a second failure propagates out of LoadOrNull.
                lines = File.ReadAllLines(path, Encoding.UTF8);
            }
            catch
            {
                lines = File.ReadAllLines(path);
            }

            // Keys are collected only while inside a [Version] header; any other header turns
            // collection off until [Version] appears again.
            bool inVersion = false;
            foreach (var raw in lines)
            {
                var line = (raw ?? string.Empty).Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                {
                    continue;
                }

                if (line[0] == '[')
                {
                    // The trimmed header must equal [Version] apart from case, so [ Version ] does
                    // not count.
                    inVersion = string.Equals(line, "[Version]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (!inVersion)
                {
                    continue;
                }

                int eq = line.IndexOf('=');
                // Lines with no = or beginning with one have no key and are skipped.
                if (eq <= 0)
                {
                    continue;
                }

                var key = line.Substring(0, eq).Trim();
                // Only the first = splits, so Key=a=b stores a=b; a repeated key keeps its last
                // value, and lookups ignore case.
                var value = line.Substring(eq + 1).Trim();
                map[key] = value;
            }

            return map;
        }
    }
}
