/*
 * Appends timestamped lines to several log files at once. The files sit in the configured or
 * derived log folder, the assembly's folder, and subfolders of local application data and of the
 * user's documents folder. The file set is chosen on the first Write. Each file is trimmed to its
 * latest sessions, gets a session marker, and is kept only if those steps succeed. One lock
 * serializes setup and every write, and all file errors are swallowed.
 */
namespace CrowdControl
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;

    /// <summary>
    /// Logs to every writable location so the log is easy to find.
    /// </summary>
    public static class CrowdControlLog
    {
        public const string LogFile = "CrowdControl.log";
        /// <summary>
        /// With 3, trimming keeps the last two earlier sessions, so with the marker written next a
        /// file holds at most three.
        /// </summary>
        private const int MaxSessions = 3;
        /// <summary>
        /// Lines containing this text mark where a session starts; TrimOldSessions counts them.
        /// </summary>
        private const string SessionMarker = " : Crowd Control log started (";

        private static readonly object Lock = new object();
        private static string _logDirectory;
        private static List<string> _activeLogPaths;

        /// <summary>
        /// Until Initialize sets a folder, this is recomputed from the assembly location on each
        /// read.
        /// </summary>
        public static string LogDirectory => _logDirectory ?? GetLogDirectory();

        public static string LogPath
        {
            get
            {
                // The first active path is the primary folder's file if setup succeeded there,
                // otherwise the next candidate that worked.
                if (_activeLogPaths != null && _activeLogPaths.Count > 0)
                {
                    return _activeLogPaths[0];
                }

                return Path.Combine(LogDirectory, LogFile);
            }
        }

        public static void Initialize(string logDirectory)
        {
            if (string.IsNullOrWhiteSpace(logDirectory))
            {
                return;
            }

            // Only affects files chosen by a later first Write; once _activeLogPaths is built it
            // is not recomputed.
            _logDirectory = logDirectory;
        }

        public static void Write(object message)
        {
            lock (Lock)
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " : " + message + Environment.NewLine;

                // The file set is built only once. A candidate that throws during setup is left
                // out for the rest of the process.
                if (_activeLogPaths == null)
                {
                    _activeLogPaths = new List<string>();
                    foreach (string candidate in GetCandidateLogPaths())
                    {
                        try
                        {
                            string dir = Path.GetDirectoryName(candidate);
                            if (!string.IsNullOrEmpty(dir))
                            {
                                Directory.CreateDirectory(dir);
                            }

                            TrimOldSessions(candidate);
                            File.AppendAllText(
                                candidate,
                                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + SessionMarker + candidate + ")" + Environment.NewLine);
                            _activeLogPaths.Add(candidate);
                        }
                        catch
                        {
                        }
                    }
                }

                foreach (string path in _activeLogPaths)
                {
                    try
                    {
                        // A failing file skips this line but stays in the list for the next write.
                        File.AppendAllText(path, line);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static IEnumerable<string> GetCandidateLogPaths()
        {
            string primary = null;
            try
            {
                primary = Path.Combine(LogDirectory, LogFile);
            }
            catch
            {
            }

            if (primary != null)
            {
                yield return primary;
            }

            string scriptsDir = null;
            try
            {
                scriptsDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(scriptsDir))
            {
                string sibling = Path.Combine(scriptsDir, LogFile);
                // Skipped when the assembly folder holds the same file as the primary path,
                // compared without case, so one file is not written twice.
                if (!string.Equals(sibling, primary, StringComparison.OrdinalIgnoreCase))
                {
                    yield return sibling;
                }
            }

            string localAppData = null;
            try
            {
                localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(localAppData))
            {
                yield return Path.Combine(localAppData, "CrowdControlRDR2", LogFile);
            }

            string docs = null;
            try
            {
                docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(docs))
            {
                yield return Path.Combine(docs, "CrowdControlRDR2", LogFile);
            }
        }

        private static void TrimOldSessions(string logPath)
        {
            if (!File.Exists(logPath))
            {
                return;
            }

            string[] lines;
            try
            {
                lines = File.ReadAllLines(logPath);
            }
            catch
            {
                return;
            }

            if (lines.Length == 0)
            {
                return;
            }

            var markers = new List<int>();
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].IndexOf(SessionMarker, StringComparison.Ordinal) >= 0)
                {
                    markers.Add(i);
                }
            }

            int keepMarkers = MaxSessions - 1;
            // With two markers or fewer, the file is left as it is.
            if (markers.Count <= keepMarkers)
            {
                return;
            }

            int keepStart = markers[markers.Count - keepMarkers];
            var kept = new StringBuilder();
            for (int i = keepStart; i < lines.Length; i++)
            {
                kept.AppendLine(lines[i]);
            }

            try
            {
                File.WriteAllText(logPath, kept.ToString());
            }
            catch
            {
            }
        }

        private static string GetLogDirectory()
        {
            try
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // If the assembly sits in a folder named scripts, in any case, the parent is used:
                // a file in Game/scripts gives Game.
                if (!string.IsNullOrEmpty(dir) &&
                    string.Equals(Path.GetFileName(dir), "scripts", StringComparison.OrdinalIgnoreCase))
                {
                    return Directory.GetParent(dir).FullName;
                }

                return !string.IsNullOrEmpty(dir) ? dir : Environment.CurrentDirectory;
            }
            catch
            {
                return Environment.CurrentDirectory;
            }
        }
    }
}
