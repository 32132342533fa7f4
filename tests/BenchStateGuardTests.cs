/*
 * The at-bench guard's rules: its check waits while the game is paused or the inventory is open,
 * and a bench near the hero keeps the flag.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MapWarp.Tests
{
    public class BenchStateGuardTests
    {
        [Fact]
        public void Check_WaitsWhilePausedOrInventoryOpen()
        {
            Session game = new Session();

            // The second pause command is taken as resuming: the flag survives three paused
            // seconds, yet is gone 0.6 seconds after play resumes, so the guard's check is held
            // back rather than skipped.
            game.Run("load Town_01 Lost Marker", "pause", "wait 3");
            Assert.True(game.Player.atBench);
            game.Run("pause", "wait 0.6");
            Assert.False(game.Player.atBench);

            // The same pattern with the inventory: while it is open the check waits, and closing
            // it lets the check run.
            game.Run("load Town_01 Lost Marker", "open", "wait 3");
            Assert.True(game.Player.atBench);
            game.Run("close", "wait 0.6");
            Assert.False(game.Player.atBench);
        }

        [Fact]
        public void Check_KeepsTheFlagWithinThreeAndAHalfUnitsOfABench_OrWhenTheHeroIsNearOne()
        {
            Session game = new Session();
            // This is looked up before any load, so the test relies on there being exactly one
            // active bench, and on that bench staying in the same place across the three reloads.
            Transform bench = Resources.FindObjectsOfTypeAll<RestBench>().Single(found => found.gameObject.activeInHierarchy).transform;

            game.Run("load Town_01 Lost Marker");
            // 3.4 units lies inside the 3.5-unit radius; the 3.6 case further down lies just
            // outside it.
            game.World.Hero.transform.position = bench.position + new Vector3(3.4f, 0f, 0f);
            game.Run("wait 3");
            Assert.True(game.Player.atBench);

            game.Run("load Town_01 Lost Marker");
            // nearBench alone keeps the flag, wherever the load left the hero.
            game.World.Hero.cState.nearBench = true;
            game.Run("wait 3");
            Assert.True(game.Player.atBench);

            game.Run("load Town_01 Lost Marker");
            game.World.Hero.transform.position = bench.position + new Vector3(3.6f, 0f, 0f);
            game.Run("wait 3");
            Assert.False(game.Player.atBench);
        }
    }
}
