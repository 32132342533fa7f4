/*
 * The bench table's rules: migration of a config whose header changed, the row filter, a
 * malformed file, the variant a PlayerData bool picks, and which benches may be warped to.
 */
using System.IO;
using System.Linq;
using MapWarp.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MapWarp.Tests
{
    public class BenchTableTests
    {
        [Fact]
        public void ChangedHeader_KeepsTheOldFileAsBackup_AndUsesTheEmbeddedTable()
        {
            // EditedTable applies the edit to the embedded table and returns the result as JSON
            // text. Changing GameVersion gives a config whose header no longer matches.
            string old = Session.EditedTable(table =>
            {
                table["GameVersion"] = "sample-0";
                table["Benches"][0]["DisplayName"] = "Old Square";
            });

            Session game = new Session(old);

            // Exactly one file matching the backup pattern must exist, and it holds the old text
            // unchanged.
            string backup = Directory.GetFiles(Path.GetDirectoryName(game.ConfigFile), "fixed_benches.json.bak-*").Single();
            Assert.Equal(old, File.ReadAllText(backup));
            // Both sides pass through JObject formatting, so only content is compared: the config
            // was rewritten with the embedded table.
            Assert.Equal(Session.EditedTable(table => { }), JObject.Parse(File.ReadAllText(game.ConfigFile)).ToString());
            // The edited "Old Square" name is not what gets loaded.
            Assert.Equal("Town Square", FixedBenchTable.Instance.Benches[0].DisplayName);
        }

        [Fact]
        public void Load_DropsRowsWithoutSceneOrMarker_AndMakesTypeAtLeastOne()
        {
            // Two added rows each lack Scene or Marker, and two existing Types are set to zero and
            // to below zero.
            new Session(Session.EditedTable(table =>
            {
                JArray rows = (JArray)table["Benches"];
                rows.Add(new JObject { ["Scene"] = "Lake_09", ["DisplayName"] = "No Marker" });
                rows.Add(new JObject { ["Marker"] = "RestBench", ["DisplayName"] = "No Scene" });
                rows[0]["Type"] = 0;
                rows[1]["Type"] = -2;
            }));

            FixedBenchTable loaded = FixedBenchTable.Instance;
            // The two incomplete rows are dropped, which leaves the embedded six.
            Assert.Equal(6, loaded.Count);
            Assert.DoesNotContain(loaded.Benches, bench => bench.DisplayName.StartsWith("No "));
            // Both 0 and -2 end up as 1, and every row ends with Type 1.
            Assert.All(loaded.Benches, bench => Assert.Equal(1, bench.Type));
        }

        [Fact]
        public void MalformedConfig_IsLogged_AndTheStartGoesOn()
        {
            // The JSON is cut off, so loading fails, but the start still logs its load line and
            // attaches the map drag.
            Session game = new Session("{ \"Benches\": [ not json");

            Assert.Contains("Failed to load bench table", game.Log);
            Assert.Contains("地图长椅传送 0.1.2 loaded.", game.Log);
            Assert.Contains("Map mouse drag attached to Game_Map.", game.Log);
        }

        [Fact]
        public void ResolveForPlayer_PicksTheBranchOfTheBool_FallsBackPerField_KeepsUnreadable()
        {
            Session game = new Session();
            FixedBenchTable table = FixedBenchTable.Instance;
            BenchEntry gate = table.Benches.Single(bench => bench.Scene == "Forest_02");
            // Copy gives separate entries, so the edits below leave gate as it is.
            BenchEntry closedMarker = gate.Copy();
            closedMarker.FalseMarker = "RestBench Closed";
            BenchEntry sceneOnly = gate.Copy();
            sceneOnly.TrueMarker = null;

            // With the bool unset and no false-side override, the entry itself comes back rather
            // than a copy.
            Assert.Same(gate, table.ResolveForPlayer(gate));
            BenchEntry closed = table.ResolveForPlayer(closedMarker);
            // Only FalseMarker is overridden, so the base scene is kept.
            Assert.Equal(("Forest_02", "RestBench Closed"), (closed.Scene, closed.Marker));

            game.Player.SetBool("forestGateOpened", true);
            BenchEntry open = table.ResolveForPlayer(gate);
            Assert.Equal(("Forest_02b", "RestBench Gate"), (open.Scene, open.Marker));
            // The resolved entry is a separate object; the base entry keeps its own scene and
            // marker.
            Assert.Equal(("Forest_02", "RestBench"), (gate.Scene, gate.Marker));
            BenchEntry moved = table.ResolveForPlayer(sceneOnly);
            // With TrueMarker null, the marker falls back to the base field while the scene still
            // comes from the true branch.
            Assert.Equal(("Forest_02b", "RestBench"), (moved.Scene, moved.Marker));

            // Without player data the bool can't be read, so the entry is returned unchanged.
            game.World.Game.playerData = null;
            Assert.Same(gate, table.ResolveForPlayer(gate));
        }

        [Fact]
        public void IsWarpAllowed_RejectsTrapBenchesByMarkerNameOrCondition()
        {
            // The table is built directly instead of taken from the loaded instance; these checks
            // depend only on the entry passed in.
            FixedBenchTable table = new FixedBenchTable();

            // A condition that does not name a trap does not block the warp.
            Assert.True(table.IsWarpAllowed(new BenchEntry { Scene = "Town_01", Marker = "RestBench", DisplayName = "Town Square", Condition = "gateOpened" }));
            Assert.False(table.IsWarpAllowed(null));
            // The three rejections are trapbench in the marker, TRAPBENCH in capitals inside the
            // display name, and Trap inside the condition name.
            Assert.False(table.IsWarpAllowed(new BenchEntry { Scene = "Ruins_07", Marker = "Ruins trapbench", DisplayName = "Chapel" }));
            Assert.False(table.IsWarpAllowed(new BenchEntry { Scene = "Ruins_07", Marker = "RestBench", DisplayName = "TRAPBENCH Chapel" }));
            Assert.False(table.IsWarpAllowed(new BenchEntry { Scene = "Ruins_07", Marker = "RestBench", DisplayName = "Chapel", Condition = "chapelTrapSprung" }));
        }
    }
}
