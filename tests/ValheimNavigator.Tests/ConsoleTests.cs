/*
 * Each test starts the host in a process of its own through HostProcess (on two_isles.world unless
 * another world is given), types `navigator` command lines into its console as a player would, and
 * checks the text it printed after quitting. A null data folder gives each run a fresh, empty one.
 * Tests that need saved marks or settings build a data folder first, sometimes writing old files
 * into it, and read the done or config file back afterwards. The same folder can be passed to a
 * second run to see what survives a restart.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ValheimNavigator.Tests
{
    // The console command `navigator`, typed into the host's console as a player types it into the game's.
    public class ConsoleTests
    {
        /// <summary>
        /// The usage line that a blank `nearest` prints.
        /// </summary>
        internal const string Usage = "navigator count | types [text] | nearest <type> | done | undo | reset <type> | sync | importlegacy";

        /// <summary>
        /// HostProcess collects output with StringBuilder.AppendLine, which ends lines with
        /// Environment.NewLine (\r\n on Windows), so the carriage returns are dropped before
        /// splitting on '\n' or matching expected text that holds '\n'.
        /// </summary>
        private static string Lines(string output) => output.Replace("\r", "");

        [Fact]
        public void CountGivesTheIndexItsTimesAndCategories()
        {
            string output = HostProcess.Run(null, "navigator count");
            Assert.Contains("Navigator: 16 locations, 2 placed, 13 kinds, indexed in ", output);
            // The command built the index itself; its time is counted all the same.
            Assert.DoesNotContain("indexed in 0.0 ms", output);
            Assert.Contains("   Dungeons 2", output);
            Assert.Contains("   no category yet for OldMill1", output);
        }

        [Fact]
        public void TypesListsEveryKindWithItsDoneCountOrSaysNothingMatches()
        {
            string output = HostProcess.Run(null, "navigator types", "navigator types zzz");
            // Only the lines for kinds end in " done", so counting them gives the number of kinds.
            // Spawn comes first and Other last (kinds[12]), which checks the order as well as the
            // count.
            string[] kinds = Lines(output).Split('\n').Where(l => l.EndsWith(" done")).ToArray();
            Assert.Equal(13, kinds.Length);
            Assert.Equal("   Spawn: Sacrificial stones, 0 of 1 done", kinds[0]);
            Assert.Contains("   Dungeons: Burial Chambers, 0 of 2 done", kinds);
            Assert.Equal("   Other: Old Mill1, 0 of 1 done", kinds[12]);
            Assert.Contains("Navigator: no type matches 'zzz'.", output);
        }

        // many_kinds.world has 42 kinds, 12 of them without a category.
        [Fact]
        public void TypesAndCountStopAtTheirLimits()
        {
            // A HostProcess is built by hand here because Run always uses the default world; Send
            // returns the host, so Quit can follow it directly.
            using var host = new HostProcess(null, HostProcess.World("many_kinds"));
            string output = Lines(host.Send("navigator types", "navigator count").Quit());
            // The 42 kinds list only 40, and the "2 more" line stands for the rest.
            Assert.Equal(40, output.Split('\n').Count(l => l.EndsWith(" done")));
            Assert.Contains("   2 more, add words to narrow it down", output);
            // The list of kinds without a category names ten and counts the other two.
            Assert.Contains("   no category yet for Mill01, Mill02, Mill03, Mill04, Mill05, Mill06, Mill07, Mill08, Mill09, Mill10 and 2 more", output);
        }

        [Fact]
        public void NearestGivesTheClosestPlaceNotDoneAndMarksItOnArrival()
        {
            // The player is moved onto the answer's coordinates, and the 90 frames give the host
            // time to mark the house done there; Haldor is unique and placed nowhere, so each of
            // its 2 rows is only a possible site.
            string output = HostProcess.Run(null, "navigator nearest house", "navigator nearest haldor",
                "move -700 200", "frames 90", "navigator types house");
            Assert.Contains("Navigator: nearest Abandoned house not done is 300 m NW, x -700 z 200, Meadows. 2 left, 0 done.", output);
            Assert.Contains("Navigator: nearest Haldor not done is 1185 m E, x 650 z 150, Black Forest, possible site, 1 of 2. 2 left, 0 done.", output);
            Assert.Contains("   Camps: Abandoned house, 1 of 2 done", output);
        }

        [Fact]
        public void NearestAnswersABlankUnknownOrAmbiguousType()
        {
            // A blank type prints the usage, an unknown one points to `navigator types`, and an
            // ambiguous one lists every matching kind, each on a line of its own.
            string output = Lines(HostProcess.Run(null, "navigator nearest", "navigator nearest zzz", "navigator nearest boss"));
            Assert.Contains(Usage, output);
            Assert.Contains("Navigator: no type matches 'zzz'. Try navigator types.", output);
            Assert.Contains("Navigator: 'boss' matches 2 types, add words or use one of\n   Eikthyr\n   The Elder\n", output);
        }

        [Fact]
        public void DoneMarksTheLastAnswerAndShowsTheNextUntilEveryPlaceIsDone()
        {
            // The first `done` has no answer to mark yet. The second marks 700 400 and answers
            // with the next place, and the third marks the last one, so no next place is left.
            string output = Lines(HostProcess.Run(null, "navigator done", "navigator nearest burial", "navigator done", "navigator done"));
            Assert.Contains("Navigator: run navigator nearest <type> first.", output);
            Assert.Contains("Navigator: Burial Chambers at x 700 z 400 marked done.\n"
                + "Navigator: nearest Burial Chambers not done is 1482 m E, x 950 z 150, Black Forest. 1 left, 1 done.", output);
            Assert.Contains("Navigator: Burial Chambers at x 950 z 150 marked done.\n"
                + "Navigator: every Burial Chambers is done, navigator reset Burial Chambers starts again.", output);
        }

        // Walking loads zones whose locations the game places, and the list is built again: the last
        // answer and the last mark stay.
        [Fact]
        public void DoneAndUndoKeepTheirPlaceWhenWalkingRebuildsTheList()
        {
            // The mark is made after the player has walked near 700 400, and the undo after a walk
            // towards 950 150. It still names the first place, not the nearer one.
            string output = HostProcess.Run(null, "navigator nearest burial chambers", "move 700 360", "navigator done",
                "move 950 190", "navigator undo");
            Assert.Contains("Navigator: Burial Chambers at x 700 z 400 marked done.", output);
            Assert.Contains("Navigator: Burial Chambers at x 700 z 400 is not done again.", output);
        }

        [Fact]
        public void UndoTakesBackTheLastMarkOnce()
        {
            // A second undo finds nothing left to take back, and the count is 0 of 2 again.
            string output = HostProcess.Run(null, "navigator nearest burial", "navigator done", "navigator undo", "navigator undo", "navigator types burial");
            Assert.Contains("Navigator: Burial Chambers at x 700 z 400 is not done again.", output);
            Assert.Contains("Navigator: nothing to undo in this session.", output);
            Assert.Contains("   Dungeons: Burial Chambers, 0 of 2 done", output);
        }

        [Fact]
        public void ResetClearsTheMarksOfAKind()
        {
            // A data folder of its own, so the done file can be read after the host has quit.
            string data = HostProcess.NewData();
            string output = HostProcess.Run(data, "navigator nearest house", "navigator done", "navigator nearest burial", "navigator done",
                "navigator done", "navigator reset burial", "navigator types burial");
            Assert.Contains("Navigator: Burial Chambers done list cleared, 2 locations.", output);
            Assert.Contains("   Dungeons: Burial Chambers, 0 of 2 done", output);
            // The reset removes only the Burial Chambers (Crypt2) lines; the house marked earlier
            // stays.
            Assert.DoesNotContain("Crypt2", File.ReadAllText(HostProcess.DoneFile(data)));
            Assert.Contains("WoodHouse1", File.ReadAllText(HostProcess.DoneFile(data)));
        }

        [Fact]
        public void MarksSurviveARestartOnTheSameDataFolder()
        {
            string data = HostProcess.NewData();
            // The second run below uses the same folder and reads the done file this first run
            // wrote.
            HostProcess.Run(data, "navigator nearest burial", "navigator done");
            Assert.Contains("   Dungeons: Burial Chambers, 1 of 2 done", HostProcess.Run(data, "navigator types burial"));
        }

        [Fact]
        public void SyncOnASinglePlayerGameSaysItReadsItsOwnWorld()
        {
            Assert.Contains("This game is not a guest of a multiplayer host, it reads its own world.", HostProcess.Run(null, "navigator sync"));
        }

        // The world's own done list is there already, so the start took nothing over from the old file;
        // which marks are taken and the backup are IndexRulesTests' part.
        [Fact]
        public void ImportLegacyTakesOverTheMarksOfTheFileNamedAfterTheWorld()
        {
            string data = HostProcess.NewData(), folder = Path.GetDirectoryName(HostProcess.DoneFile(data));
            Directory.CreateDirectory(folder);
            // The old file holds both WoodHouse1 places, so importing takes over 2 marks and
            // completes the kind.
            File.WriteAllText(HostProcess.DoneFile(data), "Crypt2\t700\t400\n");
            File.WriteAllText(Path.Combine(folder, "TwoIsles.done.txt"), "WoodHouse1\t-700\t200\nWoodHouse1\t-300\t-350\n");
            string output = HostProcess.Run(data, "navigator importlegacy", "navigator types house");
            Assert.Contains("Imported 2 matching completion marks. Original files were kept.", output);
            Assert.Contains("   Camps: Abandoned house, 2 of 2 done", output);
        }

        [Fact]
        public void TheModOffInItsConfigSaysSo()
        {
            // The config file is written before the start, so the plug-in reads Enabled = false at
            // once.
            string data = HostProcess.NewData("[01 - General]\nEnabled = false\n");
            Assert.Contains("Valheim Navigator is off in its config.", HostProcess.Run(data, "navigator count"));
        }

        // A dedicated server has no player, and nothing is indexed without one.
        [Fact]
        public void ADedicatedServerHasNoLocationList()
        {
            // No world is named, so the default world is loaded; "--dedicated" is passed through
            // to the host as an option.
            using var host = new HostProcess(null, null, "--dedicated");
            Assert.Contains("Valheim Navigator has no location list yet, load a world first.", host.Send("navigator count").Quit());
        }

        [Fact]
        public void NearestNeedsTheCharacterInTheWorld()
        {
            // `count` runs first while the character is alive; after `die`, `nearest` refuses to
            // answer.
            string output = HostProcess.Run(null, "navigator count", "die", "navigator nearest burial");
            Assert.Contains("Valheim Navigator needs your character in the world.", output);
        }

        // The mod's earlier name: its settings file (old plain section names) and its folder with a done
        // list named after the world are taken over at start, and the one-time steps run.
        [Fact]
        public void TheSettingsAndMarksOfTheEarlierNameAreTakenOverAtStart()
        {
            string data = HostProcess.NewData();
            string config = Path.Combine(data, "config");
            // The old name's config file uses plain section names, and its folder holds a done
            // list named after the world rather than by its uid.
            Directory.CreateDirectory(Path.Combine(config, "MapSearch"));
            File.WriteAllText(Path.Combine(config, "eldero.MapSearch.cfg"), "[Debug]\nLogCounters = true\n\n[Terrain]\nView = 0\n");
            File.WriteAllText(Path.Combine(config, "MapSearch", "TwoIsles.done.txt"), "Crypt2\t700\t400\n");
            string output = HostProcess.Run(data, "navigator types burial");
            Assert.Contains("settings moved to the numbered sections: 2 with their values", output);
            Assert.Contains("done marks taken over from the old world name file, 1 locations", output);
            Assert.Contains("index ready, 16 locations in 13 kinds", output);
            Assert.Contains("   Dungeons: Burial Chambers, 1 of 2 done", output);
            string cfg = File.ReadAllText(HostProcess.ConfigFile(data));
            // The old file had View = 0, so the value is not copied as it stands but set to 4 when
            // the setting moves to its new section.
            Assert.Contains("View = 4", cfg);
            Assert.Contains("SettingsVersion = 3", cfg);
        }
    }
}
