using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ValheimNavigator.Tests
{
    // The rules the console verbs rest on, in the test process: the index build and its categories,
    // Search's ranking, the done file's format and the legacy import.
    public class IndexRulesTests
    {
        private static Raw Row(string prefab, float x, float z, bool placed = false, bool unique = false) =>
            new Raw { Prefab = prefab, X = x, Z = z, Placed = placed, Unique = unique, Biome = "BlackForest" };

        private static List<Entry> Index(out List<string> unclassified) => LocationIndex.Build(new[]
        {
            Row("Crypt2", 700, 400), Row("Crypt2", 950, 150), Row("SunkenCrypt2", 10, 10),
            Row("Runestone_BlackForest", 20, 20), Row("StoneTowerRuins05_leet", 30, 30), Row("StoneTowerRuins04", 40, 40),
            Row("Vendor_BlackForest", 650, 150, unique: true), Row("Vendor_BlackForest", 850, 550, unique: true),
            Row("Hildir_camp", 1, 1, unique: true), Row("Hildir_camp", 2, 2, placed: true, unique: true),
            Row("Zeta_hut", 3, 3), Row("OldMill1", 4, 4),
        }, out unclassified);

        private static List<KindData> Kinds() => Index(out _).Select(e => e.Group).Distinct().ToList();

        [Fact]
        public void TheIndexFilesEachPrefabAndKeepsOnlyThePlacedRowOfAUniqueOne()
        {
            List<Entry> entries = Index(out List<string> unclassified);
            Assert.Equal(11, entries.Count);
            Entry crypt = entries.First(e => e.Prefab == "Crypt2");
            Assert.Equal(("dungeons", "Burial Chambers", 2), (crypt.Category, crypt.Kind, crypt.Group.Items.Count));
            Assert.Equal("Sunken Crypt", entries.Single(e => e.Prefab == "SunkenCrypt2").Kind);
            Assert.Equal("Runestone (Black Forest)", entries.Single(e => e.Prefab == "Runestone_BlackForest").Kind);
            // A unique kind placed nowhere: each row is a possible site of as many.
            Assert.All(entries.Where(e => e.Prefab == "Vendor_BlackForest"), e => Assert.Equal((true, 2), (e.Possible, e.Candidates)));
            // A unique kind placed somewhere: only the placed row stays, and it is no possible site.
            Entry hildir = Assert.Single(entries, e => e.Prefab == "Hildir_camp");
            Assert.Equal((true, false, 0), (hildir.Placed, hildir.Possible, hildir.Candidates));
            Assert.Equal(new[] { "OldMill1", "Zeta_hut" }, unclassified);
            Assert.Equal(("other", "Zeta hut"), (entries.Single(e => e.Prefab == "Zeta_hut").Category, entries.Single(e => e.Prefab == "Zeta_hut").Kind));
        }

        [Theory]
        // Every word must be in the kind's words (name, category, title, prefabs, biomes).
        [InlineData("chambers BLACK", "Burial Chambers")]
        // The one kind of that exact name wins over a longer name that holds the same words.
        [InlineData("stone tower ruin", "Stone tower ruin")]
        // An exact prefab wins too ("crypt2" is also in "sunkencrypt2").
        [InlineData("crypt2", "Burial Chambers")]
        // No words: every kind, in the categories' order, then by name.
        [InlineData("", "Haldor, Hildir, Burial Chambers, Sunken Crypt, Runestone (Black Forest), Stone tower ruin (rare), Stone tower ruin, Old Mill1, Zeta hut")]
        public void SearchMatchesEveryWordAndRanksTheMatches(string query, string kinds)
        {
            Assert.Equal(kinds, string.Join(", ", Search.Match(Kinds(), query).Select(k => k.Kind)));
        }

        [Theory]
        [InlineData("TwoIsles", 4242424242L, "world_00000000FCDE41B2.done.txt")]
        [InlineData("a/b", 0L, "a_b.done.txt")]
        [InlineData("  ", 0L, "world.done.txt")]
        public void TheDoneFileIsNamedByTheWorldsUidElseItsName(string world, long uid, string file)
        {
            Assert.Equal(Path.Combine("f", file), DoneStore.FileFor("f", world, uid));
        }

        [Fact]
        public void TheDoneFileHoldsOneTabSeparatedLinePerPlaceAndSkipsTornLines()
        {
            string path = Path.Combine(HostProcess.NewData(), "done.txt");
            File.WriteAllText(path, "# a header\nCrypt2\t950\nCrypt2\t1\t2Crypt2\t3\t4\nCrypt2\t7.5\t4\nWoodHouse1\t-700\t200\n");
            var store = new DoneStore(path);
            Assert.Equal(1, store.Count);
            List<Entry> crypts = Index(out _).Where(e => e.Prefab == "Crypt2").ToList();
            crypts[1].X = 949.6f;
            crypts[1].Z = 150.4f;
            Assert.True(store.Mark(crypts[1]));
            Assert.True(store.Mark(crypts[0]));
            Assert.False(store.Mark(crypts[0]));
            Assert.Equal("# ValheimNavigator done list, one location per line: prefab, x, z\n"
                + "Crypt2\t700\t400\nCrypt2\t950\t150\nWoodHouse1\t-700\t200\n", File.ReadAllText(path));
            Assert.Equal(3, new DoneStore(path).Count);
            Assert.Equal(2, store.Reset(crypts.Concat(crypts)));
            Assert.False(store.Unmark(crypts[0]));
            Assert.Equal(1, new DoneStore(path).Count);
        }

        [Fact]
        public void LegacyImportTakesOnlyNewMarksOfCurrentPlacesAndBacksUpFirst()
        {
            string folder = HostProcess.NewData();
            string path = Path.Combine(folder, "world_1.done.txt");
            string legacy = Path.Combine(folder, "TwoIsles.done.txt");
            List<Entry> entries = Index(out _);
            var store = new DoneStore(path);
            Assert.Equal(0, store.ImportLegacy(legacy, entries));
            store.Mark(entries[0]);
            File.WriteAllText(legacy, "# old\nCrypt2\t700\t400\nCrypt2\t950\t150\nGone1\t1\t2\n");
            Assert.Equal(1, store.ImportLegacy(legacy, entries));
            Assert.True(store.Contains(entries[1]));
            string backup = Assert.Single(Directory.GetFiles(folder, "world_1.done.txt.bak_*"));
            Assert.DoesNotContain("950", File.ReadAllText(backup));
            // Nothing new the second time, so no second backup.
            Assert.Equal(0, store.ImportLegacy(legacy, entries));
            Assert.Single(Directory.GetFiles(folder, "world_1.done.txt.bak_*"));
            Assert.Equal(0, store.ImportLegacy(path, entries));
        }
    }
}
