/*
 * The map's rules: which map scenes match a table row, how a pin picks among rows of one scene,
 * the click threshold, the pick radius, and the cursor the map gives back.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MapWarp.Tests
{
    public class MapMouseDragTests
    {
        [Fact]
        public void SceneName_MatchesExactlyOrWithUnderscoreOrDashSuffix_NotABarePrefix()
        {
            Session game = new Session();
            game.Run("bench town_01_b RestBench 300 900", "bench CAVES_04-x RestBench 600 900", "bench Town_01x RestBench 900 900", "open");

            game.Run("move 300 900");
            // The asserts expect town_01_b to match the Town Square row despite its case and
            // underscore suffix, and CAVES_04-x to match Deep Caves through its dash suffix.
            Assert.Contains("已选中：Town Square\n点击传送", game.Drawn);
            game.Run("move 600 900");
            Assert.Contains("已选中：Deep Caves\n点击传送", game.Drawn);
            game.Run("move 900 900");
            // Town_01x starts with Town_01 but has no underscore or dash after it, so no row
            // matches and the map shows its no-match text.
            Assert.Contains("此图钉未匹配到固定长椅", game.Drawn);
        }

        [Fact]
        public void RowsOfOneScene_AreToldApartByPinName_ThenByTheOneMark()
        {
            Session game = new Session();
            // Shore_03 gets two more pins here, one with West and one with East in its name;
            // Shore_03_b is a suffixed scene name.
            game.Run("bench Shore_03 RestBench 300 900 Shore West Bench Pin", "bench Shore_03 RestBench 600 900 East Bench Pin (1)",
                "bench Shore_03_b RestBench 900 900", "open");

            (string x, string y, string bench)[] cases =
            {
                ("500", "350", "Shore East"),
                ("400", "350", "Shore West"),
                ("300", "900", "Shore West"),
                ("600", "900", "Shore East"),
                ("900", "900", "Shore West"),
            };
            foreach ((string x, string y, string bench) in cases)
            {
                // Each move puts the cursor on one pin, so the drawn selection label names the row
                // that pin resolved to.
                game.Run($"move {x} {y}");
                Assert.Contains("已选中：" + bench + "\n点击传送", game.Drawn);
            }
        }

        [Fact]
        public void Press_MovingSixPixelsOrLess_IsAClick_MoreIsADrag()
        {
            Session game = new Session();

            game.Run("open");
            // Pressing on the Caves_04 pin and releasing 6 pixels to the right still counts as a
            // click, so a warp starts.
            game.Press(985, 565, 991, 565);
            Assert.Contains("正在传送到：Deep Caves", game.Drawn);
            // One second of waiting lets the warp's scene load finish.
            game.Run("wait 1");
            Assert.Equal("Caves_04", SceneManager.GetActiveScene().name);

            game.Run("open");
            // A 7-pixel release is a drag, so the log keeps the single click-warp line from the
            // first press.
            game.Press(985, 565, 992, 565);
            Assert.Single(Regex.Matches(game.Log, "Map bench click warp:"));
            // The map's local x, scaled by 100, rounds to 7, matching the 7-pixel drag.
            Assert.Equal(7, Mathf.RoundToInt(game.World.Map.transform.localPosition.x * 100));
        }

        [Fact]
        public void Pick_TakesAPinCloserThan34Pixels()
        {
            Session game = new Session();

            // The Caves_04 pin sits at 985, so x 1019 is 34 pixels away and selects nothing.
            game.Run("open", "move 1019 565");
            Assert.DoesNotContain("MapWarpMapPinSelection", game.Drawn);
            // At x 1018 the distance is 33, under the limit, so the pin is selected.
            game.Run("move 1018 565");
            Assert.Contains("已选中：Deep Caves\n点击传送", game.Drawn);
        }

        [Fact]
        public void Close_UnderThePauseMenu_ShowsTheCursor()
        {
            Session game = new Session();
            // Hiding and locking the cursor first shows that closing, not opening, is what frees
            // it.
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;

            game.Run("open", "pause", "close");

            Assert.Equal((true, CursorLockMode.None), (Cursor.visible, Cursor.lockState));
        }

        [Fact]
        public void InputGuards_SkipTheInventoryOnlyWhileTheOpenMapUsesTheLeftButton()
        {
            Session game = new Session();
            game.Run("move 800 900");

            foreach (System.Type guard in new[] { typeof(MapInventoryInputGuard), typeof(MapInventoryCancelGuard) })
            {
                // Each guard's static non-public Prefix is invoked with no arguments; true lets
                // the inventory handle the input and false skips it.
                bool Runs() => (bool)guard.GetMethod("Prefix", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
                Input.SetMouseButton(true);
                // The map is still closed, so a held button does not stop the inventory.
                Assert.True(Runs());
                game.Run("up", "open");
                Assert.True(Runs());
                Input.SetMouseButton(true);
                // Once the button goes down over the open map, Prefix keeps returning false
                // through the next frame and on release.
                Assert.False(Runs());
                Engine.Frame();
                Assert.False(Runs());
                Input.SetMouseButton(false);
                Assert.False(Runs());
                // Closing the map leaves the second guard to start from a closed map.
                game.Run("close");
            }
        }
    }
}
