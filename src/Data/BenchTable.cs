/*
 * Holds the bench list used for warping and the rules for choosing a bench's real target.
 * BenchEntry is one row of the JSON table. FixedBenchTable loads once, on first use of Instance:
 * it copies the embedded JSON to the config folder if absent and prefers the config file. It
 * replaces the config file with the embedded copy when its version, source or count header
 * differs. Warp callers pass an entry through ResolveForPlayer, which may swap scene and marker
 * based on a PlayerData bool, and then through IsWarpAllowed, which rejects trap benches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using Newtonsoft.Json;

namespace MapWarp.Data
{
    /// <summary>
    /// A bench entry. Combines the fixed scene/marker warp target with the matching map marker.
    /// </summary>
    [Serializable]
    public class BenchEntry
    {
        public string Scene;
        public string Marker;
        public string DisplayName;
        public string Area;
        public string Zone;
        /// <summary>
        /// Load rewrites a Type of zero or less to 1, so every loaded entry has a positive Type.
        /// </summary>
        public int Type = 1;
        public int SortOrder = -1;
        /// <summary>Dynamic bench variant condition (a player bool).</summary>
        public string Condition;
        /// <summary>Marker when the condition is true.</summary>
        public string TrueMarker;
        /// <summary>Marker when the condition is false.</summary>
        public string FalseMarker;
        /// <summary>Scene when the condition is true.</summary>
        public string TrueScene;
        /// <summary>Scene when the condition is false.</summary>
        public string FalseScene;
        /// <summary>True for hardened entries loaded from fixed_benches.json.</summary>
        [JsonIgnore] public bool Fixed;

        /// <summary>Stable key for deduplication. Title is not used.</summary>
        [JsonIgnore] public string Key => Scene + "|" + Marker;

        /// <summary>Whether this is a trap bench.</summary>
        [JsonIgnore]
        public bool IsTrapBench => IsTrapName(Marker) || IsTrapName(DisplayName);

        /// <summary>
        /// Case-insensitive substring match, so TrapBench in any casing anywhere in the value
        /// counts; null or empty never matches.
        /// </summary>
        private static bool IsTrapName(string value)
        {
            return !string.IsNullOrEmpty(value)
                && value.IndexOf("TrapBench", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Copies every field including Fixed; ResolveForPlayer edits the copy so the table's
        /// shared entry keeps its original scene and marker.
        /// </summary>
        public BenchEntry Copy()
        {
            return new BenchEntry
            {
                Scene = Scene, Marker = Marker, DisplayName = DisplayName,
                Area = Area, Zone = Zone, Type = Type, SortOrder = SortOrder,
                Condition = Condition, TrueMarker = TrueMarker, FalseMarker = FalseMarker,
                TrueScene = TrueScene, FalseScene = FalseScene, Fixed = Fixed
            };
        }

        public override string ToString() => DisplayName + " (" + Scene + "/" + Marker + ")";
    }

    /// <summary>
    /// The unified bench table: embedded resource fixed_benches.json copied to BepInEx/config/MapWarp/fixed_benches.json at startup.
    /// </summary>
    public sealed class FixedBenchTable
    {
        /// <summary>
        /// Shape of the JSON file; GameVersion, Source and Count form the header that
        /// NeedsMigration compares.
        /// </summary>
        private sealed class FixedBenchConfig
        {
            public string GameVersion;
            public string Source;
            public int Count;
            public List<BenchEntry> Benches;
        }

        private const string EmbeddedResource = "MapWarp.Data.fixed_benches.json";

        private static readonly object Sync = new object();
        private static FixedBenchTable _instance;

        /// <summary>
        /// Creates and loads the table once, on first access, inside the Sync lock.
        /// </summary>
        public static FixedBenchTable Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (Sync)
                    {
                        if (_instance == null)
                        {
                            _instance = new FixedBenchTable();
                            _instance.Load();
                        }
                    }
                }
                return _instance;
            }
        }

        public string GameVersion = string.Empty;
        public string Source = string.Empty;
        public List<BenchEntry> Benches = new List<BenchEntry>();
        /// <summary>
        /// Set from the number of accepted entries after filtering, not from the file's Count
        /// header.
        /// </summary>
        public int Count;

        public static string ConfigDirectory => Path.Combine(Paths.ConfigPath, "MapWarp");
        public static string ConfigPath => Path.Combine(ConfigDirectory, "fixed_benches.json");

        /// <summary>
        /// Ensures the config copy exists, parses the embedded table as the reference, then parses
        /// the config file, or the embedded text if the file is absent. It falls back to the
        /// embedded table when the config has no bench list, then migrates if the headers differ.
        /// An exception thrown before the list is rebuilt leaves earlier values in place and is
        /// only logged.
        /// </summary>
        public void Load()
        {
            try
            {
                EnsureConfigFile();
                var embedded = ReadEmbedded();
                var embeddedConfig = JsonConvert.DeserializeObject<FixedBenchConfig>(embedded);
                var json = File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath) : embedded;
                var config = JsonConvert.DeserializeObject<FixedBenchConfig>(json);
                if (config == null || config.Benches == null) config = embeddedConfig;

                // Migration discards edits to the config file whenever its header no longer
                // matches the embedded one. The old file is kept as a timestamped .bak copy, and
                // the embedded table is used even if writing fails.
                if (embeddedConfig != null && config != null && NeedsMigration(config, embeddedConfig))
                {
                    try
                    {
                        var backup = ConfigPath + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                        File.Copy(ConfigPath, backup, true);
                        File.WriteAllText(ConfigPath, embedded);
                        MapWarpPlugin.Log?.LogInfo("Bench table migrated; old file backed up to " + backup + ".");
                    }
                    catch (Exception exc)
                    {
                        MapWarpPlugin.Log?.LogWarning("Bench table migration failed: " + exc.Message);
                    }

                    config = embeddedConfig;
                }
                // Reached only when neither source yields a bench list; the fields then keep their
                // previous values.
                if (config == null || config.Benches == null) return;

                GameVersion = config.GameVersion ?? string.Empty;
                Source = config.Source ?? string.Empty;
                Benches = new List<BenchEntry>();
                foreach (var entry in config.Benches)
                {
                    // Rows without a scene or marker are dropped, since Key and warping both need
                    // them. Accepted rows are marked Fixed, which ResolveForPlayer requires before
                    // applying variants.
                    if (entry == null || string.IsNullOrEmpty(entry.Scene) || string.IsNullOrEmpty(entry.Marker)) continue;
                    entry.Fixed = true;
                    if (entry.Type <= 0) entry.Type = 1;
                    Benches.Add(entry);
                }
                Count = Benches.Count;
                MapWarpPlugin.Log?.LogInfo($"Bench table loaded: {Count} benches, source={Source}.");
            }
            catch (Exception exc)
            {
                MapWarpPlugin.Log?.LogWarning($"Failed to load bench table: {exc}");
            }
        }

        /// <summary>
        /// Compares header fields with null treated as empty. For example, a config Count of 40
        /// against an embedded 42 triggers migration even if the bench rows are identical.
        /// </summary>
        private static bool NeedsMigration(FixedBenchConfig config, FixedBenchConfig embedded)
        {
            if (config == null || embedded == null) return false;
            return (config.GameVersion ?? string.Empty) != (embedded.GameVersion ?? string.Empty)
                || (config.Source ?? string.Empty) != (embedded.Source ?? string.Empty)
                || config.Count != embedded.Count;
        }

        private static string ReadEmbedded()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedResource))
            {
                // Throwing here aborts Load through its catch and makes EnsureConfigFile log and
                // skip the copy.
                if (stream == null) throw new InvalidOperationException("Embedded bench table is missing.");
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        private static void EnsureConfigFile()
        {
            try
            {
                // Never overwrites an existing file; the file is replaced only by migration in
                // Load.
                if (File.Exists(ConfigPath)) return;

                if (!Directory.Exists(ConfigDirectory)) Directory.CreateDirectory(ConfigDirectory);
                File.WriteAllText(ConfigPath, ReadEmbedded());
                MapWarpPlugin.Log?.LogInfo("Bench table copied to " + ConfigPath + ".");
            }
            catch (Exception exc)
            {
                MapWarpPlugin.Log?.LogWarning("Could not write bench table config: " + exc.Message);
            }
        }

        /// <summary>
        /// Rejects a null entry, trap benches by marker or display name, and any entry whose
        /// Condition contains trap in any casing; an empty Condition passes.
        /// </summary>
        public bool IsWarpAllowed(BenchEntry entry)
        {
            if (entry == null) return false;
            if (entry.IsTrapBench) return false;
            return string.IsNullOrEmpty(entry.Condition)
                || entry.Condition.IndexOf("trap", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// For dynamic variants with different markers or scenes, read the current player's condition value and return the actual warp marker/scene.
        /// Returns the original entry when it is not a variant or the condition cannot be read.
        /// </summary>
        public BenchEntry ResolveForPlayer(BenchEntry entry)
        {
            // Non-fixed entries and entries without a Condition are returned unchanged.
            if (entry == null || !entry.Fixed || string.IsNullOrEmpty(entry.Condition)) return entry;
            var value = ReadBool(entry.Condition);
            if (value == null) return entry;
            // A missing branch value falls back to the base field. For example, a true condition
            // with TrueScene set but TrueMarker empty warps to TrueScene with the original Marker.
            string marker = value.Value ? entry.TrueMarker : entry.FalseMarker;
            string scene = value.Value ? entry.TrueScene : entry.FalseScene;
            if (string.IsNullOrEmpty(marker)) marker = entry.Marker;
            if (string.IsNullOrEmpty(scene)) scene = entry.Scene;
            // Returns the same object when nothing changes, so a new instance is made only for a
            // real variant.
            if (marker == entry.Marker && scene == entry.Scene) return entry;

            var resolved = entry.Copy();
            resolved.Scene = scene;
            resolved.Marker = marker;
            MapWarpPlugin.Log?.LogInfo($"Resolved {entry.DisplayName}: {entry.Condition}={value.Value}, scene={resolved.Scene}, marker={resolved.Marker}.");
            return resolved;
        }

        private static bool? ReadBool(string fieldName)
        {
            try
            {
                var gm = GameManager.instance;
                var pd = gm == null ? null : gm.playerData;
                if (pd == null) return null;
                // Finds a public instance GetBool on PlayerData by reflection and calls it with
                // the condition name. A missing method, a non-bool result or any exception yields
                // null, and the caller then keeps the original entry.
                var method = pd.GetType().GetMethod("GetBool", BindingFlags.Instance | BindingFlags.Public);
                if (method == null) return null;
                var value = method.Invoke(pd, new object[] { fieldName });
                return value is bool ? (bool?)value : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
