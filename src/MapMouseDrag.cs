/*
 * Adds mouse panning and pin-click travel to the map screen from a component on the GameMap
 * object. Update first decides whether the map is visible, which needs both the quad renderer and
 * the pane to be active. On opening it saves the cursor state, and on closing it restores it.
 * While the map is open it moves a virtual cursor, refreshes the hovered pin, and turns each press
 * and release into either a pan or a click on a pin. A click finds a BenchEntry in FixedBenchTable
 * by scene name and passes it to WarpService. OnGUI draws what the player sees, and LateUpdate
 * keeps the hardware cursor hidden.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using MapWarp.Data;
using MapWarp.Warping;

namespace MapWarp
{
    /// <summary>
    /// Static helpers reach every instance through Resources.FindObjectsOfTypeAll, so inactive
    /// instances are visited as well.
    /// </summary>
    internal sealed class MapMouseDrag : MonoBehaviour
    {
        /// <summary>
        /// How far, in screen pixels, the cursor may move from the press point before a press
        /// becomes a drag. For example, a press at (100,100) that moves to (104,104) has gone about
        /// 5.66 pixels, so it still counts as a click.
        /// </summary>
        private const float ClickThresholdPixels = 6f;
        /// <summary>
        /// Multiplier on the raw Mouse X/Y axis values, used when the hardware mouse position is
        /// still; an axis reading of 0.5 moves the virtual cursor 5 pixels.
        /// </summary>
        private const float CursorAxisSensitivity = 10f;
        /// <summary>
        /// Distance from the camera at which ScreenToMapLocal unprojects a screen point.
        /// </summary>
        private const float ScreenToWorldDepth = 10f;
        
        private GameMap _map;
        private InventoryMapManager _mapManager;
        private Camera _camera;
        private Camera _mapCamera;
        /// <summary>
        /// Taken from the CameraRenderToMesh bridge. It projects the map quad's bounds to screen
        /// space in ComputeMapScreenRect.
        /// </summary>
        private Camera _sourceCamera;
        /// <summary>
        /// Also taken from the bridge. Pins are projected through this camera into its own pixel
        /// space, and that point is then scaled onto the quad's screen rect.
        /// </summary>
        private Camera _targetCamera;
        private MeshRenderer _mapMeshRenderer;
        private CameraRenderToMesh _mapRenderToMesh;
        private InventoryPane _mapPane;
        /// <summary>
        /// Set by SaveCursorState and cleared by RestoreCursorState, so the state saved when the
        /// map opens is not overwritten and is restored only once.
        /// </summary>
        private bool _cursorStateSaved;
        private bool _savedCursorVisible;
        private CursorLockMode _savedCursorLock;
        /// <summary>
        /// Screen point of the press, used only to test the click threshold; drag deltas are
        /// measured from _lastDragScreen instead.
        /// </summary>
        private Vector2 _downScreen;
        private Vector2 _downMapPosition;
        private Vector2 _lastDragScreen;
        private Vector2 _lastHardwareMouse;
        /// <summary>
        /// Screen pixels with the origin at the bottom left, like Input.mousePosition; the GUI
        /// drawing code flips y with Screen.height minus y.
        /// </summary>
        private Vector2 _virtualCursor;
        private bool _dragging;
        private MapPin _pressedPin;
        private MapPin _hoverPin;
        private BenchEntry _hoverEntry;
        private Vector2 _hoverPinScreen;
        private bool _pinCatalogLogged;
        /// <summary>
        /// Pins found under the map, or in the whole scene when the map has none; rebuilt at most
        /// every 10 seconds and dropped each time the map opens.
        /// </summary>
        private MapPin[] _pinCache;
        private float _nextPinCacheRefresh;
        private Vector2 _lastHoverCursor;
        private bool _hoverCursorInitialized;
        /// <summary>
        /// Hover lookups are skipped until this time unless the cursor moves or a drag is in
        /// progress.
        /// </summary>
        private float _nextHoverRefresh;
        private float _nextPaneSearch;
        /// <summary>
        /// Holds the map quad's screen rect for one frame; a frame value of -1 forces the next call
        /// to compute it again.
        /// </summary>
        private Rect _cachedMapRect;
        /// <summary>
        /// Set when the map opens so the catalog is logged once, 1.5 seconds later, instead of in
        /// the opening frame.
        /// </summary>
        private bool _catalogLogPending;
        private float _catalogLogAt;
        private float _nextUpdateCostLog;
        /// <summary>
        /// Cleared when the map closes, so LateUpdate writes the cursor state again on the first
        /// frame after the map reopens.
        /// </summary>
        private bool _cursorApplied;
        private string _message;
        private float _messageUntil;
        private bool _cursorInitialized;
        private float _nextCameraSearch;
        private float _lastDragLog;
        private float _hintUntil;
        /// <summary>
        /// Map visibility in the previous frame; comparing it with the current value finds the
        /// frame in which the map opens.
        /// </summary>
        private bool _wasMapActive;
        private GUIStyle _hintStyle;
        private GUIStyle _messageStyle;
        private GUIStyle _hoverStyle;
        private Texture2D _cursorTexture;
        private Texture2D _selectionTexture;
        private Vector2 _hintContentSize;
        private GUIStyle _noticeStyle;
        private Vector2 _noticeContentSize;
        private int _cachedMapRectFrame = -1;
        private Color _messageColor = Color.white;
        /// <summary>
        /// Screen height at which the hint text was last measured; -1 makes sure it is measured the
        /// first time.
        /// </summary>
        private int _hintMeasureHeight = -1;
        private int _noticeMeasureHeight = -1;

        /// <summary>
        /// Static and written by every instance in Update, OnDisable and ForceHidePane; LateUpdate
        /// and OnGUI draw nothing while it is false.
        /// </summary>
        internal static bool IsMapOpen {get; private set;}

        private void Awake()
        {
            // Everything is resolved once, here in Awake. Update later retries only the pane, the
            // manager and the HUD camera, not the render bridge.
            _map = GetComponent<GameMap>();
            _mapManager = GetComponentInParent<InventoryMapManager>();

            // When the manager is not a parent, fall back to the map's
            // private manager field.
            if (_mapManager == null && _map != null)
            {
                try
                {
                    // Reads a non-public field by name. If the field is missing or holds nothing,
                    // _mapManager stays null and ResolveMapPane later searches the scene for an
                    // active manager.
                    FieldInfo field = typeof(GameMap).GetField(
                        "mapManager",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (field != null)
                    {
                        _mapManager = field.GetValue(_map) as InventoryMapManager;
                    }
                }
                catch (Exception ex)
                {
                    MapWarpPlugin.Log.LogWarning(
                        "Could not resolve map manager from GameMap: " + ex.Message);
                }
            }

            // ResolveCamera has to run before ResolveMapCamera, because ResolveMapCamera falls
            // back to _camera when no map camera field is found.
            ResolveCamera();
            ResolveMapCamera();
            ResolveMapPane();
            BuildCursorTexture();
            BuildSelectionTexture();
        }

        /// <summary>
        /// Clears the press and drag state and restores the cursor. Resetting _cursorInitialized
        /// makes the virtual cursor snap to the hardware mouse, and resetting _wasMapActive makes
        /// Update run its opening step again, when the map next opens.
        /// </summary>
        private void OnDisable()
        {
            _dragging = false;
            _pressedPin = null;
            _cursorInitialized = false;
            _wasMapActive = false;
            RestoreCursorState();
            IsMapOpen = false;
        }

        /// <summary>
        /// Before a warp, first lets each active InventoryPaneList run its closing logic, then asks
        /// every MapMouseDrag to end its own map pane. A failure on one inventory is logged and the
        /// loop moves on to the rest.
        /// </summary>
        internal static void CloseMapPaneForWarp()
        {
            foreach (InventoryPaneList inventory
                in Resources.FindObjectsOfTypeAll<InventoryPaneList>())
            {
                if (inventory == null ||
                    inventory.gameObject == null ||
                    !inventory.gameObject.activeInHierarchy)
                {
                    continue;
                }

                try
                {
                    // Inventory owns the outer pane/header, so let it close
                    // itself first.
                    inventory.OnClosingInventory();
                }
                catch (Exception ex)
                {
                    MapWarpPlugin.Log?.LogWarning(
                        "Could not notify inventory closing: " + ex.Message);
                }
            }

            // FindObjectsOfTypeAll also returns inactive instances; any instance without a
            // resolved pane returns at once from ClosePaneForWarp.
            foreach (MapMouseDrag drag in Resources.FindObjectsOfTypeAll<MapMouseDrag>())
            {
                if (drag == null)
                {
                    continue;
                }

                drag.ClosePaneForWarp();
            }
        }

        /// <summary>
        /// Hides the map UI on every instance by turning off game objects directly, without running
        /// the pane's PaneEnd logic.
        /// </summary>
        internal static void ForceHideMapPane()
        {
            foreach (MapMouseDrag drag in Resources.FindObjectsOfTypeAll<MapMouseDrag>())
            {
                if (drag == null)
                {
                    continue;
                }

                drag.ForceHidePane();
            }
        }

        /// <summary>
        /// Calls PaneEnd on each active standalone child. The pane's own PaneEnd is called only
        /// when no active child was found.
        /// </summary>
        private void ClosePaneForWarp()
        {
            if (_mapPane == null)
            {
                return;
            }

            try
            {
                bool closed = false;
                // Passing true also returns inactive children, which the loop then skips; the log
                // still reports the full count.
                InventoryPaneStandalone[] standalones =
                    _mapPane.GetComponentsInChildren<InventoryPaneStandalone>(true);
                foreach (InventoryPaneStandalone standalone in standalones)
                {
                    if (standalone == null ||
                        standalone.gameObject == null ||
                        !standalone.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    standalone.PaneEnd();
                    closed = true;
                }

                if (!closed)
                {
                    _mapPane.PaneEnd();
                }

                MapWarpPlugin.Log?.LogInfo(
                    "Warp: closed map pane name=" +
                    _mapPane.gameObject.name + ", parent=" +
                    (_mapPane.transform.parent != null ?
                        _mapPane.transform.parent.name : "<null>") + ", " +
                    "type=" + _mapPane.GetType().Name + ", standalone=" +
                    standalones.Length + ", " +
                    "active=" + _mapPane.gameObject.activeInHierarchy + ".");
            }
            catch (Exception ex)
            {
                MapWarpPlugin.Log?.LogWarning("Could not close map pane: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns off every standalone child, active or not, and then the pane object itself.
        /// </summary>
        private void ForceHidePane()
        {
            // Hide the standalone map/inventory UI without calling PaneEnd.
            try
            {
                if (_mapPane != null && _mapPane.gameObject != null)
                {
                    InventoryPaneStandalone[] standalones =
                        _mapPane.GetComponentsInChildren<InventoryPaneStandalone>(true);
                    foreach (InventoryPaneStandalone standalone in standalones)
                    {
                        if (standalone != null && standalone.gameObject != null)
                        {
                            standalone.gameObject.SetActive(false);
                        }
                    }

                    MapWarpPlugin.Log?.LogInfo(
                        "Warp: force-hiding map pane name=" +
                        _mapPane.gameObject.name + ", parent=" +
                        (_mapPane.transform.parent != null ?
                            _mapPane.transform.parent.name : "<null>") + ", " +
                        "type=" + _mapPane.GetType().Name +
                        ", standalone=" + standalones.Length + ".");
                    _mapPane.gameObject.SetActive(false);
                }
            }
            catch (Exception ex)
            {
                MapWarpPlugin.Log?.LogWarning(
                    "Could not force-hide map pane: " + ex.Message);
            }

            // These run even if hiding threw, so the map is always reported closed and the cursor
            // is restored.
            IsMapOpen = false;
            _dragging = false;
            _pressedPin = null;
            RestoreCursorState();
        }

        private void Update()
        {
            // Real time, not scaled time, so the cost measured below is correct even when the
            // game's time scale is zero.
            float updateStarted = Time.realtimeSinceStartup;

            if (_map == null)
            {
                IsMapOpen = false;
                return;
            }

            // _mapMeshRenderer is only set by ResolveMapCamera in Awake; while it is null,
            // mapActive is false and nothing below runs.
            bool mapReady = _mapMeshRenderer != null &&
                _mapMeshRenderer.gameObject.activeInHierarchy;

            if (_mapPane == null ||
                _mapManager == null)
            {
                // Retries every 0.5 seconds on unscaled time, so the search keeps going while the
                // game is paused.
                if (Time.unscaledTime >= _nextPaneSearch)
                {
                    _nextPaneSearch = Time.unscaledTime + 0.5f;
                    ResolveMapPane();
                }
            }

            bool paneReady = _mapPane != null &&
                _mapPane.gameObject.activeInHierarchy;
            bool mapActive = mapReady && paneReady;
            // Runs only in the frame the map opens: it resets cursor, hover and cache state, shows
            // the hint for 5 seconds and saves the cursor.
            if (mapActive && !_wasMapActive)
            {
                _cursorInitialized = false;
                _hoverPin = null;
                _hoverEntry = null;
                _hoverCursorInitialized = false;
                _pinCache = null;
                _nextPinCacheRefresh = 0f;
                _cachedMapRectFrame = -1;
                _hintUntil = Time.unscaledTime + 5f;
                SaveCursorState();
                // The catalog is logged only for the first opening per instance, because
                // LogPinCatalogOnce sets _pinCatalogLogged.
                _catalogLogPending = !_pinCatalogLogged;
                _catalogLogAt = Time.unscaledTime + 1.5f;
                MapWarpPlugin.Log.LogInfo(
                    "Map mouse drag is active; left-drag to pan the map.");
            }

            _wasMapActive = mapActive;
            IsMapOpen = mapActive;

            // When the map is closed, clears all press and hover state and restores the cursor
            // every frame; RestoreCursorState returns early once nothing is saved.
            if (!mapActive)
            {
                _dragging = false;
                _pressedPin = null;
                _hoverPin = null;
                _hoverEntry = null;
                _catalogLogPending = false;
                RestoreCursorState();
                _cursorInitialized = false;
                _cursorApplied = false;
                return;
            }

            // If there is no HUD camera, waits for the next search instead of running the input
            // handling.
            if (_camera == null && Time.unscaledTime >= _nextCameraSearch)
            {
                _nextCameraSearch = Time.unscaledTime + 0.5f;
                ResolveCamera();
            }
            if (_camera == null)
            {
                return;
            }

            // The cursor moves before the hover lookup so hover uses this frame's position.
            UpdateVirtualCursor();
            UpdateHoverPin();

            if (Input.GetMouseButtonDown(0))
            {
                // The pin is chosen at press time, so a click on release warps to the pin under
                // the press, not the pin under the release.
                _downScreen = _virtualCursor;
                _lastDragScreen = _virtualCursor;
                _downMapPosition = _map.transform.localPosition;
                _dragging = false;
                _pressedPin = FindBenchPin(_virtualCursor);
                MapWarpPlugin.Log.LogInfo(
                    "Map mouse down at " + _downScreen + ", map at " +
                    _downMapPosition + ", pin=" + PinPath(_pressedPin) + ".");
            }
            if (Input.GetMouseButton(0))
            {
                // Once the threshold is passed, the press stays a drag until release, even if the
                // cursor comes back near the press point.
                if (!_dragging &&
                    Vector2.Distance(_downScreen, _virtualCursor) > ClickThresholdPixels)
                {
                    _dragging = true;
                }
                if (_dragging)
                {
                    // Both cursor points are projected into the map parent's local space and
                    // subtracted, so the map moves by exactly the distance under the cursor. For
                    // example, a local difference of (0.3, -0.1) moves localPosition by +0.3 in x
                    // and -0.1 in y.
                    Vector3 currentLocal = ScreenToMapLocal(_virtualCursor);
                    Vector3 lastLocal = ScreenToMapLocal(_lastDragScreen);
                    Vector2 localDelta = new Vector2(
                        currentLocal.x - lastLocal.x,
                        currentLocal.y - lastLocal.y);
                    Vector3 local = _map.transform.localPosition;
                    _map.UpdateMapPosition(new Vector3(
                        local.x + localDelta.x,
                        local.y + localDelta.y,
                        local.z));
                    // Advances the reference point so each frame applies only its own movement.
                    _lastDragScreen = _virtualCursor;
                    if (Time.unscaledTime - _lastDragLog > 0.35f)
                    {
                        _lastDragLog = Time.unscaledTime;
                        MapWarpPlugin.Log.LogInfo(
                            "Map drag delta=" + localDelta + ", position=" +
                            _map.transform.localPosition + ", cursor=" +
                            _virtualCursor + ".");
                    }
                }
            }
            // A release counts as a click only when the press never became a drag and a pin lay
            // within range of the press point.
            if (Input.GetMouseButtonUp(0))
            {
                if (_dragging)
                {
                    MapWarpPlugin.Log.LogInfo(
                        "Map drag ended at " + _map.transform.localPosition + ".");
                }
                else if (_pressedPin != null)
                {
                    TryWarpFromPin(_pressedPin);
                }
                _dragging = false;
                _pressedPin = null;
            }

            if (_catalogLogPending &&
                Time.unscaledTime >= _catalogLogAt)
            {
                // Run once, shortly after the map opens; never per frame.
                _catalogLogPending = false;
                LogPinCatalogOnce();
            }

            // Time in milliseconds; a warning is logged when a frame takes over 4 ms, at most once
            // every 2 seconds.
            float updateCost = (Time.realtimeSinceStartup - updateStarted) * 1000f;
            if (updateCost > 4f && Time.unscaledTime >= _nextUpdateCostLog)
            {
                _nextUpdateCostLog = Time.unscaledTime + 2f;
                MapWarpPlugin.Log.LogWarning(
                    "Map update cost " + updateCost.ToString("0.0") +
                    " ms (pins cached=" + (_pinCache != null ? _pinCache.Length : 0) +
                    ").");
            }
        }

        private void LateUpdate()
        {
            if (!IsMapOpen)
            {
                return;
            }

            // Apply our final cursor state after the rest of the frame has run.
            if (!_cursorApplied ||
                Cursor.visible ||
                Cursor.lockState != CursorLockMode.None)
            {
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.None;
                _cursorApplied = true;
            }
        }

        /// <summary>
        /// Picks the cursor position from three sources in order. On the first frame it snaps to
        /// the hardware mouse. After that, hardware movement of more than 0.5 pixels wins.
        /// Otherwise the raw axis values, such as from a controller stick, are added.
        /// </summary>
        private void UpdateVirtualCursor()
        {
            Vector2 hardwareMouse = Input.mousePosition;
            Vector2 axisDelta = new Vector2(
                Input.GetAxisRaw("Mouse X"),
                Input.GetAxisRaw("Mouse Y"));

            if (!_cursorInitialized)
            {
                _virtualCursor = hardwareMouse;
                _cursorInitialized = true;
                _lastHardwareMouse = hardwareMouse;
                return;
            }
            else if (Vector2.Distance(hardwareMouse, _lastHardwareMouse) > 0.5f)
            {
                // A real hardware mouse remains authoritative.
                _virtualCursor = hardwareMouse;
            }
            else if (axisDelta.sqrMagnitude > 0.0001f)
            {
                // For example, an axis delta of (0.2, -0.1) moves the cursor by (2, -1) pixels
                // before it is clamped.
                _virtualCursor += axisDelta * CursorAxisSensitivity;
            }

            // Stored every frame, so the next comparison sees only new hardware movement and not
            // movement already applied.
            _lastHardwareMouse = hardwareMouse;
            // Clamped to the screen, so axis input cannot push the cursor off screen.
            _virtualCursor.x = Mathf.Clamp(_virtualCursor.x, 0f, Screen.width);
            _virtualCursor.y = Mathf.Clamp(_virtualCursor.y, 0f, Screen.height);
        }

        /// <summary>
        /// Returns the active bench pin nearest the screen point among those closer than 34 pixels;
        /// a pin exactly 34 pixels away is not picked, and on a tie the first pin found is kept.
        /// </summary>
        private MapPin FindBenchPin(Vector2 screen)
        {
            if (_camera == null)
            {
                return null;
            }

            MapPin nearest = null;
            float best = 34f;
            foreach (MapPin pin in GetAllPins())
            {
                if (pin == null ||
                    !pin.gameObject.activeInHierarchy ||
                    !IsBenchPin(pin))
                {
                    continue;
                }

                float distance = DistanceToPin(screen, pin);
                // Negative distances mark pins behind the camera, and those are skipped.
                if (distance < 0f || distance >= best)
                {
                    continue;
                }

                best = distance;
                nearest = pin;
            }
            return nearest;
        }

        /// <summary>
        /// A pin counts as a bench pin when its own name, or the name of one of its nearest six
        /// ancestors, contains "Bench Pin" in any letter case.
        /// </summary>
        private static bool IsBenchPin(MapPin pin)
        {
            // A pin counts when it, or one of its close ancestors, is named
            // as a bench pin.
            if (pin.gameObject.name.IndexOf(
                    "Bench Pin",
                    StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            Transform parent = pin.transform.parent;
            for (int depth = 0;
                 parent != null && depth < 6;
                 parent = parent.parent, depth++)
            {
                if (parent.name.IndexOf(
                        "Bench Pin",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the cached pin array, rebuilding it when it is empty or older than 10 seconds;
        /// it never returns null.
        /// </summary>
        private MapPin[] GetAllPins()
        {
            // Never call Resources.FindObjectsOfTypeAll every frame.
            if (_pinCache == null || Time.unscaledTime >= _nextPinCacheRefresh)
            {
                // Passing true also includes inactive pins; FindBenchPin skips them, and
                // IsBenchPin and DistanceToPin decide which of the rest are usable.
                MapPin[] local = _map != null
                    ? _map.GetComponentsInChildren<MapPin>(true)
                    : new MapPin[0];
                // Fallback only when the map has no pin children.
                _pinCache = local != null && local.Length > 0
                    ? local
                    : Resources.FindObjectsOfTypeAll<MapPin>();
                _nextPinCacheRefresh = Time.unscaledTime + 10f;
            }
            return _pinCache ?? new MapPin[0];
        }

        /// <summary>
        /// Returns the projected point, or Vector3.zero when the depth is not positive. Because the
        /// test is negated, a NaN depth also gives zero.
        /// </summary>
        private Vector3 GetPinScreenPointNear(MapPin pin, Vector2 cursor)
        {
            Vector3 screen = GetPinScreenPoint(pin);
            if (!(screen.z > 0f))
            {
                return Vector3.zero;
            }
            return screen;
        }

        /// <summary>
        /// Returns -1 for a pin at or behind the projection plane; otherwise returns the 2D
        /// distance in screen pixels.
        /// </summary>
        private float DistanceToPin(Vector2 screen, MapPin pin)
        {
            Vector3 projected = GetPinScreenPoint(pin);
            if (projected.z <= 0f)
            {
                return -1f;
            }
            return Vector2.Distance(screen, new Vector2(projected.x, projected.y));
        }

        /// <summary>
        /// Skips the lookup while the cursor has moved no more than 0.5 pixels, no drag is in
        /// progress, and less than 0.25 seconds have passed. While dragging it runs every frame,
        /// because pins move under a still cursor.
        /// </summary>
        private void UpdateHoverPin()
        {
            if (_hoverCursorInitialized &&
                Vector2.Distance(_virtualCursor, _lastHoverCursor) <= 0.5f &&
                !_dragging &&
                Time.unscaledTime < _nextHoverRefresh)
            {
                return;
            }
            _lastHoverCursor = _virtualCursor;
            _hoverCursorInitialized = true;
            _nextHoverRefresh = Time.unscaledTime + 0.25f;

            MapPin found = FindBenchPin(_virtualCursor);
            // For the same pin only the screen position is refreshed, so the ring follows the pin
            // while the map pans.
            if (found == _hoverPin)
            {
                if (found != null)
                {
                    _hoverPinScreen = GetPinScreenPoint(found);
                }
                return;
            }
            _hoverPin = found;
            // Cleared first, so a new pin never shows the entry that belonged to the previous pin.
            _hoverEntry = null;
            if (found == null)
            {
                _hoverPinScreen = Vector2.zero;
                return;
            }
            // Only resolve the target (expensive, allocates) on pin change.
            _hoverPinScreen = GetPinScreenPointNear(found, _virtualCursor);
            string mapScene = GetPinSceneName(found);
            string detail;
            // Logs once per change of hovered pin, not once per frame.
            _hoverEntry = ResolveFixedEntry(found, mapScene, out detail);
            MapWarpPlugin.Log.LogInfo(
                "Map bench hover: pin=" + PinPath(found) +
                ", scene=" + mapScene + ", target=" +
                (_hoverEntry != null ? _hoverEntry.DisplayName : "<none>") +
                ", detail=" + detail + ".");
        }

        private void LogPinCatalogOnce()
        {
            if (_pinCatalogLogged || _map == null || _camera == null)
            {
                return;
            }
            _pinCatalogLogged = true;
            // Counts whatever is in the cache when the log runs; the hover lookups have normally
            // filled it by then.
            int pinCount = _pinCache != null ? _pinCache.Length : 0;
            Rect mapRect = GetMapScreenRect();
            MapWarpPlugin.Log.LogInfo(
                "Map pin catalog: " + pinCount + " MapPin component(s), map=" +
                _map.gameObject.name + ", " +
                "source=" + (_sourceCamera != null ? _sourceCamera.name : "<null>") + ", " +
                "target=" + (_targetCamera != null ? _targetCamera.name : "<null>") + ", " +
                "mesh=" + (_mapMeshRenderer != null ? _mapMeshRenderer.name : "<null>") + ", " +
                "bridge=" + (_mapRenderToMesh != null ? _mapRenderToMesh.name : "<null>") + ", " +
                "rect=(" + mapRect.x.ToString("0.0") + "," +
                mapRect.y.ToString("0.0") + "," +
                mapRect.width.ToString("0.0") + "," +
                mapRect.height.ToString("0.0") + ").");
        }

        /// <summary>
        /// Resolves the entry again at click time instead of reusing _hoverEntry. The entry
        /// returned by ResolveForPlayer is then checked once more with IsWarpAllowed before
        /// warping.
        /// </summary>
        private void TryWarpFromPin(MapPin pin)
        {
            string mapScene = GetPinSceneName(pin);
            string detail;
            BenchEntry entry = ResolveFixedEntry(pin, mapScene, out detail);
            if (entry == null)
            {
                // The message shows the scene name and the resolver's detail text, so the player
                // sees why the pin did not match.
                string message = "此长椅图钉未匹配到固定长椅\n" +
                    "场景：" + mapScene + "\n" + detail;
                ShowMessage(message, new Color(1f, 0.75f, 0.25f));
                MapWarpPlugin.Log.LogWarning(
                    "Map bench click unresolved: pin=" + PinPath(pin) +
                    ", scene=" + mapScene + ", " + detail);
                return;
            }

            if (!FixedBenchTable.Instance.IsWarpAllowed(entry))
            {
                ShowMessage(
                    "该长椅不可传送：" + entry.DisplayName,
                    new Color(1f, 0.4f, 0.3f));
                MapWarpPlugin.Log.LogWarning(
                    "Map bench click blocked by fixed table: " + entry);
                return;
            }

            ShowMessage(
                "正在传送到：" + entry.DisplayName,
                new Color(0.85f, 1f, 0.85f));
            MapWarpPlugin.Log.LogInfo(
                "Map bench click warp: pin=" + PinPath(pin) +
                ", scene=" + mapScene + ", target=" + entry.DisplayName +
                ", key=" + entry.Key + ".");
            // A failure to start the warp, whether from a false result or an exception, becomes an
            // on-screen message and a log line; nothing is rethrown.
            try
            {
                if (!WarpService.WarpFromMap(entry))
                {
                    ShowMessage(
                        "传送启动失败：" + entry.DisplayName,
                        new Color(1f, 0.45f, 0.35f));
                    MapWarpPlugin.Log.LogWarning(
                        "Map bench click warp returned false: " + entry);
                }
            }
            catch (Exception ex)
            {
                ShowMessage(
                    "传送异常：" + ex.Message,
                    new Color(1f, 0.4f, 0.3f));
                MapWarpPlugin.Log.LogWarning(
                    "Map bench click warp failed: " + ex);
            }
        }

        /// <summary>
        /// Finds the map scene name in three steps. First it takes the nearest GameMapScene
        /// ancestor whose Name is set and is not "Pin Layout". Next it looks for the parent of a
        /// "Pin Layout" transform. Last it falls back to the direct parent's name, or the pin's own
        /// name when there is no parent.
        /// </summary>
        private string GetPinSceneName(MapPin pin)
        {
            // Prefer the nearest named GameMapScene ancestor.
            GameMapScene[] parents =
                pin.GetComponentsInParent<GameMapScene>(true);
            foreach (GameMapScene parent in parents)
            {
                if (parent != null &&
                    !string.IsNullOrEmpty(parent.Name) &&
                    parent.Name != "Pin Layout")
                {
                    return parent.Name;
                }
            }

            // Walks up the tree to a "Pin Layout" node and takes the name of that node's parent.
            Transform cursor = pin.transform.parent;
            while (cursor != null)
            {
                if (cursor.name == "Pin Layout" &&
                    cursor.parent != null &&
                    cursor.parent.name != "Pin Layout")
                {
                    return cursor.parent.name;
                }
                cursor = cursor.parent;
            }

            // Fall back to the direct parent's name.
            Transform directParent = pin.transform.parent;
            return directParent != null ? directParent.name : pin.gameObject.name;
        }

        /// <summary>
        /// Collects the allowed entries whose Scene, TrueScene or FalseScene matches the map scene.
        /// With no match it returns null; with exactly one it returns that entry; with several it
        /// asks ChooseAmbiguousCandidate. Every path sets detail: an explanation on failure, or the
        /// entry key on success.
        /// </summary>
        private BenchEntry ResolveFixedEntry(
            MapPin pin,
            string sceneName,
            out string detail)
        {
            FixedBenchTable table = FixedBenchTable.Instance;
            List<BenchEntry> sceneMatches = new List<BenchEntry>();
            foreach (BenchEntry entry in table.Benches)
            {
                if (entry == null || !table.IsWarpAllowed(entry))
                {
                    continue;
                }

                if (SceneMatches(sceneName, entry.Scene) ||
                    SceneMatches(sceneName, entry.TrueScene) ||
                    SceneMatches(sceneName, entry.FalseScene))
                {
                    // An entry matching on more than one scene field is added only once.
                    if (!sceneMatches.Contains(entry))
                    {
                        sceneMatches.Add(entry);
                    }
                }
            }

            // Both failure texts explain to the player why no bench was found, and they also
            // appear in the log.
            if (sceneMatches.Count == 0)
            {
                detail = "固定长椅表中没有与该地图场景匹配的记录。";
                return null;
            }
            if (sceneMatches.Count == 1)
            {
                detail = sceneMatches[0].Key;
                return table.ResolveForPlayer(sceneMatches[0]);
            }

            BenchEntry ranked = ChooseAmbiguousCandidate(
                pin,
                sceneName,
                sceneMatches);
            if (ranked == null)
            {
                detail = "场景匹配到 " + sceneMatches.Count +
                    " 条记录，且无法仅凭图钉名称区分。";
                return null;
            }
            detail = ranked.Key;
            return table.ResolveForPlayer(ranked);
        }

        /// <summary>
        /// Narrows several scene matches using the pin's object name, trying each rule over all
        /// candidates before moving to the next. It returns null only when no rule picks an entry.
        /// </summary>
        private static BenchEntry ChooseAmbiguousCandidate(
            MapPin pin,
            string sceneName,
            List<BenchEntry> candidates)
        {
            string name = pin.gameObject.name;
            // First rule: the full display name appears inside the pin name.
            foreach (BenchEntry entry in candidates)
            {
                string displayName = entry.DisplayName ?? string.Empty;
                if (!string.IsNullOrEmpty(displayName) &&
                    name.IndexOf(
                        displayName,
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return entry;
                }
            }

            // Second rule: any word of the display name appears in the pin name. Words shorter
            // than four characters are skipped so that short common words do not match.
            foreach (BenchEntry entry in candidates)
            {
                string[] words = (entry.DisplayName ?? string.Empty)
                    .Split(
                        new[] { ' ' },
                        StringSplitOptions.RemoveEmptyEntries);
                foreach (string word in words)
                {
                    // Ignore very short words.
                    if (word.Length < 4)
                    {
                        continue;
                    }
                    if (name.IndexOf(
                            word,
                            StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return entry;
                    }
                }
            }

            // Keep this fallback last so name evidence wins.
            bool preferMarkedCandidate = name.IndexOf(
                "(1)",
                StringComparison.OrdinalIgnoreCase) >= 0 ||
                (sceneName.EndsWith(
                    "_b",
                    StringComparison.OrdinalIgnoreCase) &&
                 !sceneName.EndsWith(
                    "_bench",
                    StringComparison.OrdinalIgnoreCase));
            if (preferMarkedCandidate)
            {
                foreach (BenchEntry entry in candidates)
                {
                    if (entry.Marker.IndexOf(
                            "(1)",
                            StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return entry;
                    }
                }
            }
            else
            {
                foreach (BenchEntry entry in candidates)
                {
                    if (entry.Marker.IndexOf(
                            "(1)",
                            StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        return entry;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Matches without regard to letter case, either exactly or when the map scene is the fixed
        /// scene followed by "_" or "-". For example, "Town_02" and "town-b" match "Town", but
        /// "Township" does not. Empty or null names never match.
        /// </summary>
        private static bool SceneMatches(string mapScene, string fixedScene)
        {
            if (string.IsNullOrEmpty(mapScene) ||
                string.IsNullOrEmpty(fixedScene))
            {
                return false;
            }

            string map = mapScene.ToLowerInvariant();
            string fixedName = fixedScene.ToLowerInvariant();
            return map == fixedName ||
                map.StartsWith(fixedName + "_", StringComparison.Ordinal) ||
                map.StartsWith(fixedName + "-", StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds a slash-joined path from the root down to the pin, used only in log lines.
        /// </summary>
        private static string PinPath(MapPin pin)
        {
            if (pin == null)
            {
                return "<none>";
            }

            List<string> names = new List<string>();
            Transform cursor = pin.transform;
            while (cursor != null)
            {
                names.Add(cursor.name);
                cursor = cursor.parent;
            }
            names.Reverse();
            return string.Join("/", names);
        }

        /// <summary>
        /// A new message replaces the current one and stays on screen for 5 seconds of unscaled
        /// time.
        /// </summary>
        private void ShowMessage(string message, Color color)
        {
            _message = message;
            _messageColor = color;
            _messageUntil = Time.unscaledTime + 5.0f;
        }

        /// <summary>
        /// Returns early while a saved state is held, so the state saved when the map opened is not
        /// overwritten by the hidden cursor this component sets.
        /// </summary>
        private void SaveCursorState()
        {
            if (_cursorStateSaved)
            {
                return;
            }
            _savedCursorVisible = Cursor.visible;
            _savedCursorLock = Cursor.lockState;
            _cursorStateSaved = true;
        }

        private void RestoreCursorState()
        {
            if (!_cursorStateSaved)
            {
                return;
            }
            // When the pause menu is open, the cursor is made visible and unlocked instead of
            // being restored, so the menu stays usable.
            UIManager manager = UIManager.instance;
            if (manager != null &&
                manager.pauseMenuScreen != null &&
                manager.pauseMenuScreen.gameObject.activeInHierarchy)
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
            else
            {
                Cursor.visible = _savedCursorVisible;
                Cursor.lockState = _savedCursorLock;
            }
            _cursorStateSaved = false;
        }

        /// <summary>
        /// Draws the current message centered near the bottom of the screen until it expires.
        /// </summary>
        private void DrawMessage()
        {
            if (string.IsNullOrEmpty(_message) ||
                Time.unscaledTime > _messageUntil)
            {
                return;
            }
            // Cache GUIStyle; constructing one per OnGUI allocates garbage.
            if (_messageStyle == null)
            {
                // The font size comes from the screen height when the style is first built and is
                // not changed afterward.
                _messageStyle = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.Max(14, Mathf.RoundToInt(Screen.height * 0.019f)),
                    wordWrap = true
                };
                _messageStyle.normal.textColor = Color.white;
            }
            // The color is set on every draw, because each message can have its own color.
            _messageStyle.normal.textColor = _messageColor;

            float width = Mathf.Min(
                Screen.width * 0.62f,
                760f);
            // The box is about four lines tall so that messages spread over several lines, like
            // the unmatched-pin text, fit.
            float height = _messageStyle.fontSize * 4.2f;
            GUI.Box(
                new Rect(
                    (Screen.width - width) * 0.5f,
                    Screen.height * 0.78f,
                    width,
                    height),
                _message,
                _messageStyle);
        }

        private void OnGUI()
        {
            if (_map == null ||
                !IsMapOpen)
            {
                return;
            }

            // Items drawn later appear on top, so the cursor is drawn over the hover ring and
            // label.
            DrawHoverSelection();

            // Ours is the only visible cursor while the map is open.
            DrawVirtualCursor();
            DrawMessage();
            DrawBlankMapNotice();

            // The hint shows only for the first 5 seconds after the map opens.
            if (Time.unscaledTime > _hintUntil)
            {
                return;
            }

            if (_hintStyle == null)
            {
                _hintStyle = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.Max(14, Mathf.RoundToInt(Screen.height * 0.022f))
                };
                _hintStyle.normal.textColor = Color.white;
            }

            const string text = "地图界面：按住左键拖动，点击长椅图钉传送";
            // Measures the text again only when it has never been measured or the screen height
            // has changed.
            if (_hintContentSize.x <= 0f || _hintMeasureHeight != Screen.height)
            {
                _hintContentSize = _hintStyle.CalcSize(new GUIContent(text));
                _hintMeasureHeight = Screen.height;
            }
            float width = Mathf.Min(
                Screen.width * 0.92f,
                _hintContentSize.x + 48f);
            float height = Mathf.Max(
                _hintStyle.fontSize * 2.8f,
                _hintContentSize.y + 16f);
            GUI.Box(
                new Rect(
                    (Screen.width - width) * 0.5f,
                    Screen.height * 0.08f,
                    width,
                    height),
                text,
                _hintStyle);
        }

        /// <summary>
        /// Draws a faint, always-visible note near the top of the screen telling the player what to
        /// do when the map renders black.
        /// </summary>
        private void DrawBlankMapNotice()
        {
            if (_noticeStyle == null)
            {
                _noticeStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.Max(
                        12,
                        Mathf.RoundToInt(Screen.height * 0.014f))
                };
                _noticeStyle.normal.textColor = new Color(1f, 1f, 1f, 0.42f);
            }

            // Tells the player how to recover a map that renders black.
            if (_noticeContentSize.x <= 0f || _noticeMeasureHeight != Screen.height)
            {
                _noticeContentSize = _noticeStyle.CalcSize(new GUIContent(
                    "若地图显示黑屏，按一下空格即可恢复"));
                _noticeMeasureHeight = Screen.height;
            }
            float width = _noticeContentSize.x + 24f;
            float height = _noticeContentSize.y + 6f;
            GUI.Label(
                new Rect(
                    (Screen.width - width) * 0.5f,
                    Screen.height * 0.035f,
                    width,
                    height),
                "若地图显示黑屏，按一下空格即可恢复",
                _noticeStyle);
        }

        /// <summary>
        /// Draws a pulsing ring and a label at the hovered pin. Nothing is drawn when the pin lies
        /// more than 100 pixels outside the screen.
        /// </summary>
        private void DrawHoverSelection()
        {
            if (_hoverPin == null ||
                _selectionTexture == null)
            {
                return;
            }
            if (_hoverPinScreen.x < -100f ||
                _hoverPinScreen.x > Screen.width + 100f ||
                _hoverPinScreen.y < -100f ||
                _hoverPinScreen.y > Screen.height + 100f)
            {
                return;
            }

            float size = Mathf.Max(
                56f,
                Mathf.RoundToInt(Screen.height * 0.045f));
            Rect ring = new Rect(
                _hoverPinScreen.x - size * 0.5f,
                Screen.height - _hoverPinScreen.y - size * 0.5f,
                size,
                size);

            // The alpha swings between 0.4 and 0.9.
            float pulse = 0.65f + 0.25f * Mathf.Sin(Time.unscaledTime * 4f);
            GUI.color = new Color(1f, 1f, 1f, pulse);
            GUI.DrawTexture(
                ring,
                _selectionTexture,
                ScaleMode.StretchToFill,
                true);
            // GUI.color is reset so that later GUI calls in this OnGUI are not tinted.
            GUI.color = Color.white;

            if (_hoverStyle == null)
            {
                _hoverStyle = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.Max(13, Mathf.RoundToInt(Screen.height * 0.017f)),
                    wordWrap = true
                };
                _hoverStyle.normal.textColor = new Color(1f, 0.86f, 0.4f);
            }

            // With no entry, the label tells the player the pin has no matching bench instead of
            // inviting a click.
            string label = _hoverEntry != null
                ? "已选中：" + _hoverEntry.DisplayName + "\n点击传送"
                : "此图钉未匹配到固定长椅";
            float width = Mathf.Min(Screen.width * 0.35f, 360f);
            float height = _hoverStyle.fontSize * 2.8f;
            GUI.Box(
                new Rect(
                    Mathf.Clamp(_hoverPinScreen.x - width * 0.5f, 8f, Screen.width - width - 8f),
                    Screen.height - _hoverPinScreen.y + size * 0.55f,
                    width,
                    height),
                label,
                _hoverStyle);
        }

        /// <summary>
        /// Draws the crosshair texture centered on the virtual cursor, with y flipped for GUI
        /// space.
        /// </summary>
        private void DrawVirtualCursor()
        {
            if (_cursorTexture == null)
            {
                return;
            }
            float size = Mathf.Max(
                24f,
                Mathf.RoundToInt(Screen.height * 0.018f));
            GUI.DrawTexture(
                new Rect(
                    _virtualCursor.x - size * 0.5f,
                    Screen.height - _virtualCursor.y - size * 0.5f,
                    size,
                    size),
                _cursorTexture,
                ScaleMode.StretchToFill,
                true);
        }

        /// <summary>
        /// Builds a 32 by 32 crosshair by testing each pixel's distance from the center at 15.5,
        /// which keeps the rings symmetric. The layers are a dark ring from radius 10 to 13, a
        /// white ring from 8 to 10, an orange dot within 2.4, and short white ticks on both axes 14
        /// to 16 pixels from the center. Every other pixel is transparent.
        /// </summary>
        private void BuildCursorTexture()
        {
            _cursorTexture = new Texture2D(
                32,
                32,
                TextureFormat.RGBA32,
                false)
            {
                name = "MapWarpMapCursor",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags =
                    HideFlags.HideAndDontSave |
                    HideFlags.DontUnloadUnusedAsset
            };

            Color32[] pixels = new Color32[32 * 32];
            float center = 15.5f;
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    int alpha = 0;
                    Color32 color = new Color32(255, 255, 255, 255);
                    if (distance >= 10f && distance <= 13f)
                    {
                        color = new Color32(15, 15, 15, 255);
                        alpha = 230;
                    }
                    else if (distance >= 8f && distance < 10f)
                    {
                        color = new Color32(255, 255, 255, 255);
                        alpha = 255;
                    }
                    else if (distance <= 2.4f)
                    {
                        color = new Color32(255, 145, 40, 255);
                        alpha = 255;
                    }
                    else if ((Mathf.Abs(dx) <= 1f && Mathf.Abs(dy) >= 14f &&
                              Mathf.Abs(dy) <= 16f) ||
                             (Mathf.Abs(dy) <= 1f && Mathf.Abs(dx) >= 14f &&
                              Mathf.Abs(dx) <= 16f))
                    {
                        color = new Color32(255, 255, 255, 255);
                        alpha = 210;
                    }
                    pixels[y * 32 + x] = new Color32(
                        color.r,
                        color.g,
                        color.b,
                        (byte)alpha);
                }
            }
            _cursorTexture.SetPixels32(pixels);
            // The second argument releases the CPU copy of the pixels, so the texture cannot be
            // edited after this call.
            _cursorTexture.Apply(false, true);
        }

        /// <summary>
        /// Builds a 64 by 64 amber ring centered at 31.5, with a strong band from radius 25 to 30
        /// and a faint halo from 18 to 25.
        /// </summary>
        private void BuildSelectionTexture()
        {
            const int size = 64;
            _selectionTexture = new Texture2D(
                size,
                size,
                TextureFormat.RGBA32,
                false)
            {
                name = "MapWarpMapPinSelection",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags =
                    HideFlags.HideAndDontSave |
                    HideFlags.DontUnloadUnusedAsset
            };

            Color32[] pixels = new Color32[size * size];
            float center = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    int alpha = 0;
                    if (distance >= 25f && distance <= 30f)
                    {
                        alpha = 235;
                    }
                    else if (distance >= 18f && distance < 25f)
                    {
                        alpha = 70;
                    }
                    pixels[y * size + x] = new Color32(
                        255,
                        190,
                        55,
                        (byte)alpha);
                }
            }
            _selectionTexture.SetPixels32(pixels);
            _selectionTexture.Apply(false, true);
        }

        /// <summary>
        /// Prefers the bridge's target camera, then its source camera, then the manager's map
        /// camera, and finally the HUD camera.
        /// </summary>
        private Camera ProjectionCamera
        {
            get
            {
                if (_targetCamera != null)
                {
                    return _targetCamera;
                }
                if (_sourceCamera != null)
                {
                    return _sourceCamera;
                }
                return _mapCamera != null ? _mapCamera : _camera;
            }
        }

        /// <summary>
        /// Clears everything first, then looks for the CameraRenderToMesh bridge, reading its
        /// private fields by name. Afterward it reads the manager's private map camera. Each step
        /// has its own try block, so a failure in one does not stop the other.
        /// </summary>
        private void ResolveMapCamera()
        {
            _sourceCamera = null;
            _targetCamera = null;
            _mapMeshRenderer = null;
            _mapRenderToMesh = null;
            _mapCamera = null;

            // Preferred path: the CameraRenderToMesh bridge that renders onto
            // the Game Map Quad, with its source and target cameras.
            try
            {
                Type bridgeType = typeof(CameraRenderToMesh);
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                FieldInfo sourceField = bridgeType.GetField(
                    "sourceCamera",
                    flags);
                FieldInfo targetField = bridgeType.GetField(
                    "targetCamera",
                    flags);
                FieldInfo rendererField = bridgeType.GetField(
                    "meshRenderer",
                    flags);

                // Searches the siblings under the map's parent when there is a parent; otherwise
                // it searches the map's ancestors.
                Transform wrapper = _map.transform.parent;
                CameraRenderToMesh[] bridges = wrapper != null
                    ? wrapper.GetComponentsInChildren<CameraRenderToMesh>(true)
                    : _map.GetComponentsInParent<CameraRenderToMesh>(true);
                foreach (CameraRenderToMesh bridge in bridges)
                {
                    if (bridge == null)
                    {
                        continue;
                    }
                    MeshRenderer renderer = null;
                    if (rendererField != null)
                    {
                        renderer = rendererField.GetValue(bridge) as MeshRenderer;
                    }
                    // Only a bridge whose renderer object is named like "Game Map Quad" is used;
                    // the first such bridge wins.
                    if (renderer == null ||
                        renderer.gameObject.name.IndexOf(
                            "Game Map Quad",
                            StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    _mapRenderToMesh = bridge;
                    _mapMeshRenderer = renderer;
                    if (sourceField != null)
                    {
                        _sourceCamera =
                            sourceField.GetValue(bridge) as Camera;
                    }
                    if (targetField != null)
                    {
                        _targetCamera =
                            targetField.GetValue(bridge) as Camera;
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                MapWarpPlugin.Log.LogWarning(
                    "Could not resolve map render bridge: " + ex.Message);
            }

            // Secondary projection path for setups where MapManager still
            // owns a direct camera reference.
            try
            {
                if (_mapManager != null)
                {
                    FieldInfo field = typeof(InventoryMapManager).GetField(
                        "mapCamera",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (field != null)
                    {
                        _mapCamera = field.GetValue(_mapManager) as Camera;
                    }
                }
            }
            catch (Exception ex)
            {
                MapWarpPlugin.Log.LogWarning(
                    "Could not resolve map camera: " + ex.Message);
            }

            // When _camera is set, _mapCamera is never left null.
            if (_mapCamera == null)
            {
                _mapCamera = _camera;
            }
        }

        /// <summary>
        /// Computes the rect at most once per frame. A cached width under 1 is treated as missing,
        /// so it is computed again.
        /// </summary>
        private Rect GetMapScreenRect()
        {
            if (_cachedMapRectFrame == Time.frameCount &&
                _cachedMapRect.width >= 1f)
            {
                return _cachedMapRect;
            }
            _cachedMapRect = ComputeMapScreenRect();
            _cachedMapRectFrame = Time.frameCount;
            return _cachedMapRect;
        }

        /// <summary>
        /// Projects the quad's min and max corners, taken at the depth of its center, through the
        /// source camera. It falls back to the full screen when there is no renderer or camera,
        /// when a corner is behind the camera, or when the result is smaller than 1 pixel.
        /// </summary>
        private Rect ComputeMapScreenRect()
        {
            if (_mapMeshRenderer == null)
            {
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }

            Camera sourceCamera = _sourceCamera != null ? _sourceCamera : _camera;
            if (sourceCamera == null)
            {
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }

            Bounds bounds = _mapMeshRenderer.bounds;
            Vector3 center = bounds.center;
            Vector3 min = sourceCamera.WorldToScreenPoint(
                new Vector3(bounds.min.x, bounds.min.y, center.z));
            Vector3 max = sourceCamera.WorldToScreenPoint(
                new Vector3(bounds.max.x, bounds.max.y, center.z));
            if (min.z <= 0f || max.z <= 0f)
            {
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }

            Rect rect = Rect.MinMaxRect(
                Mathf.Min(min.x, max.x),
                Mathf.Min(min.y, max.y),
                Mathf.Max(min.x, max.x),
                Mathf.Max(min.y, max.y));
            if (rect.width < 1f || rect.height < 1f)
            {
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }
            return rect;
        }

        /// <summary>
        /// Returns the pin's screen point with its depth in z, or zero for a null pin or when no
        /// camera is available.
        /// </summary>
        private Vector3 GetPinScreenPoint(MapPin pin)
        {
            if (pin == null)
            {
                return Vector3.zero;
            }

            // Project through the render target camera, then map its texture
            // coordinates onto the map quad's screen rect.
            if (_targetCamera != null && _mapMeshRenderer != null)
            {
                Vector3 layerPoint = _targetCamera.WorldToScreenPoint(pin.transform.position);
                if (layerPoint.z > 0f)
                {
                    int textureWidth = _targetCamera.targetTexture != null
                        ? _targetCamera.targetTexture.width
                        : _targetCamera.pixelWidth;
                    int textureHeight = _targetCamera.targetTexture != null
                        ? _targetCamera.targetTexture.height
                        : _targetCamera.pixelHeight;
                    Rect mapRect = GetMapScreenRect();
                    // For example, with a 1920 by 1080 texture, a layer point of (960, 540) and a
                    // map rect of (100, 50, 800, 450), the screen point is (100 + 0.5 × 800, 50 +
                    // 0.5 × 450), which is (500, 275). Mathf.Max keeps a zero size from dividing
                    // by zero.
                    float screenX = mapRect.x + layerPoint.x /
                        Mathf.Max(1f, textureWidth) * mapRect.width;
                    float screenY = mapRect.y + layerPoint.y /
                        Mathf.Max(1f, textureHeight) * mapRect.height;
                    return new Vector3(screenX, screenY, layerPoint.z);
                }
            }

            // Used when there is no bridge or the pin is behind the target camera; in that case
            // the pin is projected straight to the screen.
            Camera projectionCamera = ProjectionCamera;
            if (projectionCamera == null)
            {
                return Vector3.zero;
            }
            return projectionCamera.WorldToScreenPoint(pin.transform.position);
        }

        /// <summary>
        /// Finds the first active InventoryMapManager when none is known yet. It then takes the
        /// manager's private pane field, or an InventoryPane on the same object.
        /// </summary>
        private void ResolveMapPane()
        {
            // Cleared first, so a failed lookup leaves the pane null and Update keeps retrying
            // every 0.5 seconds.
            _mapPane = null;
            if (_mapManager == null)
            {
                try
                {
                    InventoryMapManager[] managers =
                        Resources.FindObjectsOfTypeAll<InventoryMapManager>();
                    foreach (InventoryMapManager candidate in managers)
                    {
                        if (candidate != null &&
                            candidate.gameObject.activeInHierarchy)
                        {
                            _mapManager = candidate;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MapWarpPlugin.Log.LogWarning(
                        "Could not find map manager: " + ex.Message);
                }
            }
            if (_mapManager == null)
            {
                return;
            }

            try
            {
                FieldInfo field = typeof(InventoryMapManager).GetField(
                    "pane",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    _mapPane = field.GetValue(_mapManager) as InventoryPane;
                }
                if (_mapPane == null)
                {
                    _mapPane = _mapManager.GetComponent<InventoryPane>();
                }
            }
            catch (Exception ex)
            {
                MapWarpPlugin.Log.LogWarning(
                    "Could not resolve map pane: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the HUD camera from GameCameras when it exists, and Camera.main otherwise.
        /// </summary>
        private void ResolveCamera()
        {
            GameCameras cameras = GameCameras.SilentInstance;
            _camera = cameras != null ? cameras.hudCamera : null;
            if (_camera == null)
            {
                _camera = Camera.main;
            }
        }

        /// <summary>
        /// The inverse of GetPinScreenPoint. With the same numbers, screen point (500, 275) gives u
        /// = (500 − 100) / 800 × 1920 = 960 and v = (275 − 50) / 450 × 1080 = 540. The world point
        /// is returned in the map parent's space, which is the space localPosition is in, so Update
        /// can add the difference directly.
        /// </summary>
        private Vector3 ScreenToMapLocal(Vector2 screen)
        {
            if (_targetCamera != null && _mapMeshRenderer != null)
            {
                // Match GetPinScreenPoint: convert the screen point into the
                // render texture's coordinates using the map quad's screen rect.
                Rect mapRect = GetMapScreenRect();
                int textureWidth = _targetCamera.targetTexture != null
                    ? _targetCamera.targetTexture.width
                    : _targetCamera.pixelWidth;
                int textureHeight = _targetCamera.targetTexture != null
                    ? _targetCamera.targetTexture.height
                    : _targetCamera.pixelHeight;
                float u = mapRect.width > 0f
                    ? (screen.x - mapRect.x) / mapRect.width * textureWidth
                    : screen.x;
                float v = mapRect.height > 0f
                    ? (screen.y - mapRect.y) / mapRect.height * textureHeight
                    : screen.y;
                Vector3 world = _targetCamera.ScreenToWorldPoint(
                    new Vector3(u, v, ScreenToWorldDepth));
                Transform parent = _map.transform.parent;
                return parent != null
                    ? parent.InverseTransformPoint(world)
                    : _map.transform.InverseTransformPoint(world);
            }

            // Without a bridge, the screen point is unprojected straight through ProjectionCamera
            // at the same depth.
            Vector3 fallbackWorld = ProjectionCamera.ScreenToWorldPoint(
                new Vector3(screen.x, screen.y, ScreenToWorldDepth));
            Transform fallbackParent = _map.transform.parent;
            return fallbackParent != null
                ? fallbackParent.InverseTransformPoint(fallbackWorld)
                : _map.transform.InverseTransformPoint(fallbackWorld);
        }
    }
}
