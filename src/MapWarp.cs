/*
 * Starts the mod unless a type named BenchScan.BenchScanPlugin is already loaded, in which case it
 * only logs a warning. Otherwise it applies this assembly's Harmony patches, loads FixedBenchTable
 * and adds two helper components to the plugin's object. MapMouseDragInstaller keeps a
 * MapMouseDrag on the game map, and the two prefixes block inventory input while that map uses the
 * left button. BenchStateGuard checks once after each scene load and clears a leftover atBench
 * flag.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using MapWarp.Data;
namespace MapWarp
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class MapWarpPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "evrorex.MapWarp";
        public const string PluginName = "地图长椅传送";
        public const string PluginVersion = "0.1.2";

        private Harmony _harmony;
        internal static MapWarpPlugin Instance { get; private set; }
        internal new static ManualLogSource Log { get; private set; }

        void Awake()
        {
            Instance = this;
            Log = base.Logger;

            // The check runs before patching, so when the other mod is present no patches, bench
            // table or components are installed, though Instance and Log are already set.
            if (IsBenchScanLoaded())
            {
                Log.LogWarning(PluginName + " disabled: " + "长椅传送（椅子传送）" +
                               " already provides the map layer.");
                return;
            }

            // A patching failure is only logged, and setup continues, so the map still works
            // without the input guards.
            try
            {
                _harmony = new Harmony(PluginGuid);
                _harmony.PatchAll();
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not apply map input guards: " + ex);
            }

            FixedBenchTable.Instance.Load();
            gameObject.AddComponent<MapMouseDragInstaller>();
            gameObject.AddComponent<BenchStateGuard>();
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        /// <summary>
        /// Any exception during the scan is swallowed and counts as not loaded.
        /// </summary>
        static bool IsBenchScanLoaded()
        {
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.GetType("BenchScan.BenchScanPlugin", false) != null)
                        return true;
                }
            }
            catch { }
            return false;
        }
    }
    /// Clears an occasional stale atBench flag after load/respawn.
    internal sealed class BenchStateGuard : MonoBehaviour
    {
        /// <summary>
        /// Unscaled seconds, so the delay still runs out when Time.timeScale is zero.
        /// </summary>
        private const float CheckDelay = 2.5f;
        private const float BenchSearchRadius = 3.5f;

        private bool _pending;
        private float _checkAt;

        void Awake()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        /// <summary>
        /// Each load restarts the timer, so several quick loads lead to one check 2.5 s after the
        /// last one.
        /// </summary>
        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            _pending = true;
            _checkAt = Time.unscaledTime + CheckDelay;
        }

        void Update()
        {
            if (!_pending || Time.unscaledTime < _checkAt)
                return;

            GameManager gm = GameManager.instance;
            HeroController hero = HeroController.instance;
            // While the game objects are missing or play isn't running, the check is retried every
            // 0.5 s rather than dropped.
            if (gm == null || gm.playerData == null || hero == null)
            {
                _checkAt = Time.unscaledTime + 0.5f;
                return;
            }
            if (gm.GameState != GlobalEnums.GameState.PLAYING || gm.IsGamePaused()
                || gm.playerData.isInventoryOpen)
            {
                _checkAt = Time.unscaledTime + 0.5f;
                return;
            }

            // From here the check runs once per load, whatever the outcome.
            _pending = false;
            // The flag is cleared only when all three tests fail: it is set, the hero's state
            // isn't nearBench, and no active bench lies within 3.5 units.
            if (!gm.playerData.atBench)
                return;
            if (hero.cState != null && hero.cState.nearBench)
                return;
            if (HasActiveBenchNear(hero.transform.position, BenchSearchRadius))
                return;

            gm.playerData.atBench = false;
            MapWarpPlugin.Log?.LogWarning(
                "Cleared stale atBench state: the player was flagged as resting " +
                "but no active bench is nearby.");
            try { hero.RegainControl(); }
            catch (Exception ex)
            {
                MapWarpPlugin.Log?.LogWarning(
                    "Could not regain control after clearing atBench: " + ex.Message);
            }
        }

        /// <summary>
        /// Compares squared distances, e.g. a bench 3 units away gives 9 &lt;= 12.25 and counts.
        /// FindObjectsOfTypeAll also returns inactive objects, hence the activeInHierarchy filter.
        /// </summary>
        static bool HasActiveBenchNear(Vector3 position, float radius)
        {
            RestBench[] benches = Resources.FindObjectsOfTypeAll<RestBench>();
            float radiusSqr = radius * radius;
            foreach (RestBench bench in benches)
            {
                if (bench == null || bench.gameObject == null || !bench.gameObject.activeInHierarchy)
                    continue;
                if ((bench.transform.position - position).sqrMagnitude <= radiusSqr)
                    return true;
            }
            return false;
        }
    }
    /// Stops the inventory from reacting to the same left click while
    /// the map uses that button for dragging.
    [HarmonyPatch(typeof(InventoryPaneInput), "Update")]
    internal static class MapInventoryInputGuard
    {
        /// <summary>
        /// Returning false skips the original Update, only while the map is open and button 0 is
        /// held, pressed or released this frame.
        /// </summary>
        static bool Prefix()
        {
            return !MapMouseDrag.IsMapOpen
                || (!Input.GetMouseButton(0)
                    && !Input.GetMouseButtonDown(0)
                    && !Input.GetMouseButtonUp(0));
        }
    }

    /// Suppresses the inventory cancel handler while the left mouse button
    /// is in use on the open map.
    [HarmonyPatch(typeof(InventoryPaneInput), "PressCancel")]
    internal static class MapInventoryCancelGuard
    {
        /// <summary>
        /// Uses the same condition as the Update guard, so a drag that ends in a release can't run
        /// the cancel handler.
        /// </summary>
        static bool Prefix()
        {
            return !MapMouseDrag.IsMapOpen
                || (!Input.GetMouseButton(0)
                    && !Input.GetMouseButtonDown(0)
                    && !Input.GetMouseButtonUp(0));
        }
    }

    internal sealed class MapMouseDragInstaller : MonoBehaviour
    {
        private float _nextSearch;
        private GameMap _attachedMap;

        void Update()
        {
            // Unity's null check also catches destroyed objects; if the map or its component is
            // gone, the reference is dropped and searching resumes.
            if (_attachedMap != null)
            {
                if (_attachedMap.gameObject != null
                    && _attachedMap.GetComponent<MapMouseDrag>() != null)
                {
                    return;
                }
                _attachedMap = null;
            }

            if (Time.unscaledTime < _nextSearch)
                return;
            // Limits searches to one every 2 s, because FindObjectsOfTypeAll walks all loaded
            // objects.
            _nextSearch = Time.unscaledTime + 2f;

            try
            {
                GameMap[] maps = Resources.FindObjectsOfTypeAll<GameMap>();
                if (maps == null)
                    return;
                foreach (GameMap map in maps)
                {
                    if (map == null || map.gameObject == null)
                        continue;
                    // A map that already has the component ends the search. Every other map gets
                    // one and the loop goes on.
                    if (map.GetComponent<MapMouseDrag>() != null)
                    {
                        _attachedMap = map;
                        break;
                    }
                    map.gameObject.AddComponent<MapMouseDrag>();
                    _attachedMap = map;
                    MapWarpPlugin.Log.LogInfo("Map mouse drag attached to "
                        + map.gameObject.name + ".");
                }
            }
            catch (Exception ex)
            {
                MapWarpPlugin.Log.LogWarning("Could not attach map mouse drag: " + ex.Message);
            }
        }
    }
}
