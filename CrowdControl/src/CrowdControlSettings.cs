/*
 * Loads the mod's options from an INI file in the game folder. It creates a default file when none
 * exists and adds any known setting the file lacks. Load resets every option to its default,
 * parses key=value lines into the static properties through Apply, and records each key it saw in
 * seenKeys. WriteMissingSettings then compares that set against KnownSettings and inserts absent
 * keys with their current values. Out-of-range numbers are clamped and unreadable values keep the
 * prior value, so the properties hold a usable setting even when the file is damaged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CrowdControl
{
    /// <summary>
    /// Loads user options from CrowdControl.ini (next to RDR2.exe).
    /// </summary>
    public static class CrowdControlSettings
    {
        /// <summary>
        /// Joined to the directory passed to Load to form IniPath.
        /// </summary>
        public const string FileName = "CrowdControl.ini";

        /// <summary>Always draw the internal state debug overlay.</summary>
        public static bool ShowStateDebugOverlay { get; private set; }

        /// <summary>
        /// Must run before the properties are read for file values; until then they hold the
        /// initializer defaults. A blank directory leaves the defaults in place and touches no
        /// file.
        /// </summary>
        public static void Load(string gameRootDirectory)
        {
            // Resetting and clearing first lets a second Load start clean. Keys removed from the
            // file fall back to defaults instead of keeping the previous load's values, and stale
            // entries in seenKeys cannot hide missing settings.
            ResetDefaults();
            seenKeys.Clear();

            if (string.IsNullOrWhiteSpace(gameRootDirectory))
                return;

            IniPath = Path.Combine(gameRootDirectory, FileName);

            // A freshly written default file contains all nine known keys, so parsing it marks
            // every key seen and WriteMissingSettings changes nothing.
            if (!File.Exists(IniPath))
                TryWriteDefaultIni(IniPath);

            // Checked again because TryWriteDefaultIni logs and swallows its failures; if the file
            // still does not exist, the defaults stand.
            if (!File.Exists(IniPath))
                return;

            try
            {
                ParseIni(File.ReadAllLines(IniPath));
            }
            catch (Exception ex)
            {
                CrowdControlLog.Write("Failed to read " + IniPath + ": " + ex.Message);
                // Returning here skips WriteMissingSettings, so a file that could not be read is
                // never rewritten.
                return;
            }

            // Runs after parsing because it depends on seenKeys and writes the parsed values, not
            // the defaults, for any key it adds.
            WriteMissingSettings(IniPath);
        }

        /// <summary>Inserts any known settings that are missing from an existing file.</summary>
        private static void WriteMissingSettings(string path)
        {
            try
            {
                // The file is read again so that its comments, blank lines and unknown keys
                // survive the rewrite. Nothing is written unless at least one key was inserted.
                // Any I/O error leaves the file untouched, because the single write comes last.
                var lines = new List<string>(File.ReadAllLines(path));
                bool changed = false;

                foreach (var setting in KnownSettings)
                {
                    string section = setting[0];
                    string key = setting[1];
                    string comment = setting[2];

                    // A key found anywhere in the file counts, whatever section it sits under,
                    // since ParseIni ignores section headers.
                    if (seenKeys.Contains(key.ToLowerInvariant()))
                        continue;

                    // Uses the current value, so a file containing only PrimeTextPool=yes gets
                    // TextPoolPrimeIntervalMs=250 added rather than the default 0.
                    string value = CurrentValueOf(key);
                    InsertSetting(lines, section, key, comment, value);
                    changed = true;
                    CrowdControlLog.Write("Added missing setting to " + path + ": " + key + "=" + value);
                }

                if (changed)
                    File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                CrowdControlLog.Write("Could not update " + path + " with missing settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the section header by a trimmed, case-insensitive match. If the section is absent,
        /// it is appended at the end of the file. Otherwise the entry goes right after the last
        /// non-blank line before the next line starting with "[", so trailing blank lines stay
        /// below it. Example: a header at index 10, settings at 11 and 12, a blank line at 13 and
        /// the next header at 14 give insertAt 13.
        /// </summary>
        private static void InsertSetting(List<string> lines, string section, string key, string comment, string value)
        {
            string header = "[" + section + "]";
            int sectionStart = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (string.Equals(lines[i].Trim(), header, StringComparison.OrdinalIgnoreCase))
                {
                    sectionStart = i;
                    break;
                }
            }

            if (sectionStart < 0)
            {
                // Adds a blank separator only when the last line has text; an empty list or a file
                // ending in a blank line gets none.
                if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0)
                    lines.Add("");
                lines.Add(header);
                lines.Add("; " + comment);
                lines.Add(key + "=" + value);
                return;
            }

            int insertAt = sectionStart + 1;
            for (int i = sectionStart + 1; i < lines.Count; i++)
            {
                string trimmed = lines[i].Trim();
                if (trimmed.StartsWith("["))
                    break;
                if (trimmed.Length > 0)
                    insertAt = i + 1;
            }

            // Both inserts use the same index. The key line goes in first, and the comment
            // inserted at that index pushes it down one, leaving the comment directly above the
            // key.
            lines.Insert(insertAt, key + "=" + value);
            lines.Insert(insertAt, "; " + comment);
        }

        /// <summary>
        /// Formats a property's value as it should appear in the file, matching the key
        /// case-insensitively. Every key in KnownSettings has a case here; any other key yields an
        /// empty string.
        /// </summary>
        private static string CurrentValueOf(string key)
        {
            switch (key.ToLowerInvariant())
            {
                case "hidemissiongatedeffectsduringmission":
                    return BoolText(HideMissionGatedEffectsDuringMission);
                case "showmissionrestrictedbanner":
                    return BoolText(ShowMissionRestrictedBanner);
                case "showcutscenebanner":
                    return BoolText(ShowCutsceneBanner);
                case "showcrowdcontrolnameplates":
                    return BoolText(ShowCrowdControlNamePlates);
                case "showstatedebugoverlay":
                    return BoolText(ShowStateDebugOverlay);
                case "textpoolprimeintervalms":
                    return TextPoolPrimeIntervalMs.ToString(CultureInfo.InvariantCulture);
                case "statedebughotkeydurationms":
                    return StateDebugHotkeyDurationMs.ToString(CultureInfo.InvariantCulture);
                case "effectbatchsize":
                    return EffectBatchSize.ToString(CultureInfo.InvariantCulture);
                case "effectbatchdelayms":
                    return EffectBatchDelayMs.ToString(CultureInfo.InvariantCulture);
                default:
                    return "";
            }
        }

        /// <summary>
        /// Produces the lowercase words used in the default file, which ParseBool reads back on the
        /// next load.
        /// </summary>
        private static string BoolText(bool value)
        {
            return value ? "true" : "false";
        }

        /// <summary>
        /// One-line summary of the loaded values for the log. IniPath shows "(none)" until a Load
        /// call has been given a non-blank directory.
        /// </summary>
        public static string FormatForLog()
        {
            return "ini=" + (IniPath ?? "(none)")
                + " hideMissionEffects=" + HideMissionGatedEffectsDuringMission
                + " missionBanner=" + ShowMissionRestrictedBanner
                + " cutsceneBanner=" + ShowCutsceneBanner
                + " namePlates=" + ShowCrowdControlNamePlates
                + " textPoolPrime=" + TextPoolPrimeIntervalMs + "ms"
                + " debugOverlay=" + ShowStateDebugOverlay
                + " f9DebugMs=" + StateDebugHotkeyDurationMs
                + " effectBatch=" + EffectBatchSize + "x" + EffectBatchDelayMs + "ms";
        }

        /// <summary>
        /// These values must match the property initializers and GetDefaultIniContents, since each
        /// supplies the same defaults on a different path.
        /// </summary>
        private static void ResetDefaults()
        {
            ShowStateDebugOverlay = false;
            HideMissionGatedEffectsDuringMission = true;
            ShowMissionRestrictedBanner = true;
            ShowCutsceneBanner = true;
            ShowCrowdControlNamePlates = false;
            TextPoolPrimeIntervalMs = 0;
            StateDebugHotkeyDurationMs = 5000;
            EffectBatchSize = 10;
            EffectBatchDelayMs = 50;
        }

        /// <summary>
        /// Blank lines, section headers and lines starting with ";" or "#" are skipped, and
        /// sections are not tracked, so a key is applied wherever it appears. A later duplicate
        /// overrides an earlier one unless its value fails to parse. In that case the earlier
        /// value, passed as the fallback, stays.
        /// </summary>
        private static void ParseIni(string[] lines)
        {
            foreach (string rawLine in lines)
            {
                if (rawLine == null)
                    continue;

                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                    continue;

                int sep = line.IndexOf('=');
                // Skips lines with no "=" and lines whose "=" is the first character, which would
                // give an empty key.
                if (sep <= 0)
                    continue;

                string key = line.Substring(0, sep).Trim();
                string value = StripInlineComment(line.Substring(sep + 1));
                Apply(key, value);
            }
        }

        /// <summary>
        /// Everything from the first ";" or "#" onward is dropped, so values cannot contain those
        /// characters. Example: "true ; note" becomes "true".
        /// </summary>
        private static string StripInlineComment(string value)
        {
            int commentStart = value.IndexOfAny(new[] { ';', '#' });
            if (commentStart >= 0)
                value = value.Substring(0, commentStart);
            return value.Trim();
        }

        /// <summary>
        /// Every key is added to seenKeys before the switch, even an unrecognized one; unknown keys
        /// are otherwise ignored.
        /// </summary>
        private static void Apply(string key, string value)
        {
            seenKeys.Add(key.ToLowerInvariant());

            switch (key.ToLowerInvariant())
            {
                case "showstatedebugoverlay":
                    ShowStateDebugOverlay = ParseBool(value, ShowStateDebugOverlay);
                    break;
                case "hidemissiongatedeffectsduringmission":
                    HideMissionGatedEffectsDuringMission = ParseBool(value, HideMissionGatedEffectsDuringMission);
                    break;
                case "showmissionrestrictedbanner":
                    ShowMissionRestrictedBanner = ParseBool(value, ShowMissionRestrictedBanner);
                    break;
                case "showcutscenebanner":
                    ShowCutsceneBanner = ParseBool(value, ShowCutsceneBanner);
                    break;
                case "showcrowdcontrolnameplates":
                    ShowCrowdControlNamePlates = ParseBool(value, ShowCrowdControlNamePlates);
                    break;
                case "textpoolprimeintervalms":
                    TextPoolPrimeIntervalMs = ParseInt(value, TextPoolPrimeIntervalMs, 0, 10000);
                    break;
                case "primetextpool":
                    // Boolean shorthand for the interval: true sets 250 ms, and false or an
                    // unrecognized word sets 0. This key is not in KnownSettings, so it never
                    // marks TextPoolPrimeIntervalMs as seen, and that key is still added with the
                    // resulting value.
                    TextPoolPrimeIntervalMs = ParseBool(value, false) ? 250 : 0;
                    break;
                case "statedebughotkeydurationms":
                    // Clamped to 1000–60000 ms; for example, 500 becomes 1000 and 90000 becomes
                    // 60000.
                    StateDebugHotkeyDurationMs = ParseInt(value, StateDebugHotkeyDurationMs, 1000, 60000);
                    break;
                case "effectbatchsize":
                    EffectBatchSize = ParseInt(value, EffectBatchSize, 1, 100);
                    break;
                case "effectbatchdelayms":
                    EffectBatchDelayMs = ParseInt(value, EffectBatchDelayMs, 0, 5000);
                    break;
            }
        }

        /// <summary>
        /// Accepts 1/true/yes/on and 0/false/no/off in any letter case. Blank or other text returns
        /// the fallback, which callers pass as the current value, so a bad entry leaves the setting
        /// unchanged.
        /// </summary>
        private static bool ParseBool(string value, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;

            switch (value.Trim().ToLowerInvariant())
            {
                case "1":
                case "true":
                case "yes":
                case "on":
                    return true;
                case "0":
                case "false":
                case "no":
                case "off":
                    return false;
                default:
                    return fallback;
            }
        }

        /// <summary>
        /// Non-integer text returns the fallback. A parsed number outside [min, max] is clamped to
        /// the nearest bound rather than rejected; for EffectBatchSize, "0" gives 1 and "250" gives
        /// 100.
        /// </summary>
        private static int ParseInt(string value, int fallback, int min, int max)
        {
            int parsed;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                return fallback;

            if (parsed < min) return min;
            if (parsed > max) return max;
            return parsed;
        }

        /// <summary>
        /// Failures are only logged; Load's second existence check decides whether to continue.
        /// </summary>
        private static void TryWriteDefaultIni(string path)
        {
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                File.WriteAllText(path, GetDefaultIniContents(), Encoding.UTF8);
                CrowdControlLog.Write("Created default settings file: " + path);
            }
            catch (Exception ex)
            {
                CrowdControlLog.Write("Failed to create default settings file: " + ex.Message);
            }
        }

        /// <summary>
        /// This text must list the same keys as KnownSettings, because any key left out would be
        /// appended by WriteMissingSettings on the first load.
        /// </summary>
        public static string GetDefaultIniContents()
        {
            return
                "; Crowd Control RDR2 mod settings\n" +
                "; Place this file next to RDR2.exe (same folder as CrowdControl.log)\n" +
                "\n" +
                "[General]\n" +
                "; Mark model/message/teleport effects unavailable in Crowd Control during missions\n" +
                "HideMissionGatedEffectsDuringMission=true\n" +
                "; Show on-screen text during missions warning some effects are unavailable\n" +
                "ShowMissionRestrictedBanner=true\n" +
                "; Show on-screen text during cutscenes saying effects are queued\n" +
                "ShowCutsceneBanner=true\n" +
                "; Draw the viewer's name above NPCs spawned by Crowd Control effects\n" +
                "ShowCrowdControlNamePlates=false\n" +
                "\n" +
                "[Debug]\n" +
                "; Always show the in-game state debug overlay\n" +
                "ShowStateDebugOverlay=false\n" +
                "; Experimental anti-flicker: re-prime the engine text pool this often (0 = off, try 250)\n" +
                "TextPoolPrimeIntervalMs=0\n" +
                "; How long F9 keeps the debug overlay visible after a force reconnect (milliseconds)\n" +
                "StateDebugHotkeyDurationMs=5000\n" +
                "\n" +
                "[Effects]\n" +
                "; Batch large spawn effects to reduce frame spikes\n" +
                "EffectBatchSize=10\n" +
                "EffectBatchDelayMs=50\n";
        }

        /// <summary>
        /// The initializers give the defaults before any Load call; ResetDefaults restores the same
        /// values on each Load.
        /// </summary>
        public static bool HideMissionGatedEffectsDuringMission { get; private set; } = true;
        public static bool ShowMissionRestrictedBanner { get; private set; } = true;
        public static bool ShowCutsceneBanner { get; private set; } = true;
        public static bool ShowCrowdControlNamePlates { get; private set; } = false;
        public static int TextPoolPrimeIntervalMs { get; private set; } = 0;
        public static int StateDebugHotkeyDurationMs { get; private set; } = 5000;
        public static int EffectBatchSize { get; private set; } = 10;
        public static int EffectBatchDelayMs { get; private set; } = 50;
        /// <summary>
        /// Full path to the INI file, set by Load when given a non-blank directory, and null before
        /// that.
        /// </summary>
        public static string IniPath { get; private set; }

        /// <summary>Section, key, comment for every setting we ship with defaults.</summary>
        private static readonly string[][] KnownSettings = new string[][]
        {
            new[] { "General", "HideMissionGatedEffectsDuringMission", "Mark model/message/teleport effects unavailable in Crowd Control during missions" },
            new[] { "General", "ShowMissionRestrictedBanner", "Show on-screen text during missions warning some effects are unavailable" },
            new[] { "General", "ShowCutsceneBanner", "Show on-screen text during cutscenes saying effects are queued" },
            new[] { "General", "ShowCrowdControlNamePlates", "Draw the viewer's name above NPCs spawned by Crowd Control effects" },
            new[] { "Debug", "ShowStateDebugOverlay", "Always show the in-game state debug overlay" },
            new[] { "Debug", "TextPoolPrimeIntervalMs", "Experimental anti-flicker: re-prime the engine text pool this often (0 = off, try 250)" },
            new[] { "Debug", "StateDebugHotkeyDurationMs", "How long F9 keeps the debug overlay visible after a force reconnect (milliseconds)" },
            new[] { "Effects", "EffectBatchSize", "Batch large spawn effects to reduce frame spikes" },
            new[] { "Effects", "EffectBatchDelayMs", "Delay between effect batches (milliseconds)" }
        };

        /// <summary>
        /// Lowercased keys read during the last Load, including unknown ones. WriteMissingSettings
        /// uses it to decide which known keys to add.
        /// </summary>
        private static readonly HashSet<string> seenKeys = new HashSet<string>();
    }
}
