using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace ValheimNavigator.Tests
{
    // The rules the panel's tabs rest on: what Find matches and in which order, the layer switches,
    // and how the known-world scan files the world's objects.
    public class PanelRulesTests
    {
        // The texts of Find's rows in a block of output.
        private static string[] Rows(string block) =>
            block.Split('\n').Where(l => l.StartsWith("text Kind")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();

        // Every word must be in the tag or in the word "portal"; nearest first, at most the limit.
        [Theory]
        [InlineData("PORT home", 9, "home@10, home@40")]
        [InlineData("", 2, "home@10, farm@20")]
        [InlineData("home farm", 9, "")]
        public void FindMatchesPortalsByEveryWordNearestFirst(string query, int limit, string found)
        {
            Portals.List.Clear();
            foreach ((string tag, float x) in new[] { ("home", 40f), ("", 30f), ("farm", -20f), ("home", 10f) })
                Portals.List.Add(new PortalInfo { Tag = tag, X = x, Z = 0f });
            Assert.Equal(found, string.Join(", ", Portals.Match(query, 0f, 0f, limit).Select(p => p.Tag + "@" + System.Math.Abs(p.X))));
        }

        // Saved pins only ("Death" is not saved), nearest first; the word "pin" matches every pin.
        [Fact]
        public void FindListsSavedPinsForTheWordPin()
        {
            string output = HostProcess.Run(HostProcess.NewData("[04 - Markers]\nSearchPins = true\n"), "navigator count",
                "map shift", "press search a place, pin or portal", "type pin", "show");
            Assert.Equal(new[] { "Pin  Home", "Pin  Berries", "Pin  Plains camp" }, Rows(output));
        }

        // A panel built anew for a world loaded again is drawn at the scale it is fitted to.
        [Fact]
        public void APanelBuiltAgainAfterTheWorldIsLoadedAgainIsFitted()
        {
            InProcess.Load();
            for (int load = 0; load < 2; load++)
            {
                StandInGame.Load(HostProcess.World(), false);
                StandIn.Engine.HeldKeys.Add(KeyCode.LeftShift);
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                StandInGame.Frame(0.1f);
                StandInGame.Frame(0.1f);
                StandIn.Engine.HeldKeys.Remove(KeyCode.LeftShift);
                Assert.Equal(Panel.Scale, Minimap.instance.m_largeRoot.transform.Find(Plugin.ModName + "_Panel").localScale.x);
            }
        }

        // A kind switch is written to "13 - Layer kinds" at once; a kind never bound stays off.
        [Fact]
        public void LayerSwitchesWriteOnlyBoundKinds()
        {
            InProcess.Load();
            KindData Kind(string name) => new KindData { Key = "caves|" + name, Category = "caves", Kind = name };
            KindData bound = Kind("Rules cave"), other = Kind("Other rules cave"), unbound = Kind("Unbound rules cave");
            Settings.BindKinds(new[] { bound, other });
            Settings.SetKinds(new[] { bound, unbound }, true);
            Assert.Equal((true, false, false), (Settings.KindOn(bound), Settings.KindOn(other), Settings.KindOn(unbound)));
            string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "eldero.ValheimNavigator.cfg"));
            Assert.Contains("Caves - Rules cave = true", config);
            Assert.Contains("Caves - Other rules cave = false", config);
            Assert.DoesNotContain("Unbound rules cave", config);
        }

        // known_objects.world holds one object for each way the scan files an object or leaves it out:
        // a chest without a creator, a mined-out and a picked vein, and a sea rock off the Meadows are
        // left out; the rest are listed nearest first, the spawn area is drawn but not listed.
        [Fact]
        public void TheKnownWorldScanFilesTheWorldsObjects()
        {
            string data = HostProcess.NewData("[05 - Known world]\nBeds = true\nChests = true\nContents = true\nOre = true\n"
                + "SeaHazards = true\nSpawnSafe = true\nTamed = true\nVehicles = true\n[10 - Debug]\nLogCounters = true\n");
            using var host = new HostProcess(data, HostProcess.World("known_objects"));
            host.Send("navigator count", "map shift");
            host.Expect("known world layers ready, 9 objects");
            string shown = host.Look("press PreviousCategory", "show");
            Assert.Contains("text Page0/Page: page 1 of 1", shown);
            Assert.Equal(new[] { "Chest", "Boar (Snout)", "bed (Tester)", "Tombstone (Ragnar)", "Tin deposit",
                "Copper deposit (partly mined)", "Karve", "rock4_coast" }, Rows(shown));
            Assert.Contains("text Page0/Card: Chest | x 10, z 0 | Wood x20, Stone x12", host.Look("press Chest", "show"));
            Assert.Contains("text Page0/Card: rock4_coast | x 0, z -850", host.Look("press rock4_coast", "show"));
        }
    }
}
