/*
 * Stand-in for the game's inventory and map (global namespace): the inventory's state machine and
 * panes, and the map with its scenes, pins, manager and the bridge that renders the map camera
 * onto the "Game Map Quad". Private game fields that the plug-in reads by reflection are internal
 * here, so GameWorld can fill them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A state machine that runs the action registered for an event.
/// </summary>
public class PlayMakerFSM : MonoBehaviour
{
    internal readonly Dictionary<string, Action> transitions = new Dictionary<string, Action>();

    public void SendEvent(string eventName)
    {
        if (transitions.TryGetValue(eventName, out Action transition))
        {
            transition();
        }
    }
}

public static class FSMUtility
{
    public static void SendEventToGameObject(GameObject go, string eventName, bool isRecursive)
    {
        PlayMakerFSM[] machines = isRecursive
            ? go.GetComponentsInChildren<PlayMakerFSM>(true)
            : go.GetComponents<PlayMakerFSM>();
        foreach (PlayMakerFSM fsm in machines)
        {
            fsm.SendEvent(eventName);
        }
    }
}

public class InventoryPane : MonoBehaviour
{
    /// <summary>
    /// Hides the pane.
    /// </summary>
    public void PaneEnd()
    {
        gameObject.SetActive(false);
    }
}

public class InventoryPaneStandalone : InventoryPane
{
}

/// <summary>
/// The inventory's list of panes.
/// </summary>
public class InventoryPaneList : MonoBehaviour
{
    /// <summary>
    /// Ends every pane that is shown.
    /// </summary>
    public void OnClosingInventory()
    {
        foreach (InventoryPane pane in GetComponentsInChildren<InventoryPane>(false))
        {
            pane.PaneEnd();
        }
    }
}

/// <summary>
/// The inventory's input: a left-button release counts as cancel.
/// </summary>
public class InventoryPaneInput : MonoBehaviour
{
    private void Update()
    {
        if (Input.GetMouseButtonUp(0))
        {
            PressCancel();
        }
    }

    /// <summary>
    /// Closes the inventory. Never inlined, so a patch on it holds at every call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PressCancel()
    {
        GameManager.instance.inventoryFSM.SendEvent("UI CANCEL");
    }
}

public class InventoryMapManager : MonoBehaviour
{
    internal InventoryPane pane;
    internal Camera mapCamera;
}

public class GameMap : MonoBehaviour
{
    internal InventoryMapManager mapManager;

    public void UpdateMapPosition(Vector3 position)
    {
        transform.localPosition = position;
    }
}

/// <summary>
/// One scene's part of the map; its Name is the scene's name.
/// </summary>
public class GameMapScene : MonoBehaviour
{
    public string Name => name;
}

public class MapPin : MonoBehaviour
{
}

/// <summary>
/// Shows what the target camera sees on the mesh renderer, viewed by the source camera.
/// </summary>
public class CameraRenderToMesh : MonoBehaviour
{
    internal Camera sourceCamera;
    internal Camera targetCamera;
    internal MeshRenderer meshRenderer;
}
