/*
 * The start: a console host that plays the game with BepInEx around the plug-in. It loads the
 * plug-ins from <game>/BepInEx/plugins, builds the game's world, then runs one command a line from
 * standard input, each followed by a frame (wait runs its frames, show prints this frame).
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class Host
{
    private readonly GameWorld _world;

    /// <summary>
    /// Starts BepInEx in the game folder, then the game, and runs the first frame.
    /// </summary>
    public Host(string gameFolder)
    {
        Chainloader.Start(gameFolder);
        _world = new GameWorld(gameFolder);
        Engine.Frame();
    }

    public GameWorld World => _world;

    public static void Main(string[] args)
    {
        Host host = new Host(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            host.Run(line);
        }
    }

    /// <summary>
    /// Runs one command; a blank line is skipped, and one that starts with # is only printed.
    /// </summary>
    public void Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return;
        }
        bool comment = words[0].StartsWith("#");
        Console.WriteLine((comment ? "" : "> ") + line.Trim());
        if (comment)
        {
            return;
        }
        switch (words[0])
        {
            case "bench":
                // The marker runs up to the first two numbers; what follows them names the pin.
                int at = Enumerable.Range(3, words.Length - 3)
                    .First(i => i + 1 < words.Length && IsNumber(words[i]) && IsNumber(words[i + 1]));
                string pinName = at + 2 < words.Length ? string.Join(" ", words.Skip(at + 2)) : "Bench Pin";
                _world.AddBench(words[1], string.Join(" ", words[2..at]), Number(words[at]), Number(words[at + 1]), pinName);
                break;
            case "load":
                _world.Continue(words[1], string.Join(" ", words.Skip(2)));
                break;
            case "flag":
                _world.Game.playerData.SetBool(words[1], bool.Parse(words[2]));
                break;
            case "open":
                _world.OpenInventory();
                break;
            case "close":
                _world.Game.inventoryFSM.SendEvent("UI CANCEL");
                break;
            case "move":
                Input.mousePosition = new Vector3(Number(words[1]), Number(words[2]), 0f);
                break;
            case "down":
            case "up":
                Input.SetMouseButton(words[0] == "down");
                break;
            case "stick":
                Input.SetAxis("Mouse X", Number(words[1]));
                Input.SetAxis("Mouse Y", Number(words[2]));
                Engine.Frame();
                Input.SetAxis("Mouse X", 0f);
                Input.SetAxis("Mouse Y", 0f);
                return;
            case "pause":
                _world.Game.StartCoroutine(_world.Game.PauseGameToggle(true));
                break;
            case "wait":
                Engine.Wait(Number(words[1]));
                return;
            case "show":
                Show();
                return;
            default:
                Console.WriteLine("unknown command: " + words[0]);
                return;
        }
        Engine.Frame();
    }

    private void Show()
    {
        foreach ((string kind, Rect rect, string content) in GUI.drawn)
        {
            Console.WriteLine("  screen: " + kind + " \"" + content.Replace("\n", "\\n") + "\" at " + rect);
        }
        Console.WriteLine("  cursor: visible=" + Cursor.visible + ", lock=" + Cursor.lockState);
        Console.WriteLine("  map: position " + _world.Map.transform.localPosition);
        foreach (MapPin pin in _world.Map.GetComponentsInChildren<MapPin>(true))
        {
            Console.WriteLine("  pin: " + pin.transform.parent.name + "/" + pin.name + " at " + _world.PinScreenPoint(pin));
        }
        PlayerData data = _world.Game.playerData;
        Console.WriteLine("  player: scene=" + SceneManager.GetActiveScene().name + ", marker=" + data.respawnMarkerName +
            ", atBench=" + data.atBench + ", inventory=" + (data.isInventoryOpen ? "open" : "closed") +
            ", game=" + _world.Game.GameState);
    }

    private static bool IsNumber(string word) =>
        float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

    private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);
}
