using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ValheimNavigator.Tests
{
    // Builds the route map of two_isles once, from a clean data folder, around every trip the route
    // tests take: to the Ashlands islet (which waits for the map), from the Plains islet to the home
    // island, and to the Black Forest island. The tests copy its cache and temporary folders (route map
    // tiles keyed by world, seed and route rules, the route tables and the remembered world) into their
    // own fresh data folders.
    public sealed class RouteMapFixture
    {
        internal readonly string Data;
        internal readonly string Output;

        public RouteMapFixture()
        {
            Data = LayerTests.Data("[10 - Debug]\nLogCounters = true\n");
            using var host = new HostProcess(Data);
            host.Send("map shift");
            host.Send(RouteTests.WorldPoint(350, -1250));
            int mark = Routed(host, 0);
            host.Send("frames 2", "show", "press Clear", "move 150 1150");
            host.Send(RouteTests.WorldPoint(-500, 0));
            mark = Routed(host, mark);
            host.Send("press Clear", "move -520 -40");
            host.Send(RouteTests.WorldPoint(900, 350));
            Routed(host, mark);
            Output = host.Quit();
        }

        // A route from the route map, once the map is built around the trip.
        private static int Routed(HostProcess host, int mark) =>
            host.Expect("route ready", 120f, host.Expect("route started on the route map", 300, mark));
    }

    // Routes as a player plans, follows and ends them in the host: every way to start one, the answers
    // the planner gives on two_isles, following the player, arriving, and the files the background parts
    // keep. Each test runs on a copy of the fixture's route map, with one route map thread, so the
    // routes come from the map as soon as it is read.
    public class RouteTests : IClassFixture<RouteMapFixture>
    {
        private const string Status = "text Page4/Status: ";
        private const string NoTarget = "text Page4/Target: Pick a place in Find, or click the World map.";
        private readonly RouteMapFixture _map;

        public RouteTests(RouteMapFixture map) => _map = map;

        internal static string[] WorldPoint(float x, float z) =>
            new[] { "press World", "wait 1", "pointworld " + x + " " + z, "click", "press Route to clicked point" };

        // What the screen holds after the next frames (the panel shows what the last frame left), with
        // the log lines printed since the last look.
        private static string Show(HostProcess host) => host.Look("frames 2", "show");

        private static int Metres(string shown) =>
            int.Parse(Regex.Match(shown, Regex.Escape(Status) + "Route ready \\| ([0-9,]+) m").Groups[1].Value.Replace(",", ""));

        private static int Lines(string shown, string layer) =>
            int.Parse(Regex.Match(shown, "layer map/" + layer + ": \\d+ dots, (\\d+) lines").Groups[1].Value);

        private static void Copy(string from, string to)
        {
            foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(from, to));
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, to), true);
        }

        // A host on a fresh data folder holding the fixture's caches, once its route map is read; the
        // route follows the player every second (RefreshSeconds), so following answers soon.
        private HostProcess Start(string config = "", bool open = true)
        {
            string data = LayerTests.Data("[07 - Routes]\nRefreshSeconds = 1\n[09 - Performance]\nDetailedTerrainThreads = 1\nLoadBoostSeconds = 0\n[10 - Debug]\nLogCounters = true\n" + config);
            Copy(Path.Combine(_map.Data, "cache"), Path.Combine(data, "cache"));
            Copy(Path.Combine(_map.Data, "temp"), Path.Combine(data, "temp"));
            var host = new HostProcess(data);
            host.Expect("route map started");
            if (open) host.Send("map shift");
            return host;
        }

        // The route map, the route tables and the remembered world are written into the data folder's
        // cache and temporary folders, and a later game reads them back instead of building them; the
        // ship the player stands beside is measured, 20 samples a second apart, into ship_hulls.txt.
        [Fact]
        public void TheBackgroundPartsKeepTheirCachesAndAShipNearbyIsMeasured()
        {
            string routes = Path.Combine(_map.Data, "cache", "ValheimNavigator", "TwoIsles_12345", "routes");
            string temp = Path.Combine(_map.Data, "temp", "ValheimNavigator");
            Assert.StartsWith("1 6 12345 2 ", File.ReadAllText(Path.Combine(routes, "key.txt")));
            Assert.NotEmpty(Directory.GetFiles(routes, "r_*.bin"));
            Assert.Single(Directory.GetFiles(temp, "regions_*.bin"));
            Assert.Single(Directory.GetFiles(temp, "landmarks_*.bin"));
            Assert.True(File.Exists(Path.Combine(temp, "remembered_4242424242.bin")));

            using var host = Start(open: false);
            host.Send("move 190 100", "frames 700");
            host.Expect("ship hull Karve: draft 1.00 m, beam 3.0 m over 20 samples", 60);
            host.Send("move -520 -40", "map shift");
            host.Send(WorldPoint(900, 350));
            host.Expect("route ready");
            string output = host.Quit();
            Assert.Matches("route map started, [1-9][0-9]* tiles on disk", output);
            Assert.Contains("route abstraction read from the disk cache", output);
            Assert.Contains("route landmarks read from the disk cache", output);
            Assert.Matches("remembered world loaded, [0-9]+ solids and [1-9][0-9]* terraformed zones", output);
            Assert.Equal("Karve 1 3 20", File.ReadAllText(Path.Combine(host.Data, "cache", "ValheimNavigator", "ship_hulls.txt")).Trim());
        }

        // A clean data folder: the Ashlands islet waits for the route map, and the quick search, which
        // runs until the map is built around a trip, finds no way to the Black Forest island without
        // boats or portals and shows the closest point it reached (the map, on one thread, takes longer).
        [Fact]
        public void BeforeTheRouteMapIsBuiltTheAshlandsWaitAndTheQuickSearchShowsTheClosestPoint()
        {
            using var host = new HostProcess(LayerTests.Data("[09 - Performance]\nDetailedTerrainThreads = 1\nLoadBoostSeconds = 0\n"));
            host.Send("map shift");
            host.Send(WorldPoint(350, -1250));
            Assert.Contains(Status + "The route map is ", host.LookUntil("Routes to the Ashlands wait for it, the quick search can lead through lava."));
            host.Send("press Boat", "press Boat", "press Portals");
            host.Send(WorldPoint(900, 350));
            string shown = host.LookUntil(Status + "No route within the search area. Closest point found");
            Assert.Contains("| Endpoint x ", shown);
        }

        // The fixture's first route, from a clean folder: the map is built around the trip, then the
        // route to the Ashlands islet builds a heat-proof drakkar at the shore and sails the hot sea.
        [Fact]
        public void OnceTheMapIsBuiltTheAshlandsRouteSailsAHeatProofDrakkar()
        {
            Assert.Contains("route map not built around this route yet", _map.Output);
            Assert.Contains("route map built around the route, the route is searched on it", _map.Output);
            Assert.Contains("route started on the route map, shortest, ship VikingShip_Ashlands, built at a shore, heat-proof", _map.Output);
            Assert.Matches("Route ready \\| [0-9,]+ m, about \\d+ min, climb \\d+ m \\| Walk [0-9,]+ m, sail [0-9,]+ m \\| Build a drakkar at the shore at x -?\\d+, z -?\\d+\\.", _map.Output);
            Assert.Contains("Magenta legs are boiling Ashlands water.", _map.Output);
        }

        // The World tab's clicked point routes there through the home portal pair, walk, jump, walk,
        // drawn on both maps with the portal's numbered ring; turning portals off on the Route tab
        // plans it again, with a karve built at the shore for a sail across.
        [Fact]
        public void TheWorldTabRoutesThroughThePortalsAndWithPortalsOffSailsAcross()
        {
            using var host = Start();
            int before = Lines(host.LookUntil("layer map/ValheimNavigator_Markers"), "ValheimNavigator_Markers");
            host.Send(WorldPoint(900, 350));
            int mark = host.Expect("route ready");
            host.Send("wait 1");
            string shown = Show(host);
            Assert.Contains("text Page4/Target: World map point", shown);
            Assert.Matches("jumps 1, route map \\d+ nodes, \\d+ zones, \\d+ ms \\(walk \\d+ s, portal \\d+ s, walk \\d+ s\\)", shown);
            Assert.Matches(Regex.Escape(Status) + "Route ready \\| [0-9,]+ m, about \\d+ min, climb \\d+ m \\| Walk [0-9,]+ m \\| Uses 1 portal\\.", shown);
            Assert.True(Lines(shown, "ValheimNavigator_Markers") > before);
            Assert.Matches(@"ValheimNavigator_Markers/Count\d+: 1\. home", shown);
            host.Send("close", "wait 1");
            Assert.True(Lines(Show(host), "ValheimNavigator_MiniRoute") > 0);

            host.Send("map shift", "press Route", "press Portals");
            host.Expect("route ready", 120f, mark);
            shown = Show(host);
            Assert.Matches("jumps 0, route map \\d+ nodes, \\d+ zones, \\d+ ms \\(walk \\d+ s, sail \\d+ s, walk \\d+ s\\)", shown);
            Assert.Matches(Regex.Escape(Status) + "Route ready \\| [0-9,]+ m, about \\d+ min, climb \\d+ m \\| Walk [0-9,]+ m, sail [0-9,]+ m \\| Build a karve at the shore at x -?\\d+, z -?\\d+\\.", shown);
        }

        // On open ground the route map's walk is drawn straight, not by the zone corners its graph
        // crosses at: 100 m north on a flat island is a walk of about 100 m.
        [Fact]
        public void OnOpenGroundTheRouteMapsWalkIsStraight()
        {
            string data = LayerTests.Data("[10 - Debug]\nLogCounters = true\n");
            string world = Path.Combine(data, "flat.world");
            File.WriteAllText(world, "name Flat\nuid 1515\nseed 15\nisland Meadows 0 0 800 3\nplayer 0 0 Tester\n");
            using var host = new HostProcess(data, world);
            host.Send("map shift");
            host.Send(WorldPoint(0, 100));
            host.Expect("route ready", 120f, host.Expect("route started on the route map", 300));
            Assert.InRange(Metres(Show(host)), 100, 103);
        }

        // Before the route map is built, a trip of 1.5 km searches in the route tables' corridor; a
        // portal whose entrance lies 850 m behind the player and whose exit lies by the goal is in it.
        [Fact]
        public void TheQuickSearchsCorridorHoldsAPortalBehindThePlayer()
        {
            string data = LayerTests.Data("[09 - Performance]\nDetailedTerrainThreads = 1\nLoadBoostSeconds = 0\n[10 - Debug]\nLogCounters = true\n");
            string world = Path.Combine(data, "long.world");
            File.WriteAllText(world, "name Long\nuid 1616\nseed 16\nisland Meadows 0 0 1400 3\nportal -1100 0 east\nportal 1200 0 east\nplayer -250 0 Tester\n");
            using var host = new HostProcess(data, world);
            host.Send("map shift");
            host.Send(WorldPoint(1300, 0));
            int mark = host.Expect("route abstraction ready");
            host.Send("press Route", "press Calculate");
            mark = host.Expect("regions, detail", 60, mark);
            host.Expect("route ready", 60, mark);
            Assert.Matches("route ready, [^\\n]*, jumps 1,", host.Output.Substring(mark));
        }

        // Find's Route button routes to the picked place; the card then carries the route's length and time.
        [Fact]
        public void FindsRouteButtonRoutesToThePickedPlace()
        {
            using var host = Start();
            host.Send("press search a place, pin or portal", "type troll", "enter", "press Route/Route");
            host.Expect("route ready");
            string shown = Show(host);
            Assert.Contains("route target Troll Cave, 900, 500", shown);
            Assert.Contains("text Page4/Target: Troll Cave", shown);
            Assert.Contains(Status + "Route ready", shown);
            host.Send("press Find");
            Assert.Matches("text Page0/Card: Troll Cave .*<size=13>Route [0-9,]+ m, about \\d+ min</size>", Show(host));
        }

        // A left click on the Troll Cave's marker: Go here routes to it; on the current destination the
        // menu offers Route, which plans it again.
        [Fact]
        public void TheMarkerMenusGoHereAndRouteStartTheRoute()
        {
            using var host = Start("[13 - Layer kinds]\nCaves - Troll Cave = true\n", open: false);
            host.Send("map", "wait 1", "point 900 500", "click");
            Assert.Contains("text Go/Text: Go here", Show(host));
            host.Send("press Go here");
            int mark = host.Expect("route ready");
            host.Send("point 900 500", "click");
            string shown = Show(host);
            Assert.Contains("text ValheimNavigator_MarkerMenu/Text: Current destination | Troll Cave", shown);
            host.Send("press Go/Route");
            host.Expect("route started on the route map", 120f, mark);
            host.Expect("route ready", 120f, mark);
        }

        [Fact]
        public void ATombsRowRoutesToTheTombstone()
        {
            using var host = Start();
            host.Send("wait 1", "press Tombs", "press Ragnar   1.5 km   died 1 h ago");
            host.Expect("route ready");
            string shown = Show(host);
            Assert.Contains("text Page4/Target: Tombstone of Ragnar", shown);
            Assert.Contains(Status + "Route ready", shown);
        }

        // Calculate needs a destination; Cancel stops the calculation, and no route comes of it;
        // Calculate plans it again; Clear drops it.
        [Fact]
        public void TheRouteTabCalculatesCancelsAndClears()
        {
            using var host = Start();
            host.Send("press Route", "press Calculate");
            Assert.Contains(Status + "Pick a destination first.", Show(host));
            host.Send(WorldPoint(880, 380));
            host.Send("press Cancel", "wait 3");
            string shown = Show(host);
            Assert.Contains(Status + "Calculation canceled.", shown);
            Assert.DoesNotContain("route ready", shown);
            host.Send("press Calculate");
            host.Expect("route ready");
            Assert.Contains(Status + "Route ready", Show(host));
            host.Send("press Clear");
            shown = Show(host);
            Assert.Contains(NoTarget, shown);
            Assert.Contains(Status + "Choose a mode, then Calculate.", shown);
        }

        // Switching the map mode to Explorer plans the route again, and the islet, far from explored
        // land and from the player, is beyond Explorer mode's edge.
        [Fact]
        public void SwitchingToExplorerModePlansAgainAndRefusesAPlaceBeyondItsEdge()
        {
            using var host = Start();
            host.Send(WorldPoint(350, -1250));
            int mark = host.Expect("route ready");
            host.Send("press Settings", "press >  Terrain", "press Map mode", "press Route");
            Assert.Contains(Status + "Explorer mode: the destination is farther than ExplorerEdgeMeters from explored land and farther than ExplorerSenseMeters from you.",
                host.LookUntil("Explorer mode"));
            Assert.DoesNotContain("route started", host.Output.Substring(mark));
        }

        // The character dies: the route ends, and one started before it is back says why none comes.
        [Fact]
        public void WithoutACharacterTheRouteEndsAndNoneStarts()
        {
            using var host = Start();
            host.Send(WorldPoint(900, 350));
            host.Expect("route ready");
            host.Send("die", "wait 1");
            string shown = Show(host);
            Assert.Contains(NoTarget, shown);
            Assert.Contains(Status + "Choose a mode, then Calculate.", shown);
            host.Send(WorldPoint(900, 350));
            host.Send("wait 1");
            shown = Show(host);
            Assert.Contains("text Page4/Target: World map point", shown);
            Assert.Contains(Status + "Load a world and character first.", shown);
        }

        // Without boats and portals the route map finds the Black Forest island shut in by the sea, the
        // Ashlands islet out of reach without a heat-proof ship, and from the Plains islet no way out.
        [Fact]
        public void WithoutBoatsOrPortalsTheRouteMapAnswersCutOffNoWayThereAndNoWayOut()
        {
            using var host = Start("[07 - Routes]\nUseShip = false\nUsePortals = false\n");
            host.Send(WorldPoint(900, 350));
            host.LookUntil(Status + "Cut off. No way there on foot: cliffs or water all around it.");
            Assert.Contains("route map: the destination is shut in", host.Output);
            host.Send(WorldPoint(350, -1250));
            host.LookUntil(Status + "No way there is known. The Ashlands need a heat-proof ship (a drakkar) or a portal there.");
            host.Send("move 150 1150", "wait 1");
            host.Send(WorldPoint(-500, 0));
            host.LookUntil(Status + "Cut off. No way out of here on foot: cliffs or water all around it.");
            Assert.Contains("route map: the start is shut in", host.Output);
        }

        // The route follows the player: walked along it is cut behind them; 60 m off it, it is joined
        // again; a teleport onto it goes on, a teleport off it plans the route again.
        [Fact]
        public void TheRouteFollowsThePlayerAlongOffAndAfterATeleport()
        {
            using var host = Start();
            host.Send(WorldPoint(900, 350));
            int mark = host.Expect("route ready");
            int planned = Metres(Show(host));
            host.Send("move -528 -20");
            var clock = Stopwatch.StartNew();
            while (Metres(Show(host)) >= planned && clock.Elapsed.TotalSeconds < 30) host.Send("wait 1");
            Assert.True(Metres(Show(host)) < planned);
            host.Send("move -470 -40");
            mark = host.Expect("m off the plan, rejoining it at", 30, mark);
            mark = host.Expect("route rejoined the plan", 30, mark);
            host.Send("move 770 270");
            mark = host.Expect("route teleport onto the plan, it goes on without a search", 30, mark);
            host.Send("move 700 100");
            host.Expect("route started on the route map", 30, mark);
            host.Expect("route ready", 30, mark);
        }

        // A minute after a route from the route map was planned, a full search in the background
        // checks it; the shown route stays unless the new one is clearly faster.
        [Fact]
        public void TheRouteIsCheckedEveryMinuteAndKeptWhenNoneIsClearlyFaster()
        {
            using var host = Start();
            host.Send(WorldPoint(900, 350));
            int mark = host.Expect("route ready");
            host.Send("frames 1900");
            mark = host.Expect("route check, a full search in the background (1 so far)", 60, mark);
            host.Expect("route kept, the new search saves", 60, mark);
            Assert.Contains(Status + "Route ready", Show(host));
        }

        // Searching for a kind in Find marks its places done as the player passes them on the way:
        // the route leads to the nearer crypt, and the other one, passed, is marked.
        [Fact]
        public void SearchedKindsAreMarkedDoneWhenPassedOnTheWay()
        {
            using var host = Start();
            host.Send("press search a place, pin or portal", "type burial", "enter", "press Route/Route");
            int mark = host.Expect("route ready");
            host.Send("move 950 152");
            host.Expect("auto mark, 1 locations done", 30, mark);
            host.Expect("route ready", 30, mark);
            Assert.Contains("text Page4/Target: Burial Chambers", Show(host));
            host.Quit();
            Assert.Contains("Crypt2\t950\t150", File.ReadAllText(HostProcess.DoneFile(host.Data)));
        }

        // Within AutoMarkMeters of the destination, a crypt, the route ends, and the crypt is marked
        // done in the world's done list.
        [Fact]
        public void ArrivingMarksThePlaceDoneAndEndsTheRoute()
        {
            using var host = Start();
            host.Send(WorldPoint(700, 400));
            host.Expect("route ready");
            host.Send("move 700 396");
            host.Expect("route arrived at World map point, 1 marked done", 30);
            string shown = Show(host);
            Assert.Contains(NoTarget, shown);
            Assert.Contains(Status + "Arrived at World map point. Marked done.", shown);
            host.Quit();
            Assert.Contains("Crypt2\t700\t400", File.ReadAllText(HostProcess.DoneFile(host.Data)));
        }
    }
}
