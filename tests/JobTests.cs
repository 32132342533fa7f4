/*
 * One test for each job of the plug-in, run as a user runs it: the game started with MapWarp in
 * BepInEx/plugins, then the example's commands.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GlobalEnums;
using HarmonyLib;
using MapWarp.Data;
using MapWarp.Warping;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MapWarp.Tests
{
    public class JobTests
    {
        [Fact]
        public void Start_PatchesInventoryInput_LoadsTable_AddsHelpers()
        {
            Session game = new Session();

            // Both InventoryPaneInput methods must carry a Harmony prefix whose owner is the
            // plugin's GUID.
            foreach (string method in new[] { "Update", "PressCancel" })
            {
                Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryPaneInput), method));
                Assert.Contains(patches.Prefixes, patch => patch.owner == MapWarpPlugin.PluginGuid);
            }
            // Six matches the number of rows in the embedded table.
            Assert.Contains("Bench table loaded: 6 benches", game.Log);
            // Exactly one plugin component is alive, and both helpers sit on its own GameObject.
            GameObject host = Resources.FindObjectsOfTypeAll<MapWarpPlugin>().Single().gameObject;
            Assert.NotNull(host.GetComponent<MapMouseDragInstaller>());
            Assert.NotNull(host.GetComponent<BenchStateGuard>());
            Assert.Contains("[Info   :地图长椅传送] 地图长椅传送 0.1.2 loaded.", game.Log);
        }

        /// <summary>
        /// Runs the example in a process of its own, so the other plug-in's assembly stays out of
        /// this one.
        /// </summary>
        [Fact]
        public void Start_BesideBenchScan_OnlyWarns()
        {
            // A fresh temporary game folder with the BepInEx/plugins layout, so nothing leaks
            // between runs.
            string folder = Path.Combine(Path.GetTempPath(), "mapwarp-" + System.Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(folder, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(typeof(MapWarpPlugin).Assembly.Location, Path.Combine(plugins, "MapWarp.dll"));
            // BenchScan is an assembly holding only an empty public type named
            // BenchScan.BenchScanPlugin. The test expects its mere presence in plugins to make
            // MapWarp stand down.
            PersistedAssemblyBuilder benchScan = new PersistedAssemblyBuilder(new AssemblyName("BenchScan"), typeof(object).Assembly);
            benchScan.DefineDynamicModule("BenchScan").DefineType("BenchScan.BenchScanPlugin", TypeAttributes.Public).CreateType();
            benchScan.Save(Path.Combine(plugins, "BenchScan.dll"));

            // The host runs under dotnet with the folder as its argument, and its commands come in
            // over standard input.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(Host).Assembly.Location);
            start.ArgumentList.Add(folder);
            using Process example = Process.Start(start);
            example.StandardInput.WriteLine("open");
            example.StandardInput.WriteLine("wait 3");
            // Closing standard input ends the command list, so the host can finish.
            example.StandardInput.Close();
            // Output is read to the end before WaitForExit; waiting first could stall if the child
            // filled the output pipe.
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();

            // On this path the warning is the only result: nothing is logged as loaded, and the
            // map drag is never attached.
            Assert.Contains("[Warning:地图长椅传送] 地图长椅传送 disabled: 长椅传送（椅子传送） already provides the map layer.", output);
            Assert.DoesNotContain("loaded.", output);
            Assert.DoesNotContain("Map mouse drag", output);
        }

        [Fact]
        public void BenchTable_FirstStartWritesConfig_AndAnEditKeepingTheHeaderIsUsed()
        {
            // The first start writes the embedded table out as the config file.
            Session first = new Session();
            Assert.Equal(Session.EditedTable(table => { }), JObject.Parse(File.ReadAllText(first.ConfigFile)).ToString());

            // The header is kept and only a Lake_09 row is added, so the second start uses this
            // file instead of replacing it.
            File.WriteAllText(first.ConfigFile, Session.EditedTable(table =>
                ((JArray)table["Benches"]).Add(new JObject { ["Scene"] = "Lake_09", ["Marker"] = "RestBench", ["DisplayName"] = "Lake Shore" })));
            Session second = new Session(folder: first.Folder);
            // The pointer is near the Lake_09 pin, which has no table row otherwise and now names
            // Lake Shore.
            second.Run("open", "move 1500 700");

            Assert.Contains("已选中：Lake Shore\n点击传送", second.Drawn);
        }

        [Fact]
        public void MapPanning_ShowsCursorAndHint_DragMovesMap_StickMovesCursor_CloseRestoresCursor()
        {
            Session game = new Session();
            // The cursor starts hidden and locked, so the test can see that opening the map
            // unlocks it while the plugin draws its own cursor texture.
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            // The pin's screen point before the drag, compared after it.
            Vector2 pinBefore = game.World.PinScreenPoint(game.Pin("Town_01"));

            game.Run("open");
            Assert.Contains("Map mouse drag attached to Game_Map.", game.Log);
            Assert.Contains("地图界面：按住左键拖动，点击长椅图钉传送", game.Drawn);
            Assert.Contains("若地图显示黑屏，按一下空格即可恢复", game.Drawn);
            Assert.Contains("MapWarpMapCursor", game.Drawn);
            Assert.Equal((false, CursorLockMode.None), (Cursor.visible, Cursor.lockState));

            // The drag covers 200 by 100 pixels in all. The map ends at local (2, 1), rounded to
            // three decimals, and the pin moves by exactly the pointer's travel.
            game.Run("move 800 500", "down", "move 900 550", "move 1000 600", "up");
            Vector3 map = game.World.Map.transform.localPosition;
            Assert.Equal((2f, 1f), (Mathf.RoundToInt(map.x * 1000) / 1000f, Mathf.RoundToInt(map.y * 1000) / 1000f));
            Vector2 pinAfter = game.World.PinScreenPoint(game.Pin("Town_01"));
            Assert.Equal((200, 100), (Mathf.RoundToInt(pinAfter.x - pinBefore.x), Mathf.RoundToInt(pinAfter.y - pinBefore.y)));

            // The stick moves the cursor from the last pointer spot at (1000, 600) to (1005, 595).
            // The GUI rect flips y against the 1080-pixel screen and shifts by 12, giving (993,
            // 473).
            game.Run("stick 0.5 -0.5");
            Rect cursor = GUI.drawn.Single(drawing => drawing.content == "MapWarpMapCursor").rect;
            Assert.Equal((1005f - 12f, 1080f - 595f - 12f), (cursor.x, cursor.y));

            // After five seconds the hint is gone.
            game.Run("wait 5");
            Assert.DoesNotContain("地图界面：按住左键拖动，点击长椅图钉传送", game.Drawn);
            // The map's object switched off as the inventory closes and on again as it opens.
            game.World.Map.gameObject.SetActive(false);
            // Closing and then reopening with the map object switched off and on again shows the
            // hint once more.
            game.Run("close");
            game.World.Map.gameObject.SetActive(true);
            game.Run("open");
            Assert.Contains("地图界面：按住左键拖动，点击长椅图钉传送", game.Drawn);
            game.Run("close");
            // Closing restores the hidden, locked cursor that was set before opening.
            Assert.Equal((false, CursorLockMode.Locked), (Cursor.visible, Cursor.lockState));
        }

        [Fact]
        public void Hover_RingsTheBenchPin_AndNamesItsBenchOrTheMiss()
        {
            Session game = new Session();

            // The point is five pixels from the Forest Gate pin, which the click test hits at
            // (1100, 450); the selection ring is drawn and the bench is named.
            game.Run("open", "move 1105 455");
            Assert.Contains("MapWarpMapPinSelection", game.Drawn);
            Assert.Contains("已选中：Forest Gate\n点击传送", game.Drawn);

            // This point is near the Lake_09 pin, which has no table row, so the ring appears with
            // the miss text.
            game.Run("move 1495 705");
            Assert.Contains("MapWarpMapPinSelection", game.Drawn);
            Assert.Contains("此图钉未匹配到固定长椅", game.Drawn);

            // A hidden pin is not picked.
            game.Pin("Lake_09").gameObject.SetActive(false);
            // The same spot picks nothing once its pin is inactive.
            game.Run("move 1500 700");
            Assert.DoesNotContain("MapWarpMapPinSelection", game.Drawn);
        }

        [Fact]
        public void ClickOnBenchPin_TravelsToTheVariantChosenByItsFlag()
        {
            Session game = new Session();

            // The flag selects the Forest_02b variant. Pausing first shows that the warp has to
            // unpause the game.
            game.Run("flag forestGateOpened true", "open", "pause");
            // A press and release at one point counts as a click.
            game.Press(1100, 450, 1100, 450);
            Assert.Contains("正在传送到：Forest Gate", game.Drawn);
            game.Run("wait 1");

            Assert.Equal("Forest_02b", SceneManager.GetActiveScene().name);
            // The respawn fields take the resolved variant, with respawn type 1 and zone FOREST.
            Assert.Equal(("Forest_02b", "RestBench Gate", 1, MapZone.FOREST),
                (game.Player.respawnScene, game.Player.respawnMarkerName, game.Player.respawnType, game.Player.mapZone));
            Assert.True(game.World.Hero.cState.nearBench);
            Assert.False(game.Player.isInventoryOpen);
            Assert.False(game.World.Game.IsGamePaused());
            Assert.Contains("Warp lock released after arrival at Forest_02b/RestBench Gate.", game.Log);
        }

        [Fact]
        public void ClickOnBenchPin_SaysWhyNoWarpStarts()
        {
            // The second row is Deep Caves. Its trap marker applies only while cavesFlooded is
            // true, and then the warp is refused.
            Session game = new Session(Session.EditedTable(table =>
            {
                table["Benches"][1]["Condition"] = "cavesFlooded";
                table["Benches"][1]["TrueMarker"] = "TrapBench Flooded";
            }));
            game.Run("open");

            // A pin whose scene has no row reports that scene by name.
            game.Press(1500, 700, 1500, 700);
            Assert.Contains("此长椅图钉未匹配到固定长椅\n场景：Lake_09\n固定长椅表中没有与该地图场景匹配的记录。", game.Drawn);

            game.Run("flag cavesFlooded true");
            game.Press(985, 565, 985, 565);
            Assert.Contains("该长椅不可传送：Deep Caves", game.Drawn);

            game.Run("flag cavesFlooded false");
            // With the flag cleared, the click starts a warp to Deep Caves. A click on Town Square
            // made while that warp is still running fails to start, and the scene two seconds
            // later is still Caves_04.
            game.Press(985, 565, 985, 565);
            game.Run("open");
            game.Press(700, 600, 700, 600);
            Assert.Contains("传送启动失败：Town Square", game.Drawn);
            game.Run("wait 2");
            Assert.Equal("Caves_04", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void Warp_WhenPaused_UnpausesThenTravels()
        {
            Session game = new Session();
            game.Run("pause");
            BenchEntry caves = FixedBenchTable.Instance.Benches.Single(bench => bench.Scene == "Caves_04");

            // Warp is called directly, bypassing the map, and reports that it started.
            Assert.True(WarpService.Warp(caves));
            game.Run("wait 1");

            Assert.False(game.World.Game.IsGamePaused());
            Assert.Equal(("Caves_04", "RestBench"), (SceneManager.GetActiveScene().name, game.Player.respawnMarkerName));
            Assert.Contains("Warp lock released after arrival at Caves_04/RestBench.", game.Log);
            // A second warp to the same bench starts as well, so the lock was released on arrival.
            Assert.True(WarpService.Warp(caves));
            game.Run("wait 1");
        }

        [Fact]
        public void InventoryInput_IgnoresTheLeftButtonOnlyWhileTheMapIsOpen()
        {
            Session game = new Session();
            game.Run("open");

            // With the map open, a drag and a click below it leave the inventory open: the left
            // button is ignored.
            game.Press(800, 500, 1000, 600);
            game.Press(800, 900, 800, 900);
            Assert.True(game.Player.isInventoryOpen);

            // After PaneEnd the map no longer counts as open, and the same click closes the
            // inventory.
            Resources.FindObjectsOfTypeAll<InventoryPane>().Single().PaneEnd();
            game.Press(800, 900, 800, 900);
            Assert.False(game.Player.isInventoryOpen);
        }

        [Fact]
        public void StaleAtBench_IsCleared2Point5SecondsAfterLoad_ButNotAtARealBench()
        {
            Session game = new Session();

            // The flag is still set at 2.4 seconds and gone by 2.6, so the clear lands about 2.5
            // seconds after load and gives input back to the hero.
            game.Run("load Town_01 Lost Marker", "wait 2.4");
            Assert.True(game.Player.atBench);
            game.Run("wait 0.2");
            Assert.False(game.Player.atBench);
            Assert.True(game.World.Hero.acceptingInput);
            Assert.Contains("Cleared stale atBench state", game.Log);

            // Loading at the RestBench marker, a real bench, keeps the flag.
            game.Run("load Town_01 RestBench", "wait 3");
            Assert.True(game.Player.atBench);
        }
    }
}
