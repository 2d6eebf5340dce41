using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ValheimNavigator.Tests
{
    // What the plug-in draws on the large map and the minimap, each layer in the host with its setting
    // on (from the config file under the data folder), read back through `show`.
    public class LayerTests
    {
        internal const string AllKinds = "[13 - Layer kinds]\nBosses - Eikthyr = true\nBosses - The Elder = true\n"
            + "Camps - Abandoned house = true\nCaves - Troll Cave = true\nDungeons - Burial Chambers = true\n"
            + "Materials - Shipwreck = true\nOther - Old Mill1 = true\nRuins - Charred ruin = true\n"
            + "Runestones - Runestone (Meadows) = true\nSettlements - Fuling village = true\n"
            + "Spawn - Sacrificial stones = true\nSpawners - Greydwarf nest camp = true\nTraders - Haldor = true\n";

        // A fresh data folder with the map mode chosen (so no question covers the map) and the lines
        // given; the settings version is current, so the view set here stays.
        internal static string Data(string config = "", int mapMode = 2) =>
            HostProcess.NewData("[10 - Debug]\nSettingsVersion = 3\n[02 - Map mode]\nMapMode = " + mapMode + "\n" + config);

        private static float Raised(string output) => FineHeight(output, "-440, 10") - FineHeight(output, "-440, 20");

        // The detailed map's height at the point in the output's last show of it.
        private static float FineHeight(string output, string point)
        {
            MatchCollection found = Regex.Matches(output, "detailed map at " + point + ": height (-?[0-9.]+)");
            return found.Count == 0 ? float.NaN : float.Parse(found[^1].Groups[1].Value, CultureInfo.InvariantCulture);
        }

        // The colours under the pointer in the terrain view's picture (built on a background thread), in
        // the order shown.
        private static string[] Drawn(string shown) =>
            Regex.Matches(shown, @"ValheimNavigator_Detail/Picture: \d+x\d+, under the pointer (\d+ \d+ \d+ \d+)").Select(m => m.Groups[1].Value).ToArray();

        [Fact]
        public void LocationMarkersShowLabelsDonePlacesAndGroupsWhenZoomedOut()
        {
            string output = HostProcess.Run(Data(AllKinds), "navigator nearest eikthyr", "navigator done",
                "map", "point -200 300", "show", "wheel -3", "frames 2", "show");
            Assert.Matches(@"layer map/ValheimNavigator_Markers: \d+ dots, 0 lines, [1-9]\d* icons", output);
            Assert.Matches(@"ValheimNavigator_Markers/Count\d+: Haldor", output);
            Assert.Contains("text ValheimNavigator_Tip/Text: Eikthyr (done) | 467 m NE", output);
            // Zoomed out, two places close together on the Black Forest island share a count circle.
            Assert.Contains("text ValheimNavigator_Markers/Count0: 2", output);
        }

        // Go here and, on the current destination, Route are RouteTests' part. The saved Home pin lies
        // on the Sacrificial stones: the game gets that click, no menu opens.
        [Fact]
        public void MarkerMenuOpensOnASingleMarkerAndASavedPinTakesItsClick()
        {
            string[] b = Screen.Blocks(HostProcess.Run(Data(AllKinds), "map", "point -200 300", "click", "show", Screen.Step,
                "press Close", "point -500 0", "click", "show"));
            Assert.Contains("text ValheimNavigator_MarkerMenu/Text: Eikthyr | 467 m NE", b[0]);
            Assert.Contains("text Go/Text: Go here", b[0]);
            Assert.Contains("text Find/Text: Open in Find", b[0]);
            Assert.Contains("text ValheimNavigator_Tip/Text: Sacrificial stones", b[1]);
            Assert.DoesNotContain("ValheimNavigator_MarkerMenu", b[1]);
            // The game's own click checks the pin.
            Assert.Contains("pin Home at -500, 0, saved, checked", b[1]);
        }

        [Fact]
        public void PortalsGetDotsLinksAndTips()
        {
            string output = HostProcess.Run(Data("[06 - Portals]\nLines = true\n"), "map", "point -540 30", "show");
            Assert.Matches(@"layer map/ValheimNavigator_Markers: \d+ dots, [1-9]\d* lines", output);
            Assert.Contains("text ValheimNavigator_Tip/Text: Portal home", output);
        }

        [Fact]
        public void KnownObjectsGetMarkersWithTheirTips()
        {
            string output = HostProcess.Run(Data("[05 - Known world]\nOre = true\nChests = true\nContents = true\nTamed = true\n"),
                "map", "wait 2", "point 720 330", "show", "point -450 45", "show", "point -490 15", "show", "point 880 380", "show");
            Assert.Contains("text ValheimNavigator_Tip/Text: Tin deposit", output);
            Assert.Contains("text ValheimNavigator_Tip/Text: Boar (Snout)", output);
            Assert.Contains("text ValheimNavigator_Tip/Text: Chest | Wood x20, Stone x12, Resin x5", output);
            Assert.Contains("text ValheimNavigator_Tip/Text: Tombstone (Ragnar)", output);
        }

        [Fact]
        public void TheCursorReadoutTellsWaterGroundFogAndTheWorldsEdge()
        {
            string output = HostProcess.Run(Data(), "map",
                "point -1130 0", "wait 0.3", "show", "point 900 500", "wait 0.3", "show", "point -480 -10", "wait 0.3", "show",
                "wheel -10", "point 11000 0", "wait 0.3", "show");
            Assert.Contains("text ValheimNavigator_Cursor/Readout: x -1130, z 0    Water depth 7.0 m", output);
            Assert.Contains("text ValheimNavigator_Cursor/Readout: x 900, z 500    Unexplored", output);
            Assert.Contains("text ValheimNavigator_Cursor/Readout: x -480, z -10    Ground 39.2 m above sea", output);
            Assert.Contains("text ValheimNavigator_Cursor/Readout: x 11000, z 0    Outside the world", output);
        }

        // View 1 paints the game's biome colour over explored land only, unless unexplored terrain is
        // shown, which also lays the unexplored shade over it; the picture is kept in the cache.
        [Theory]
        [InlineData(false, "0 0 0 0")]
        [InlineData(true, "92 104 56 235")]
        public void TheBiomeViewCoversExploredLandOrAllWithTheUnexploredShade(bool showUnexplored, string unexplored)
        {
            using var host = new HostProcess(Data("[03 - Map view]\nView = 1\n[02 - Map mode]\nShowUnexplored = " + (showUnexplored ? "true" : "false") + "\n"));
            host.Send("map");
            host.LookUntil(s => Drawn(s).SequenceEqual(new[] { "146 167 92 235", unexplored })
                && s.Contains("image map/ValheimNavigator_Shade: 512x512, under the pointer 255 255 255 255") == showUnexplored,
                60f, "point -400 0", "show", "point 900 500", "show");
            host.Send("minimap");
            host.LookUntil("image ValheimNavigator_MiniDetail/Picture: ");
            host.Quit();
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(host.Data, "temp", "ValheimNavigator"), "terrain_*_512.bin"));
        }

        // outpost.world's Mistlands islet is explored by others only: with ExplorerShared the view is
        // drawn there under the shared shade, without it the land stays hidden.
        [Theory]
        [InlineData(true, "78 76 88 235")]
        [InlineData(false, "0 0 0 0")]
        public void LandExploredByOthersIsDrawnUnderTheSharedShade(bool shared, string drawn)
        {
            string data = Data("[02 - Map mode]\nExplorerShared = " + (shared ? "true" : "false") + "\n[03 - Map view]\nView = 1\n");
            using var host = new HostProcess(data, HostProcess.World("outpost"));
            host.Send("map");
            // The picture is built once the player's own land (explored around 0, 0) shows in it.
            string shown = host.LookUntil(s => Drawn(s).Length == 2 && Drawn(s)[0] != "0 0 0 0", 60f, "point 0 0", "show", "point 800 80", "show");
            Assert.Equal(drawn, Drawn(shown)[1]);
            Assert.Equal(shared, shown.Contains("image map/ValheimNavigator_SharedShade: 512x512, under the pointer 255 255 255 255"));
        }

        // outpost.world's Mistlands islet has a demister at 800, 0: the mist covers the islet (its red
        // above 120) but not the ground around the demister (below 110).
        [Fact]
        public void MistCoversTheMistlandsButNotAroundADemister()
        {
            using var host = new HostProcess(Data("[03 - Map view]\nView = 3\nMist = true\n"), HostProcess.World("outpost"));
            host.Send("map");
            host.LookUntil(s => Drawn(s).Select(c => int.Parse(c.Split(' ')[0])).ToArray() is [< 110, > 120], 60f, "point 800 0", "show", "point 800 80", "show");
        }

        // two_isles.world's hot sea south of the Ashlands islet and its lava patch at 384, -1296: the heat
        // tints both over the biome view; the lava edge draws the lava in full where it burns, without it
        // the game's softer lava look; with the heat off both show the plain biome colours.
        [Theory]
        [InlineData(true, true, "57 75 104 237", "175 59 28 247")]
        [InlineData(true, false, "57 75 104 237", "151 47 30 241")]
        [InlineData(false, true, "36 74 98 235", "123 33 33 235")]
        public void AshlandsHeatTintsTheHotSeaAndTheLavaWithItsEdge(bool heat, bool edge, string sea, string lava)
        {
            using var host = new HostProcess(Data("ShowUnexplored = true\n[03 - Map view]\nView = 1\nAshlandsHeat = " + (heat ? "true" : "false")
                + "\nLavaEdge = " + (edge ? "true" : "false") + "\n"));
            host.Send("move 350 -1250", "map");
            host.LookUntil(s => Drawn(s).SequenceEqual(new[] { sea, lava }), 60f, "point 350 -1400", "show", "point 360 -1296", "show");
        }

        // The detailed map's data near the edits of two_isles.world: 2 m raised at -440, 10 and paved
        // at -445, -15, once the zone's ground is recorded. The recorded ground is saved when the world
        // is left and read at the next start, so the zone shows its raised ground while it is far away
        // and not loaded.
        [Fact]
        public void TheDetailedMapCarriesTheTerrainEditsAndTheRecordedHeightsOutliveARestart()
        {
            string data = Data(), fine = Path.Combine(data, "cache", "ValheimNavigator", "TwoIsles_12345", "fine");
            string[] look = { "point -445 -15", "show", "point -440 10", "show", "point -440 20", "show" };
            using (var first = new HostProcess(data))
            {
                first.Send("map");
                string shown = first.LookUntil(s => s.Contains(", paint 0 0 255 0") && Raised(s) > 1.5f, 60f, look);
                Assert.Matches(@"detailed map at -445, -15: height [0-9.]+, paint 0 0 255 0", shown);
                Assert.InRange(Raised(shown), 1.5f, 2.5f);
                first.Quit();
            }
            Assert.NotEmpty(Directory.GetFiles(fine, "*.tile"));
            Assert.True(File.Exists(Path.Combine(fine, "visited.bin")));
            using var second = new HostProcess(data);
            second.Send("move 800 300", "map");
            Assert.InRange(Raised(second.LookUntil(s => Raised(s) > 1.5f, 30f, look)), 1.5f, 2.5f);
        }

        // outpost.world's location in the middle levels its ground 5 m up. Far from the player the
        // level comes from the location's ground shaping; once the player comes near and the zone's
        // ground is recorded (its paving shows), the recorded ground keeps it.
        [Fact]
        public void APlacedLocationsLevelShowsFarAndNear()
        {
            using var host = new HostProcess(Data(), HostProcess.World("outpost"));
            string[] look = { "point 0 0", "show", "point 40 0", "show", "point 0 6", "show" };
            host.Send("map");
            string shown = host.LookUntil(s => FineHeight(s, "0, 0") - FineHeight(s, "40, 0") > 3.5f, 60f, look);
            float far = FineHeight(shown, "0, 0");
            Assert.DoesNotContain(", paint 0 0 255 0", host.Output);
            host.Send("move 0 -30");
            Assert.Equal(far, FineHeight(host.LookUntil(s => s.Contains(", paint 0 0 255 0"), 60f, look), "0, 0"), 1);
        }

        [Fact]
        public void BuildingsAreDrawnOnBothMaps()
        {
            string output = HostProcess.Run(Data(), "map", "wait 2", "show", "minimap", "wait 2", "show");
            Assert.Equal(2, Regex.Matches(output, "layer ValheimNavigator_Buildings/Fill: 20 vertices").Count);
        }

        // outpost.world's workbench base lies beyond the zones loaded around the player: first known by
        // its prefab's radius, then loaded, and at the next start remembered from the radius files.
        [Fact]
        public void SpawnProtectedAreasAreLearnedLoadedAndRemembered()
        {
            string data = Data("[05 - Known world]\nSpawnSafe = true\n"), world = HostProcess.World("outpost");
            const string Readout = "text ValheimNavigator_Cursor/Readout: x 300, z 10    Ground 20.9 m above sea    Spawn-protected ";
            using (var first = new HostProcess(data, world))
            {
                string output = first.Send("map", "wait 3", "point 300 10", "wait 0.3", "show", "move 290 0", "wait 2", "point 300 10", "wait 0.3", "show").Quit();
                Assert.Contains(Readout + "(prefab radius, not seen loaded yet)", output);
                Assert.Contains(Readout + "(loaded)", output);
                Assert.Matches(@"ValheimNavigator_SpawnAreas/Picture: \d+x\d+, under the pointer \d+ \d+ \d+ [1-9]", output);
            }
            Assert.Contains("piece_workbench=20.00", File.ReadAllText(Path.Combine(data, "config", "ValheimNavigator", "spawn_protection_radius.txt")));
            using var second = new HostProcess(data, world);
            Assert.Contains(Readout + "(remembered)", second.Send("map", "wait 3", "point 300 10", "wait 0.3", "show").Quit());
        }

        // Every layer's setting off: the map shows the game's own picture and nothing of the plug-in's.
        [Fact]
        public void WithTheirSettingsOffNoLayerDraws()
        {
            string data = Data("[03 - Map view]\nView = 0\nContours = false\nAshlandsHeat = false\nCursorReadout = false\nMinimapTerrain = false\nStructures = 0\n"
                + "[05 - Known world]\nTombstones = false\n[07 - Routes]\nMinimapRoute = false\n[09 - Performance]\nDetailedTerrain = false\n");
            string output = HostProcess.Run(data, "map", "wait 2", "point -200 300", "show", "minimap", "wait 1", "show");
            Assert.Contains("map Small", output);
            Assert.DoesNotMatch("ValheimNavigator_(?!Toggle/)|detailed map at", output);
        }
    }
}
