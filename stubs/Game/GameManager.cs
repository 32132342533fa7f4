/*
 * Stand-in for the game's core (global namespace): GameManager with pausing, saving and loading a
 * profile, PlayerData, the hero, benches, the UI manager and the cameras. A save is PlayerData as
 * JSON in <game>/saves; loading it enters its respawn scene at its respawn marker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GlobalEnums;
using UnityEngine;
using UnityEngine.SceneManagement;

public class PlayerData
{
    public bool atBench;
    public bool isInventoryOpen;
    public string respawnScene;
    public string respawnMarkerName;
    public int respawnType;
    public MapZone mapZone;
    public string tempRespawnScene;
    public string tempRespawnMarker;
    public int tempRespawnType;
    /// <summary>
    /// The named bools that GetBool reads; a name never set reads false.
    /// </summary>
    public Dictionary<string, bool> bools = new Dictionary<string, bool>();

    public bool GetBool(string boolName)
    {
        return bools.TryGetValue(boolName, out bool value) && value;
    }

    public void SetBool(string boolName, bool value)
    {
        bools[boolName] = value;
    }

    public void ResetTempRespawn()
    {
        tempRespawnScene = string.Empty;
        tempRespawnMarker = string.Empty;
        tempRespawnType = -1;
    }
}

public class GameManager : MonoBehaviour
{
    private static readonly JsonSerializerOptions SaveFormat = new JsonSerializerOptions { IncludeFields = true };

    public static GameManager instance { get; private set; }

    public PlayerData playerData = new PlayerData();
    public PlayMakerFSM inventoryFSM;
    public int profileID = 1;
    public GameState GameState { get; private set; } = GameState.MAIN_MENU;
    private bool _paused;
    /// <summary>
    /// Each scene's root object, holding its benches; only the loaded scene's root is active.
    /// </summary>
    internal readonly Dictionary<string, GameObject> scenes = new Dictionary<string, GameObject>();
    internal string saveFolder;

    private void Awake()
    {
        instance = this;
    }

    public bool IsGamePaused()
    {
        return _paused;
    }

    /// <summary>
    /// Pauses the game, showing the pause menu, or resumes it. A pause outlasts a load.
    /// </summary>
    public IEnumerator PauseGameToggle(bool playerInitiated)
    {
        _paused = !_paused;
        GameState = _paused ? GameState.PAUSED : GameState.PLAYING;
        UIManager.instance.uiState = _paused ? UIState.PAUSED : UIState.PLAYING;
        UIManager.instance.pauseMenuScreen.gameObject.SetActive(_paused);
        yield return null;
    }

    public void SetIsInventoryOpen(bool value)
    {
        playerData.isInventoryOpen = value;
    }

    private string SavePath(int profile) => Path.Combine(saveFolder, "user" + profile + ".json");

    /// <summary>
    /// Writes PlayerData to the profile's save file and reports whether that worked.
    /// </summary>
    public void SaveGame(Action<bool> callback)
    {
        bool worked;
        try
        {
            Directory.CreateDirectory(saveFolder);
            File.WriteAllText(SavePath(profileID), JsonSerializer.Serialize(playerData, SaveFormat));
            Console.WriteLine("[Game] Saved profile " + profileID + ": respawn " + playerData.respawnScene + "/" + playerData.respawnMarkerName + ".");
            worked = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Game] Save of profile " + profileID + " failed: " + ex.Message);
            worked = false;
        }
        callback?.Invoke(worked);
    }

    /// <summary>
    /// Reads the profile's save and enters its respawn scene: the scene loads, the hero is placed
    /// at the respawn marker's bench when the scene has one, and for a bench respawn sits there.
    /// </summary>
    public void LoadGameFromUI(int profileSlot)
    {
        profileID = profileSlot;
        playerData = JsonSerializer.Deserialize<PlayerData>(File.ReadAllText(SavePath(profileSlot)), SaveFormat);
        inventoryFSM.SendEvent("UI CANCEL");
        GameState = GameState.LOADING;
        UIManager.instance.uiState = UIState.LOADING;
        Console.WriteLine("[Game] Loading profile " + profileSlot + ": entering " + playerData.respawnScene + " at " + playerData.respawnMarkerName + ".");

        foreach (KeyValuePair<string, GameObject> scene in scenes)
        {
            scene.Value.SetActive(scene.Key == playerData.respawnScene);
        }
        RestBench bench = scenes.TryGetValue(playerData.respawnScene, out GameObject root)
            ? root.GetComponentsInChildren<RestBench>(true).FirstOrDefault(b => b.name == playerData.respawnMarkerName)
            : null;
        SceneManager.LoadScene(playerData.respawnScene);

        HeroController hero = HeroController.instance;
        hero.transform.position = bench != null ? bench.transform.position : Vector3.zero;
        bool sits = playerData.respawnType == 1;
        playerData.atBench = sits;
        hero.cState.nearBench = sits && bench != null;
        hero.acceptingInput = !sits;
        GameState = _paused ? GameState.PAUSED : GameState.PLAYING;
        UIManager.instance.uiState = _paused ? UIState.PAUSED : UIState.PLAYING;
    }
}

public class HeroControllerStates
{
    public bool nearBench;
}

public class HeroController : MonoBehaviour
{
    public static HeroController instance { get; private set; }

    public HeroControllerStates cState = new HeroControllerStates();
    public bool acceptingInput = true;

    private void Awake()
    {
        instance = this;
    }

    public void RegainControl()
    {
        acceptingInput = true;
    }
}

/// <summary>
/// A bench; its object is named as its respawn marker.
/// </summary>
public class RestBench : MonoBehaviour
{
}

public class UIManager : MonoBehaviour
{
    public static UIManager instance { get; private set; }

    public UIState uiState = UIState.MAIN_MENU_HOME;
    public CanvasGroup pauseMenuScreen;

    private void Awake()
    {
        instance = this;
    }
}

public class GameCameras : MonoBehaviour
{
    public static GameCameras SilentInstance { get; private set; }

    public Camera hudCamera;

    private void Awake()
    {
        SilentInstance = this;
    }
}
