using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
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
        internal static string Data(string config = "", int mapMode = 2)
        {
            string data = HostProcess.NewData();
            Directory.CreateDirectory(Path.Combine(data, "config"));
            File.WriteAllText(Path.Combine(data, "config", "eldero.ValheimNavigator.cfg"),
                "[10 - Debug]\nSettingsVersion = 3\n[02 - Map mode]\nMapMode = " + mapMode + "\n" + config);
            return data;
        }

        // Sends the lines (by default `wait 1` and `show`) again and again, each time after their
        // shows are printed, until the output holds what the background work brings.
        internal static void ShowUntil(HostProcess host, Func<string, bool> done, float seconds = 60f, params string[] lines)
        {
            if (lines.Length == 0) lines = new[] { "wait 1", "show" };
            var clock = Stopwatch.StartNew();
            while (!done(host.Output) && clock.Elapsed.TotalSeconds < seconds)
            {
                int shown = Regex.Matches(host.Output, "\nplayer at ").Count + lines.Count(l => l == "show");
                host.Send(lines);
                while (Regex.Matches(host.Output, "\nplayer at ").Count < shown && clock.Elapsed.TotalSeconds < seconds) Thread.Sleep(50);
            }
        }

        private static float Raised(string output) => FineHeight(output, "-440, 10") - FineHeight(output, "-440, 20");

        // The detailed map's height at the point in the output's last show of it.
        internal static float FineHeight(string output, string point)
        {
            MatchCollection found = Regex.Matches(output, "detailed map at " + point + ": height (-?[0-9.]+)");
            return found.Count == 0 ? float.NaN : float.Parse(found[^1].Groups[1].Value, CultureInfo.InvariantCulture);
        }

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

        [Fact]
        public void MarkerMenuOpensOnASingleMarkerAndASavedPinTakesItsClick()
        {
            using var host = new HostProcess(Data(AllKinds));
            host.Send("map", "point -200 300", "click", "show");
            host.Expect("text ValheimNavigator_MarkerMenu/Text: Eikthyr | 467 m NE");
            Assert.Contains("text Find/Text: Open in Find", host.Expect("text Go/Text: Go here"));
            // Going there leaves a pin of the plug-in's own on the place, which does not take the click.
            host.Send("press Go here", "wait 2", "point -200 300", "click", "show");
            host.Expect("text ValheimNavigator_MarkerMenu/Text: Current destination | Eikthyr | 467 m NE");
            host.Expect("text Go/Text: Route");
            // The saved Home pin lies on the Sacrificial stones: the game gets that click, no menu opens.
            int before = host.Output.Length;
            host.Send("press Close", "point -500 0", "click", "show");
            host.Expect("text ValheimNavigator_Tip/Text: Sacrificial stones");
            Assert.DoesNotContain("ValheimNavigator_MarkerMenu", host.Quit().Substring(before));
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
        public void TheRouteIsDrawnWithNumberedPortalRingsAndOnTheMinimap()
        {
            using var host = new HostProcess(Data(AllKinds));
            host.Send("map", "wheel -1", "point 900 500", "click", "press Go here");
            // The way to the Troll Cave on the other island goes through the portal pair "home".
            ShowUntil(host, o => Regex.IsMatch(o, @"ValheimNavigator_Markers/Count\d+: 1\. home"));
            Assert.Matches(@"ValheimNavigator_Markers/Count\d+: 1\. home", host.Output);
            host.Send("minimap", "wait 1", "show");
            host.Expect("layer map/ValheimNavigator_MiniRoute: ");
        }

        [Fact]
        public void TheCursorReadoutTellsWaterGroundFogSpawnProtectionAndTheWorldsEdge()
        {
            string output = HostProcess.Run(Data("[05 - Known world]\nSpawnSafe = true\n"), "map",
                "point -1130 0", "wait 0.3", "show", "point 900 500", "wait 0.3", "show", "point -480 -10", "wait 0.3", "show",
                "wheel -10", "point 11000 0", "wait 0.3", "show");
            Assert.Contains("text ValheimNavigator_Cursor/Readout: x -1130, z 0    Water depth 7.0 m", output);
            Assert.Contains("text ValheimNavigator_Cursor/Readout: x 900, z 500    Unexplored", output);
            Assert.Contains("text ValheimNavigator_Cursor/Readout: x -480, z -10    Ground 39.2 m above sea    Spawn-protected (loaded)", output);
            Assert.Contains("text ValheimNavigator_Cursor/Readout: x 11000, z 0    Outside the world", output);
        }

        // View 1 paints the game's biome colour over explored land only, unless unexplored terrain is
        // shown, which also lays the unexplored shade over it; the picture is kept in the cache.
        [Theory]
        [InlineData(false, "0 0 0 0")]
        [InlineData(true, "92 104 56 235")]
        public void TheBiomeViewCoversExploredLandOrAllWithTheUnexploredShade(bool showUnexplored, string unexplored)
        {
            string data = Data("[03 - Map view]\nView = 1\n[02 - Map mode]\nShowUnexplored = " + (showUnexplored ? "true" : "false") + "\n");
            string output = HostProcess.Run(data, "map", "wait 3", "point -400 0", "show", "point 900 500", "show", "minimap", "wait 2", "show");
            Assert.Contains("image ValheimNavigator_Detail/Picture: 1037x579, under the pointer 146 167 92 235", output);
            Assert.Contains("image ValheimNavigator_Detail/Picture: 1037x579, under the pointer " + unexplored, output);
            Assert.Equal(showUnexplored, output.Contains("image map/ValheimNavigator_Shade: 512x512, under the pointer 255 255 255 255"));
            Assert.Contains("image ValheimNavigator_MiniDetail/Picture: ", output);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "temp", "ValheimNavigator"), "terrain_*_512.bin"));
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
            string output = host.Send("map", "wait 3", "point 800 80", "show").Quit();
            Assert.Contains("image ValheimNavigator_Detail/Picture: 1037x579, under the pointer " + drawn, output);
            Assert.Equal(shared, output.Contains("image map/ValheimNavigator_SharedShade: 512x512, under the pointer 255 255 255 255"));
        }

        // outpost.world's Mistlands islet has a demister at 800, 0.
        [Fact]
        public void MistCoversTheMistlandsButNotAroundADemister()
        {
            using var host = new HostProcess(Data("[03 - Map view]\nView = 3\nMist = true\n"), HostProcess.World("outpost"));
            string output = host.Send("map", "wait 3", "point 800 0", "show", "point 800 80", "show").Quit();
            MatchCollection under = Regex.Matches(output, @"ValheimNavigator_Detail/Picture: \d+x\d+, under the pointer (\d+) ");
            Assert.Equal(2, under.Count);
            Assert.True(int.Parse(under[0].Groups[1].Value) < 110 && int.Parse(under[1].Groups[1].Value) > 120, output);
        }

        // The detailed map's data near the edits of two_isles.world: 2 m raised at -440, 10 and paved
        // at -445, -15, once the zone's ground is recorded.
        [Fact]
        public void TheDetailedMapCarriesTheTerrainEditsHeightsAndPaint()
        {
            using var host = new HostProcess(Data());
            host.Send("map", "point -445 -15", "show");
            ShowUntil(host, o => o.Contains(", paint 0 0 255 0"));
            host.Send("point -440 10", "show", "point -440 20", "show");
            host.Expect("detailed map at -440, 20: ");
            string output = host.Quit();
            Assert.Matches(@"detailed map at -445, -15: height [0-9.]+, paint 0 0 255 0", output);
            Assert.InRange(Raised(output), 1.5f, 2.5f);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(host.Data, "cache", "ValheimNavigator", "TwoIsles_12345", "fine"), "*.tile"));
        }

        // The recorded ground of the edited zone is saved when the world is left and read at the next
        // start, so the zone shows its raised ground while it is far away and not loaded.
        [Fact]
        public void RecordedHeightsOutliveARestart()
        {
            string data = Data();
            using (var first = new HostProcess(data))
            {
                first.Send("map");
                ShowUntil(first, o => Raised(o) > 1.5f, 60f, "wait 1", "point -440 10", "show", "point -440 20", "show");
                first.Quit();
            }
            Assert.True(File.Exists(Path.Combine(data, "cache", "ValheimNavigator", "TwoIsles_12345", "fine", "visited.bin")));
            using var second = new HostProcess(data);
            second.Send("move 800 300", "map");
            ShowUntil(second, o => Raised(o) > 1.5f, 30f, "wait 1", "point -440 10", "show", "point -440 20", "show");
            Assert.InRange(Raised(second.Quit()), 1.5f, 2.5f);
        }

        // outpost.world's location in the middle levels its ground 5 m up. Far from the player the
        // level comes from the location's ground shaping; once the player comes near and the zone's
        // ground is recorded (its paving shows), the recorded ground keeps it.
        [Fact]
        public void APlacedLocationsLevelShowsFarAndNear()
        {
            using var host = new HostProcess(Data(), HostProcess.World("outpost"));
            string[] look = { "wait 1", "point 0 0", "show", "point 40 0", "show", "point 0 6", "show" };
            host.Send("map");
            ShowUntil(host, o => FineHeight(o, "0, 0") - FineHeight(o, "40, 0") > 3.5f, 60f, look);
            float far = FineHeight(host.Output, "0, 0");
            Assert.True(far - FineHeight(host.Output, "40, 0") > 3.5f, host.Output);
            Assert.DoesNotContain(", paint 0 0 255 0", host.Output);
            host.Send("move 0 -30");
            ShowUntil(host, o => o.Contains(", paint 0 0 255 0"), 60f, look);
            Assert.Equal(far, FineHeight(host.Quit(), "0, 0"), 1);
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
