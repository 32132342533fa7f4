/*
 * Moves the player to a chosen bench by rewriting the respawn fields in PlayerData, saving, then
 * reloading the current save profile so the game's own load spawns them there. Warp and
 * WarpFromMap run the same checks, resolve the entry's variant through FixedBenchTable, and take a
 * time-limited lock. WarpFromMap always first runs a coroutine that closes the inventory and map,
 * while Warp only unpauses when needed; both end in DoWarp. The lock and the pending scene and
 * marker are static state shared by every path. They are released on any failure, or by the
 * sceneLoaded hook once the target scene is active and the UI is playing, and otherwise expire by
 * time.
 */
using System;
using System.Collections;
using MapWarp.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MapWarp.Warping
{
    /// <summary>
    /// 通过保存当前 PlayerData 的临时重生点，再调用正式的 LoadGameFromUI 流程来传送。
    /// </summary>
    public static class WarpService
    {
        /// <summary>
        /// Written to respawnType for every warp, whatever the entry's own Type field holds.
        /// </summary>
        private const int BenchRespawnType = 1;

        /// <summary>
        /// Together with _warpLockUntil this forms the lock: a set flag only blocks while
        /// realtimeSinceStartup is below _warpLockUntil, so a release that never comes still clears
        /// after the timeout.
        /// </summary>
        private static bool _warpInFlight;
        private static float _warpLockUntil;
        /// <summary>
        /// Stops OnSceneLoaded from being subscribed more than once; it is only ever set to true,
        /// so the handler stays attached once installed.
        /// </summary>
        private static bool _sceneHookInstalled;
        /// <summary>
        /// Set only after a successful save, just before the reload; OnSceneLoaded compares loaded
        /// scene names to it, and every failure path and UnlockWarp clear both pending fields.
        /// </summary>
        private static string _pendingScene;
        private static string _pendingMarker;

        /// <summary>
        /// 执行一次地图传送。返回 true 表示已成功入队。
        /// </summary>
        public static bool Warp(BenchEntry entry)
        {
            if (entry == null) return false;
            if (IsWarpLocked())
            {
                MapWarpPlugin.Log?.LogWarning("Warp ignored: another warp is still in flight.");
                return false;
            }
            var gm = GameManager.instance;
            if (gm == null || gm.playerData == null)
            {
                MapWarpPlugin.Log?.LogWarning("Warp failed: GameManager is not ready.");
                return false;
            }

            EnsureSceneHook();
            // Resolution runs before the safety check, so the check judges the variant that will
            // actually be used, including a trap name that appears only in a resolved marker.
            entry = FixedBenchTable.Instance.ResolveForPlayer(entry);
            if (!FixedBenchTable.Instance.IsWarpAllowed(entry))
            {
                MapWarpPlugin.Log?.LogWarning("Warp blocked: " + entry.Scene + "/" + entry.Marker + " is not a safe target.");
                return false;
            }
            // The 10 second lock covers the unpause and the save; DoWarp re-arms it for 12 seconds
            // when the reload starts, and any warp request before release returns false.
            LockWarp(10f);

            // 暂停状态下直接设置重生点 + LoadGameFromUI 仍然可行，但游戏会瞬间切场景。
            // 为保持一致性，若游戏仍暂停，先恢复游戏。
            if (gm.IsGamePaused())
            {
                // Returns true before the warp happens; a later failure inside the coroutine is
                // only logged and unlocks, so the caller is not told.
                gm.StartCoroutine(WarpAfterUnpause(entry));
                return true;
            }

            return DoWarp(entry);
        }

        /// <summary>
        /// Unlike Warp, this always defers to the menu-closing coroutine, paused or not, and
        /// returns true as soon as that coroutine is queued.
        /// </summary>
        public static bool WarpFromMap(BenchEntry entry)
        {
            if (entry == null) return false;
            if (IsWarpLocked())
            {
                MapWarpPlugin.Log?.LogWarning("Warp ignored: another warp is still in flight.");
                return false;
            }
            var gm = GameManager.instance;
            if (gm == null || gm.playerData == null)
            {
                MapWarpPlugin.Log?.LogWarning("Warp failed: GameManager is not ready.");
                return false;
            }

            EnsureSceneHook();
            entry = FixedBenchTable.Instance.ResolveForPlayer(entry);
            if (!FixedBenchTable.Instance.IsWarpAllowed(entry))
            {
                MapWarpPlugin.Log?.LogWarning("Warp blocked: " + entry.Scene + "/" + entry.Marker + " is not a safe target.");
                return false;
            }

            LockWarp(10f);
            gm.StartCoroutine(WarpAfterClosingInventory(entry));
            return true;
        }

        /// <summary>
        /// Sends UI CANCEL to the inventory FSM, then to every active InventoryPaneInput and
        /// InventoryPaneList, then closes the map pane. Each group has its own try, so an exception
        /// in one does not stop the rest. Events are only sent here; the caller waits for their
        /// effect.
        /// </summary>
        private static void CloseInventoryForWarp(GameManager gm)
        {
            try
            {
                var menuFsm = gm != null ? gm.inventoryFSM : null;
                if (menuFsm != null && menuFsm.gameObject != null)
                {
                    FSMUtility.SendEventToGameObject(menuFsm.gameObject, "UI CANCEL", false);
                }
            }
            catch (Exception exc)
            {
                MapWarpPlugin.Log?.LogWarning("Could not send UI CANCEL to inventory FSM: " + exc.Message);
            }

            // Also cancel live/cached child panes.
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, so the activeInHierarchy
                // check limits the event to panes currently shown.
                foreach (var inv in Resources.FindObjectsOfTypeAll<InventoryPaneInput>())
                {
                    if (inv != null && inv.gameObject != null && inv.gameObject.activeInHierarchy)
                    {
                        FSMUtility.SendEventToGameObject(inv.gameObject, "UI CANCEL", false);
                    }
                }
                foreach (var pane in Resources.FindObjectsOfTypeAll<InventoryPaneList>())
                {
                    if (pane != null && pane.gameObject != null && pane.gameObject.activeInHierarchy)
                    {
                        FSMUtility.SendEventToGameObject(pane.gameObject, "UI CANCEL", false);
                    }
                }
            }
            catch (Exception exc)
            {
                MapWarpPlugin.Log?.LogWarning("Could not close inventory before warp: " + exc.Message);
            }

            MapMouseDrag.CloseMapPaneForWarp();
        }

        private static IEnumerator WarpAfterClosingInventory(BenchEntry entry)
        {
            var gm = GameManager.instance;
            if (gm == null)
            {
                UnlockWarp();
                yield break;
            }

            CloseInventoryForWarp(gm);

            var pdWait = gm.playerData;
            // Waits up to 0.8 real-time seconds, unaffected by timeScale, for both the map and
            // inventory flags to clear, checking once per frame.
            float deadline = Time.realtimeSinceStartup + 0.8f;
            while (Time.realtimeSinceStartup < deadline && (MapMouseDrag.IsMapOpen || (pdWait != null && pdWait.isInventoryOpen)))
            {
                yield return null;
            }

            // Escalates one frame at a time: force-hide the map pane, then clear the
            // inventory-open flag, then give up. Each step runs only if the previous one left
            // something open.
            if (MapMouseDrag.IsMapOpen || (pdWait != null && pdWait.isInventoryOpen))
            {
                MapWarpPlugin.Log?.LogWarning("Warp: inventory/map still active after cancel (map=" + MapMouseDrag.IsMapOpen + ", inventory=" + (pdWait?.isInventoryOpen ?? false) + "); forcing map pane closed.");
                MapMouseDrag.ForceHideMapPane();
                yield return null;
            }

            if (MapMouseDrag.IsMapOpen || (pdWait != null && pdWait.isInventoryOpen))
            {
                MapWarpPlugin.Log?.LogWarning("Warp: map/inventory still active after force-hide; clearing the inventory input state.");
                try { gm.SetIsInventoryOpen(false); }
                catch (Exception exc) { MapWarpPlugin.Log?.LogWarning("Warp: could not clear inventory state: " + exc.Message); }
                yield return null;
            }

            // Aborting here leaves PlayerData untouched, because respawn fields are only written
            // in DoWarp.
            if (MapMouseDrag.IsMapOpen || (pdWait != null && pdWait.isInventoryOpen))
            {
                MapWarpPlugin.Log?.LogError("Warp aborted: inventory/map could not be closed; the save was not reloaded.");
                UnlockWarp();
                yield break;
            }

            // The same unpause step as WarpAfterUnpause, done only after the menus are confirmed
            // closed.
            if (gm.IsGamePaused())
            {
                yield return gm.StartCoroutine(gm.PauseGameToggle(false));
            }
            yield return null;

            // DoWarp's false result is ignored here because DoWarp releases the lock itself on
            // each failure path; the catch covers exceptions.
            try { DoWarp(entry); }
            catch (Exception exc)
            {
                MapWarpPlugin.Log?.LogWarning("Warp after closing inventory failed: " + exc);
                UnlockWarp();
            }
        }

        /// <summary>
        /// Used by Warp only when the game is paused; no menu closing is done on this path.
        /// </summary>
        private static IEnumerator WarpAfterUnpause(BenchEntry entry)
        {
            var gm = GameManager.instance;
            if (gm == null) { UnlockWarp(); yield break; }
            if (gm.IsGamePaused())
            {
                yield return gm.StartCoroutine(gm.PauseGameToggle(false));
            }
            yield return null; // 等一帧让 UI 消失
            try { DoWarp(entry); }
            catch (Exception exc)
            {
                MapWarpPlugin.Log?.LogWarning("Warp after unpause failed: " + exc);
                UnlockWarp();
            }
        }

        /// <summary>
        /// Snapshots every PlayerData field it changes, overwrites the respawn target and calls
        /// SaveGame. A true return only means SaveGame was called without throwing; success or
        /// failure of the save is handled in the callback.
        /// </summary>
        private static bool DoWarp(BenchEntry entry)
        {
            var gm = GameManager.instance;
            if (gm == null || gm.playerData == null) { UnlockWarp(); return false; }
            var pd = gm.playerData;

            // RestorePlayerData puts these eight values back if the save, the reload call or
            // anything before them fails, so the in-memory data returns to its previous respawn.
            bool oldAtBench = pd.atBench;
            string oldScene = pd.respawnScene;
            string oldMarker = pd.respawnMarkerName;
            int oldType = pd.respawnType;
            var oldZone = pd.mapZone;
            string oldTempScene = pd.tempRespawnScene;
            string oldTempMarker = pd.tempRespawnMarker;
            int oldTempType = pd.tempRespawnType;

            try
            {
                // Temp respawn is cleared before the bench respawn is set; RestorePlayerData
                // writes the three temp fields back individually.
                pd.ResetTempRespawn();
                pd.atBench = false;
                pd.respawnScene = entry.Scene;
                pd.respawnMarkerName = entry.Marker;
                pd.respawnType = BenchRespawnType;
                // Zone is preferred and Area is the fallback. The name must match a MapZone member
                // exactly, since this TryParse overload is case-sensitive; otherwise mapZone keeps
                // its current value. For example, an empty Zone with Area set to a valid member
                // name sets mapZone from Area.
                var zoneName = !string.IsNullOrEmpty(entry.Zone) ? entry.Zone : entry.Area;
                if (!string.IsNullOrEmpty(zoneName) && Enum.TryParse(zoneName, out GlobalEnums.MapZone zone))
                {
                    pd.mapZone = zone;
                }

                MapWarpPlugin.Log?.LogInfo("Warping to " + entry.Scene + "/" + entry.Marker + " (save + reload).");

                gm.SaveGame(worked =>
                {
                    // A failed save restores memory only and attempts no reload.
                    if (!worked)
                    {
                        RestorePlayerData(pd, oldAtBench, oldScene, oldMarker, oldType, oldZone, oldTempScene, oldTempMarker, oldTempType);
                        MapWarpPlugin.Log?.LogWarning("Warp failed: SaveGame returned false; respawn restored.");
                        UnlockWarp(); return;
                    }

                    try
                    {
                        // gm.LoadGameFromUI 会调用 OnFetchedPlayerDataOnLoad →
                        // FinishedEnteringScene(getPlayerRespawnScene:true)，
                        // 这会读取我们刚设置的 playerData.respawnScene/respawnMarkerName。
                        _pendingScene = entry.Scene;
                        _pendingMarker = entry.Marker;
                        // Re-arms the lock for 12 seconds from this moment, the window in which
                        // OnSceneLoaded can see the target scene and release it early.
                        LockWarp(12f);
                        gm.LoadGameFromUI(gm.profileID);
                    }
                    catch (Exception exc)
                    {
                        // Pending values are cleared before the restore so the hook cannot act on
                        // a reload that did not start.
                        _pendingScene = null; _pendingMarker = null;
                        RestorePlayerData(pd, oldAtBench, oldScene, oldMarker, oldType, oldZone, oldTempScene, oldTempMarker, oldTempType);
                        MapWarpPlugin.Log?.LogWarning("Warp reload failed: " + exc + "; respawn restored.");
                        UnlockWarp();
                    }
                });
                return true;
            }
            catch (Exception exc)
            {
                RestorePlayerData(pd, oldAtBench, oldScene, oldMarker, oldType, oldZone, oldTempScene, oldTempMarker, oldTempType);
                MapWarpPlugin.Log?.LogWarning("Warp failed: " + exc + "; respawn restored.");
                UnlockWarp();
                return false;
            }
        }

        /// <summary>
        /// Writes the snapshot back field by field; does nothing for a null PlayerData.
        /// </summary>
        private static void RestorePlayerData(PlayerData pd, bool atBench, string scene, string marker, int type, GlobalEnums.MapZone zone, string tempScene, string tempMarker, int tempType)
        {
            if (pd == null) return;
            pd.atBench = atBench;
            pd.respawnScene = scene;
            pd.respawnMarkerName = marker;
            pd.respawnType = type;
            pd.mapZone = zone;
            pd.tempRespawnScene = tempScene;
            pd.tempRespawnMarker = tempMarker;
            pd.tempRespawnType = tempType;
        }

        /// <summary>
        /// 监听场景加载完成后再释放传送锁，覆盖 loading 流程。
        /// </summary>
        private static void EnsureSceneHook()
        {
            if (_sceneHookInstalled) return;
            _sceneHookInstalled = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Ignores loads while no warp is pending, and any scene whose name does not match
            // exactly, so other scenes loaded during the reload do not release the lock.
            if (string.IsNullOrEmpty(_pendingScene)) return;
            if (!string.Equals(scene.name, _pendingScene, StringComparison.Ordinal)) return;

            string pending = _pendingScene;
            string pendingMarker = _pendingMarker;
            // Cleared at once, so a second load of the same scene does not start a second unlock
            // coroutine.
            _pendingScene = null;
            _pendingMarker = null;

            var gm = GameManager.instance;
            // Without a GameManager there is nothing to run the coroutine on, so the lock is
            // released immediately.
            if (gm == null) { UnlockWarp(); return; }
            gm.StartCoroutine(UnlockAfterArrival(pending, pendingMarker));
        }

        /// <summary>
        /// 释放前的延迟：等目标场景激活且 UI 进入游戏状态（最多 3 秒），再短暂实时等待。
        /// </summary>
        private static IEnumerator UnlockAfterArrival(string scene, string marker)
        {
            float deadline = Time.realtimeSinceStartup + 3f;
            // Breaks early once both conditions hold. After 3 seconds it proceeds anyway, so the
            // lock is released unless the coroutine itself is stopped.
            while (Time.realtimeSinceStartup < deadline)
            {
                var ui = UIManager.instance;
                if (SceneManager.GetActiveScene().name == scene && ui != null && ui.uiState == GlobalEnums.UIState.PLAYING)
                {
                    break;
                }
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.2f);
            UnlockWarp();
            MapWarpPlugin.Log?.LogInfo("Warp lock released after arrival at " + scene + "/" + marker + ".");
        }

        private static bool IsWarpLocked()
        {
            if (!_warpInFlight) return false;
            // Expiry is checked lazily, and a timed-out lock is cleared on the next query. For
            // example, LockWarp(10f) at realtime 50 blocks requests until 60.
            if (Time.realtimeSinceStartup >= _warpLockUntil)
            {
                _warpInFlight = false;
                return false;
            }
            return true;
        }

        private static void LockWarp(float seconds)
        {
            _warpInFlight = true;
            // A zero or negative duration locks with no timeout; the calls here always pass 10 or
            // 12.
            _warpLockUntil = seconds <= 0f ? float.MaxValue : Time.realtimeSinceStartup + seconds;
        }

        private static void UnlockWarp()
        {
            // Also clears the pending target, so any unlock cancels the scene-arrival watch.
            _warpInFlight = false;
            _warpLockUntil = 0f;
            _pendingScene = null;
            _pendingMarker = null;
        }
    }
}
