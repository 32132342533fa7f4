/*
 * The warp's rules: one warp at a time, with a lock that expires, and a failed save that puts the
 * respawn back and reloads nothing.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GlobalEnums;
using MapWarp.Data;
using MapWarp.Warping;
using UnityEngine.SceneManagement;
using Xunit;

namespace MapWarp.Tests
{
    public class WarpServiceTests
    {
        /// <summary>
        /// Single throws unless the table holds exactly one Caves_04 row.
        /// </summary>
        private static BenchEntry Caves => FixedBenchTable.Instance.Benches.Single(bench => bench.Scene == "Caves_04");

        [Fact]
        public void WarpInFlight_RefusesAnother_UntilItsLockExpires()
        {
            new Session();
            // This first warp takes the lock and is never allowed to finish.
            Assert.True(WarpService.Warp(Caves));

            // The game quits before the arrival could release the lock.
            Session restarted = new Session();
            // The lock is static state, so a restarted session still sees the earlier warp in
            // flight.
            Assert.False(WarpService.Warp(Caves));
            Assert.Contains("Warp ignored: another warp is still in flight.", restarted.Log);

            // After 12 seconds the lock has expired and a new warp is accepted; the following
            // second lets that warp run through its load.
            restarted.Run("wait 12");
            Assert.True(WarpService.Warp(Caves));
            restarted.Run("wait 1");
        }

        [Fact]
        public void FailedSave_RestoresEveryRespawnField_AndLoadsNothing()
        {
            Session game = new Session();
            PlayerData player = game.Player;
            (player.tempRespawnScene, player.tempRespawnMarker, player.tempRespawnType, player.mapZone) = ("Town_01", "Door", 2, MapZone.TOWN);
            var before = (player.atBench, player.respawnScene, player.respawnMarkerName, player.respawnType, player.mapZone,
                player.tempRespawnScene, player.tempRespawnMarker, player.tempRespawnType);
            string save = Path.Combine(game.Folder, "saves", "user1.json");
            File.Delete(save);
            // A directory now occupies the save file's path, so writing the save fails and
            // SaveGame returns false.
            Directory.CreateDirectory(save);

            WarpService.Warp(Caves);
            game.Run("wait 1");

            Assert.Equal(before, (player.atBench, player.respawnScene, player.respawnMarkerName, player.respawnType, player.mapZone,
                player.tempRespawnScene, player.tempRespawnMarker, player.tempRespawnType));
            Assert.Contains("Warp failed: SaveGame returned false; respawn restored.", game.Log);
            // Exactly one profile load appears in the log, so the failed warp added no load of its
            // own.
            Assert.Single(Regex.Matches(game.Log, "Loading profile"));
            Assert.Equal("Town_01", SceneManager.GetActiveScene().name);
        }
    }
}
