/*
 * Drives the large-map panel end to end through a separate host process: each test sends a script
 * of player commands (map, press, type, wheel, show) and asserts on the text, image and pin lines
 * the host prints. Some tests run one script with HostProcess.Run and cut its output into blocks
 * at Step markers, so b[n] holds what was shown after the n-th Step; others keep a HostProcess
 * open, Look between actions and Quit at the end. Settings written by the panel's rows are then
 * checked by reading the config file inside that host's data folder.
 */
using System.IO;
using Xunit;
using static ValheimNavigator.Tests.Screen;

namespace ValheimNavigator.Tests
{
    // The panel on the large map and its tabs, clicked and typed through the host as a player does.
    public class PanelTests
    {
        /// <summary>
        /// Reads the settings file the host keeps in the given data folder; tests call it after
        /// Quit or after a row is pressed, once the host has had the chance to write.
        /// </summary>
        private static string Config(string data) => File.ReadAllText(HostProcess.ConfigFile(data));

        /// <summary>
        /// Seen only while the panel is open; the asserts below treat it and Toggle as never shown
        /// together.
        /// </summary>
        private const string Title = "text ValheimNavigator_Panel/Title: Valheim Navigator";
        private const string Toggle = "text ValheimNavigator_Toggle/Text: Navigator";

        [Fact]
        public void ThePanelOpensWithShiftOrItsButtonClosesWithXAndKeepsTheWheelFromTheMap()
        {
            // The wheel is turned twice by 0.5: over the Find tab the zoom stays at 0.120, then
            // over map point 300, 0 the same turn takes it from 0.120 to 0.060.
            string[] b = Blocks(HostProcess.Run(null, "map", "show", Step, "press Navigator", "show", Step, "press X", "show", Step,
                "close", "map shift", "show", Step, "press Find", "wheel 0.5", "show", Step, "point 300 0", "wheel 0.5", "show"));
            Assert.Contains(Toggle, b[0]);
            Assert.DoesNotContain(Title, b[0]);
            Assert.Contains(Title, b[1]);
            Assert.DoesNotContain(Toggle, b[1]);
            Assert.Contains(Toggle, b[2]);
            Assert.DoesNotContain(Title, b[2]);
            Assert.Contains(Title, b[3]);
            // The wheel over the panel leaves the map's zoom; over the map it zooms in.
            Assert.Contains("map zoom 0.120", b[4]);
            Assert.Contains("map zoom 0.060", b[5]);
        }

        // A portal picked by the category arrows and its other end copied; then a kind typed, the first
        // picked with Enter, marked done, undone, reset and cleared.
        [Fact]
        public void FindPicksPortalsAndTypedKindsAndMarksThemDone()
        {
            // The nearest card starts at 2 left, 0 done; Done, next moves the card and pin to the
            // second house (1 left, 1 done) and Undo brings back this exact text.
            const string card = "text Page0/Card: Abandoned house | ", nearest = card + "300 m NW   x -700  z 200 | Meadows | 2 left, 0 done";
            // Each Step splits the output, so adding or removing one shifts every later b index
            // checked below.
            string[] b = Blocks(HostProcess.Run(null, "navigator count", "map shift",
                "press PreviousCategory", "press PreviousCategory", "press Portal  home   73 m", "show", Step,
                "press Other end", "press Copy X,Z", "show", Step, "press search a place, pin or portal", "type house", "show", Step,
                "enter", "show", Step, "press Done, next", "show", Step, "press Undo", "show", Step,
                "press Done, next", "press Reset", "show", Step, "press Clear", "show"));
            Assert.Contains("text Page0/Category: Portals", b[0]);
            Assert.Contains("text Page0/Card: Portal home | 73 m N   x -540  z 30", b[0]);
            // Other end moves the card and pin to the pair's far portal at 760, 260, and Copy X,Z
            // puts those same numbers on the clipboard.
            Assert.Contains("text Page0/Card: Portal home | 1315 m E   x 760  z 260", b[1]);
            Assert.Contains("pin Portal home at 760, 260", b[1]);
            Assert.Contains("clipboard 760, 260", b[1]);
            // While the box has the keys, the game's map keys leave the map alone.
            Assert.Contains("text Page0/Category: 1 result", b[2]);
            // Typing house leaves one kind with 0 of its 2 places done; Enter then picks it
            // without a click.
            Assert.Contains("text Kind0/Text: Abandoned house   0/2", b[2]);
            Assert.Contains("map keys go to a text box", b[2]);
            Assert.Contains(nearest, b[3]);
            Assert.Contains("pin Nearest Abandoned house at -700, 200", b[3]);
            // Picking the kind replaces the portal's pin, and leaving the text box gives the map
            // keys back.
            Assert.DoesNotContain("pin Portal home", b[3]);
            Assert.DoesNotContain("map keys go to a text box", b[3]);
            Assert.Contains(card + "380 m SE   x -300  z -350 | Meadows | 1 left, 1 done", b[4]);
            Assert.Contains("text Kind0/Text: Abandoned house   1/2", b[4]);
            Assert.Contains("pin Nearest Abandoned house at -300, -350", b[4]);
            Assert.Contains(nearest, b[5]);
            Assert.Contains("pin Nearest Abandoned house at -700, 200", b[5]);
            // Reset forgets the kind's done places and takes its pin away.
            Assert.Contains(nearest, b[6]);
            Assert.DoesNotContain("pin Nearest", b[6]);
            Assert.Contains("text Page0/Card: Pick a kind of place.", b[7]);
        }

        [Fact]
        public void LayersSwitchesKindsIntoTheConfig()
        {
            using var host = new HostProcess();
            // Switching on Eikthyr alone leaves Bosses partly on, shown as 1 of 2.
            Assert.Contains("text Categorybosses/State: 1 of 2", host.Look("navigator count", "map shift", "press Layers", "press Open all", "press Eikthyr   1", "show"));
            // A category with any kind on goes all off, then all on.
            Assert.Contains("text Categorybosses/State: Off", host.Look("press Bosses   2", "show"));
            // The second Bosses press turns both boss kinds on; with Troll Cave that makes the 3
            // places counted in the status line, each drawn as its own pin.
            string shown = host.Look("press Bosses   2", "press Troll Cave   1", "press Pins per category", "press Portal lines", "show");
            Assert.Contains("text Categorybosses/State: On", shown);
            Assert.Contains("text Page1/Status: 3 places on, 3 in view as 3 pins and 0 groups.", shown);
            string config = Config(host.Data);
            Assert.Contains("[13 - Layer kinds]", config);
            Assert.Contains("Bosses - Eikthyr = true", config);
            Assert.Contains("Bosses - The Elder = true", config);
            Assert.Contains("Caves - Troll Cave = true", config);
            // A bound kind never switched on is written as false rather than left out.
            Assert.Contains("Spawn - Sacrificial stones = false", config);
            // Pins per category and Portal lines land in their own settings, MaxPins and the
            // Portals section's Lines.
            Assert.Contains("MaxPins = 50", config);
            Assert.Contains("[06 - Portals]", config);
            Assert.Contains("Lines = true", config);
            Assert.Contains("Switch a kind on to draw its places on the large map.", host.Look("press Hide all", "show"));
            host.Quit();
            // After Hide all and Quit, no kind below the layer-kinds heading is left true.
            Assert.DoesNotContain(" = true", Config(host.Data).Split("[13 - Layer kinds]")[1]);
        }
        // The sea rock of two_isles lies in the hot sea by the Ashlands islet; the scan keeps sea rocks
        // only while their row is on, and the row's follow-up scans again at once (not a minute later).
        [Fact]
        public void SettingsRowsWriteTheirSettingRunTheirFollowUpAndOpenTheAutoMarkPage()
        {
            using var host = new HostProcess(HostProcess.NewData("[10 - Debug]\nLogCounters = true\n"));
            host.Send("navigator count", "map shift");
            // The returned mark is passed back to Expect below, so the wait for 2 objects starts
            // from this point of the output.
            int mark = host.Expect("known world layers ready, 1 objects");
            // Sections open with a > label and close with a v label, which is why the later
            // presses switch between the two spellings.
            string shown = host.Look("press Settings", "press >  Sailing", "press Known sea rocks and ice", "show");
            Assert.Contains("text SeaHazards/State: On", shown);
            Assert.Contains("Boss defeats recorded eikthyr.", shown);
            host.Expect("known world layers ready, 2 objects", 60f, mark);
            Assert.Contains("text Kind0/Text: rock4_coast", host.Look("press Find", "press search a place, pin or portal", "type rock", "show"));
            shown = host.Look("press Settings", "press v  Sailing", "press >  Search and arrival", "press Auto mark categories", "show");
            Assert.Contains("text AutoMarkCategories/Heading: Auto mark these categories", shown);
            Assert.Contains("text Markbosses/State: On", shown);
            // The auto-mark page takes the place of the settings sections, and Back returns to
            // them with the last section still open.
            Assert.DoesNotContain("SectionPanel", shown);
            shown = host.Look("press Back", "show");
            Assert.Contains("text SectionSearchandarrival/Text: v  Search and arrival", shown);
            Assert.DoesNotContain("Auto mark these categories", shown);
            // 0.78 steps to 0.85, shown as it is (not rounded to 0.9, the next step's look).
            Assert.Contains("text Opacity/State: 0.85", host.Look("press v  Search and arrival", "press >  Panel", "press Panel opacity", "show"));
            host.Quit();
            Assert.Contains("SeaHazards = true", Config(host.Data));
            Assert.Contains("Opacity = 0.85", Config(host.Data));
        }

        // The picture draws the player white and the tombstone (a known object) in its colour. Its
        // "Route to clicked point" is RouteTests' part.
        [Fact]
        public void WorldDrawsTheWorldAndPicksAClickedPoint()
        {
            string[] b = Blocks(HostProcess.Run(null, "navigator count", "map shift", "wait 1", "press World",
                "pointworld -520 -40", "show", Step, "pointworld 880 380", "click", "show", Step,
                "press Terrain and sailing controls", "show"));
            // The pixel under the player's position is pure white at full alpha.
            Assert.Contains("image Page3/Dots: 316x316, under the pointer 255 255 255 255", b[0]);
            Assert.Contains("image Page3/Dots: 316x316, under the pointer 192 175 158 235", b[1]);
            // A click on the picture picks that world point and asks for Route rather than routing
            // at once.
            Assert.Contains("text Page3/Note: Picked x 880, z 380. Press Route below.", b[1]);
            Assert.Contains("text SectionTerrain/Text: v  Terrain", b[2]);
        }

        [Fact]
        public void RouteRowsWriteTheirSettings()
        {
            using var host = new HostProcess();
            // The rows are pressed in order, and each setting checked below belongs to one of
            // them; Quit returns the whole output, so the panel shown before quitting can be
            // checked too.
            string output = host.Send("map shift", "press Route", "press Route mode", "press Foot or sail", "press Boat", "press Detail",
                "press More boats", "press Portals", "show").Quit();
            // One press of Route mode moves it to Comfort.
            Assert.Contains("text Mode/State: Comfort", output);
            string config = Config(host.Data);
            Assert.Contains("SailBias = 0.6", config);
            Assert.Contains("BoatSource = 2", config);
            Assert.Contains("LoadedTerrain = true", config);
            Assert.Contains("MoreBoats = true", config);
            Assert.Contains("UsePortals = false", config);
        }

        // Ragnar died at 3000 s, and the world's clock stands at 7200 s. A row's route is RouteTests' part.
        [Fact]
        public void TombsListsTheTombstoneAndFiltersByOwner()
        {
            // Typing adds to the box, so the last step filters by rag followed by x.
            string[] b = Blocks(HostProcess.Run(null, "map shift", "wait 1", "press Tombs", "show", Step,
                "press search a player name", "type rag", "show", Step, "type x", "show"));
            Assert.Contains("text Page5/Count: 1 tombstone", b[0]);
            // 7200 s minus 3000 s is 4200 s, about 70 minutes, shown as 1 h ago.
            Assert.Contains("text Grave0/Text: Ragnar   1.5 km   died 1 h ago", b[0]);
            Assert.Contains("text Grave0/Text: Ragnar", b[1]);
            Assert.Contains("map keys go to a text box", b[1]);
            // A filter no owner matches empties the list and replaces the count with the
            // none-known text.
            Assert.Contains("text Page5/Count: No tombstones known", b[2]);
            Assert.DoesNotContain("Grave0", b[2]);
        }

        [Fact]
        public void TheModeChoiceShowsUntilAModeIsChosen()
        {
            const string question = "text ValheimNavigator_ModeChoice/Title: How should Valheim Navigator see the world?";
            // A fresh data folder has no MapMode yet, which is why the question appears on the
            // first map.
            string data = HostProcess.NewData();
            string[] b = Blocks(HostProcess.Run(data, "map", "show", Step, "press Cartographer", "close", "map", "show"));
            Assert.Contains(question, b[0]);
            Assert.DoesNotContain(question, b[1]);
            // Choosing Cartographer writes MapMode as 2, and that stored choice keeps the question
            // away when the map opens again.
            Assert.Contains("MapMode = 2", Config(data));
        }
    }
}
