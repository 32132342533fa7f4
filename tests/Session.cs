/*
 * Test helper: starts the game with MapWarp installed as a user installs it, through the example's
 * Host, in a game folder of its own, and records what the console shows. The tests run one at a
 * time, since the plug-in keeps static state; the stand-in clock only moves forward.
 */
using System;
using System.IO;
using System.Linq;
using MapWarp;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapWarp.Tests
{
    internal sealed class Session
    {
        /// <summary>
        /// The benches of example/session.txt: pins of the sample table's scenes, two in one
        /// scene, and one of a scene the table lacks.
        /// </summary>
        public static readonly string[] Benches =
        {
            "bench Town_01 RestBench 700 600",
            "bench Caves_04 RestBench 985 565",
            "bench Forest_02 RestBench 1100 450",
            "bench Forest_02b RestBench Gate 1300 300",
            "bench Shore_03 RestBench 500 350",
            "bench Shore_03 RestBench (1) 400 350 Bench Pin (1)",
            "bench Lake_09 RestBench 1500 700",
        };

        private readonly StringWriter _console = new StringWriter();

        /// <summary>
        /// Starts the game in a new game folder, or again in an earlier one, with the config table
        /// written first when given; then places the benches and loads Town_01.
        /// </summary>
        public Session(string table = null, string folder = null)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "mapwarp-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(Folder, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(typeof(MapWarpPlugin).Assembly.Location, Path.Combine(plugins, "MapWarp.dll"), true);
            if (table != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
                File.WriteAllText(ConfigFile, table);
            }
            Console.SetOut(_console);
            Engine.Reset();
            Host = new Host(Folder);
            Run(Benches);
            Run("load Town_01 RestBench");
        }

        public string Folder { get; }
        public Host Host { get; }
        public GameWorld World => Host.World;
        public PlayerData Player => World.Game.playerData;
        public string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "MapWarp", "fixed_benches.json");
        public string Log => _console.ToString();

        public void Run(params string[] lines)
        {
            foreach (string line in lines)
            {
                Host.Run(line);
            }
        }

        /// <summary>
        /// Presses at one point and releases at another, a frame each.
        /// </summary>
        public void Press(float x, float y, float releaseX, float releaseY)
        {
            Run($"move {x} {y}", "down", $"move {releaseX} {releaseY}", "up");
        }

        /// <summary>
        /// What this frame drew, boxes and labels by their text, textures by their name.
        /// </summary>
        public string[] Drawn => GUI.drawn.Select(drawing => drawing.content).ToArray();

        public MapPin Pin(string scene, string name = "Bench Pin") =>
            World.Map.GetComponentsInChildren<MapPin>(true).Single(pin => pin.transform.parent.name == scene && pin.name == name);

        /// <summary>
        /// The shipped table, edited.
        /// </summary>
        public static string EditedTable(Action<JObject> edit)
        {
            using Stream stream = typeof(MapWarpPlugin).Assembly.GetManifestResourceStream("MapWarp.Data.fixed_benches.json");
            JObject table = JObject.Parse(new StreamReader(stream).ReadToEnd());
            edit(table);
            return table.ToString();
        }
    }
}
