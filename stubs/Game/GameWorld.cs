/*
 * Stand-in for the game's scenes, built in code: the managers, the cameras, the hero, the inventory
 * on its map, and the benches with their map pins. The HUD camera shows the "Game Map Quad", on
 * which the map camera's picture lies, so a map point one unit from the map camera shows 100 pixels
 * from the screen's centre. Both the example and the tests build the world through this class.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class GameWorld
{
    private const float PixelsPerUnit = 100f;

    private readonly GameObject _inventory;
    private readonly GameObject _mapPane;
    private readonly GameObject _mapQuad;
    private readonly Dictionary<string, Transform> _mapScenes = new Dictionary<string, Transform>();

    /// <summary>
    /// Builds the world; saves go to the game folder's saves folder.
    /// </summary>
    public GameWorld(string gameFolder)
    {
        UIManager ui = new GameObject("_UIManager").AddComponent<UIManager>();
        ui.pauseMenuScreen = Child(ui.gameObject, "PauseMenuScreen").AddComponent<CanvasGroup>();
        ui.pauseMenuScreen.gameObject.SetActive(false);

        GameCameras cameras = new GameObject("_GameCameras").AddComponent<GameCameras>();
        cameras.hudCamera = Child(cameras.gameObject, "HudCamera").AddComponent<Camera>();
        cameras.hudCamera.orthographicSize = Screen.height / PixelsPerUnit / 2f;
        cameras.hudCamera.transform.localPosition = new Vector3(0f, 0f, -10f);

        Hero = new GameObject("Hero").AddComponent<HeroController>();

        _inventory = new GameObject("Inventory");
        PlayMakerFSM fsm = _inventory.AddComponent<PlayMakerFSM>();
        fsm.transitions["UI CANCEL"] = CloseInventory;
        _inventory.AddComponent<InventoryPaneList>();
        _inventory.AddComponent<InventoryPaneInput>();
        _mapPane = Child(_inventory, "Map");
        InventoryMapManager manager = _mapPane.AddComponent<InventoryMapManager>();
        manager.pane = _mapPane.AddComponent<InventoryPane>();

        // The map lies outside the inventory; it knows its manager only through its field.
        GameObject wrapper = new GameObject("Map Wrapper");
        Map = Child(wrapper, "Game_Map").AddComponent<GameMap>();
        Map.mapManager = manager;
        manager.mapCamera = Child(wrapper, "Map Camera").AddComponent<Camera>();
        manager.mapCamera.targetTexture = new RenderTexture(1600, 900, 24);
        manager.mapCamera.orthographicSize = 900 / PixelsPerUnit / 2f;
        manager.mapCamera.transform.localPosition = new Vector3(0f, 0f, -10f);
        _mapQuad = Child(wrapper, "Game Map Quad");
        _mapQuad.transform.localScale = new Vector3(16f, 9f, 1f);
        CameraRenderToMesh bridge = _mapQuad.AddComponent<CameraRenderToMesh>();
        bridge.meshRenderer = _mapQuad.AddComponent<MeshRenderer>();
        bridge.sourceCamera = cameras.hudCamera;
        bridge.targetCamera = manager.mapCamera;

        Game = new GameObject("_GameManager").AddComponent<GameManager>();
        Game.inventoryFSM = fsm;
        Game.saveFolder = System.IO.Path.Combine(gameFolder, "saves");
        CloseInventory();
    }

    public GameManager Game { get; }
    public HeroController Hero { get; }
    public GameMap Map { get; }

    /// <summary>
    /// Puts a bench named MARKER in the scene, and a pin for it on the map, under the scene's
    /// part of the map, shown now at the screen point (x, y).
    /// </summary>
    public MapPin AddBench(string scene, string marker, float x, float y, string pinName = "Bench Pin")
    {
        if (!Game.scenes.TryGetValue(scene, out GameObject root))
        {
            root = Game.scenes[scene] = new GameObject(scene);
            root.SetActive(false);
        }
        GameObject bench = Child(root, marker);
        bench.AddComponent<RestBench>();
        // Benches stand 10 units apart, away from the scene's origin, where a hero lands with no bench.
        bench.transform.localPosition = new Vector3(10f * root.transform.children.Count, 0f, 0f);

        if (!_mapScenes.TryGetValue(scene, out Transform mapScene))
        {
            mapScene = _mapScenes[scene] = Child(Map.gameObject, scene).transform;
            mapScene.gameObject.AddComponent<GameMapScene>();
        }
        MapPin pin = Child(mapScene.gameObject, pinName).AddComponent<MapPin>();
        pin.transform.position = new Vector3(
            (x - Screen.width / 2f) / PixelsPerUnit, (y - Screen.height / 2f) / PixelsPerUnit, 0f);
        return pin;
    }

    /// <summary>
    /// Where the pin shows on screen now.
    /// </summary>
    public Vector2 PinScreenPoint(MapPin pin)
    {
        Vector3 position = pin.transform.position;
        return new Vector2(Screen.width / 2f + position.x * PixelsPerUnit, Screen.height / 2f + position.y * PixelsPerUnit);
    }

    /// <summary>
    /// The game's continue: the save, with its respawn at that bench, is loaded.
    /// </summary>
    public void Continue(string scene, string marker)
    {
        Game.playerData.respawnScene = scene;
        Game.playerData.respawnMarkerName = marker;
        Game.playerData.respawnType = 1;
        Game.SaveGame(null);
        Game.LoadGameFromUI(Game.profileID);
    }

    /// <summary>
    /// Opens the inventory on its map.
    /// </summary>
    public void OpenInventory()
    {
        Game.SetIsInventoryOpen(true);
        _inventory.SetActive(true);
        _mapPane.SetActive(true);
        _mapQuad.SetActive(true);
    }

    private void CloseInventory()
    {
        Game.SetIsInventoryOpen(false);
        _inventory.SetActive(false);
        _mapQuad.SetActive(false);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child;
    }
}
