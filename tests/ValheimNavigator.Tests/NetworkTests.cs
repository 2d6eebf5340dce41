using Xunit;

namespace ValheimNavigator.Tests
{
    // Two host processes on 127.0.0.1, as two players start them: a host (dedicated or not) on
    // two_isles and a `--join` guest on two_isles_bare, a copy without the portals, tombstone, terrain
    // edits and player-built pieces, so what the guest shows of those came from its host.
    public class NetworkTests
    {
        // A fresh data folder whose settings log the counters and keep the background builders small.
        private static string Data(string multiplayer = "") => HostProcess.NewData(
            "[08 - Multiplayer]\n" + multiplayer + "\n[09 - Performance]\nDetailedTerrainThreads = 1\nLoadBoostSeconds = 0\n\n[10 - Debug]\nLogCounters = true\n");

        private static HostProcess Guest(int port) =>
            new HostProcess(Data(), HostProcess.World("two_isles_bare"), "--join", port.ToString());

        // The dedicated host's tombstone shows in the guest's Tombs tab and its pieces on the
        // guest's map; the host runs its terrain step (location ground, with the runestone
        // placed near its guest) and its log has no warning ("unavailable on this server" among them).
        [Fact]
        public void ADedicatedHostsTombstoneAndPiecesShowOnTheGuest()
        {
            using var host = new HostProcess(Data(), HostProcess.World(), "--host", "27810", "--dedicated");
            host.Expect("hosting on 127.0.0.1:27810");
            using HostProcess guest = Guest(27810);
            guest.Expect("visited zones, 5 player pieces", 180f);
            guest.Send("map shift", "wait 1", "press Tombs", "show");
            guest.Expect("text Grave0/Text: Ragnar");
            guest.Expect("player at");
            Assert.Contains("layer ValheimNavigator_Buildings/Fill: 20 vertices", guest.Output);
            Assert.Contains("1 tombstones", guest.Quit());
            host.Expect("location ground shaping: 2 placed locations, 1 ground modifiers over 2 zones");
            Assert.DoesNotContain("[Warning", host.Quit());
        }

        // With ShareMap and ShareLocations off the host declines; the guest says so and
        // keeps its own world data (no tombstone).
        [Fact]
        public void AHostThatSharesNothingLeavesTheGuestOnItsOwnData()
        {
            using var host = new HostProcess(Data("ShareMap = false\nShareLocations = false\n"), HostProcess.World(), "--host", "27811", "--dedicated");
            host.Expect("hosting on 127.0.0.1:27811");
            using HostProcess guest = Guest(27811);
            guest.Expect("this host does not share map data (ShareMap off)", 120f);
            guest.Send("navigator sync");
            guest.Expect("The host does not share its world locations (ShareLocations is off there).");
            guest.Send("map shift", "press Tombs", "show");
            guest.Expect("text Page5/Count: No tombstones known");
        }

        // The guest's console and Find read the dedicated host's locations and portals.
        [Fact]
        public void AGuestListsTheHostsLocationsAndFindsItsPortal()
        {
            using var host = new HostProcess(Data(), HostProcess.World(), "--host", "27812", "--dedicated");
            host.Expect("hosting on 127.0.0.1:27812");
            using HostProcess guest = Guest(27812);
            guest.Expect("world catalog from the host: 16 locations, 4 portals and 1 ships", 120f);
            guest.Send("navigator sync");
            guest.Expect("Received 16 locations, 4 portals and 1 ships from the host.");
            guest.Send("navigator count");
            guest.Expect("Navigator: 16 locations");
            guest.Send("map shift", "press search a place, pin or portal", "type farm", "wait 1", "show");
            guest.Expect("Portal  farm");
        }

        // The host's terrain edit (zone near -440, 10, loaded around its player) reaches the guest.
        [Fact]
        public void AHostsTerrainEditReachesTheGuest()
        {
            using var host = new HostProcess(Data(), HostProcess.World(), "--host", "27813");
            host.Expect("hosting on 127.0.0.1:27813");
            using HostProcess guest = Guest(27813);
            guest.Expect("map data from the host: 1 edited zones", 180f);
        }

        // A dedicated host loads the zones around its guest, so the edits where the guest walks
        // reach it: the paved ground at -445, -15 on the guest's detailed map.
        [Fact]
        public void ADedicatedHostsTerrainEditsReachTheGuestWhereItWalks()
        {
            using var host = new HostProcess(Data(), HostProcess.World(), "--host", "27814", "--dedicated");
            host.Expect("hosting on 127.0.0.1:27814");
            using HostProcess guest = Guest(27814);
            guest.Send("move -445 -15");
            guest.Expect("map data from the host: 1 edited zones", 180f);
            guest.Send("map");
            string shown = guest.LookUntil(s => s.Contains(", paint 0 0 255 0"), 60f, "point -445 -15", "show");
            Assert.Matches(@"detailed map at -445, -15: height [0-9.]+, paint 0 0 255 0", shown);
        }
    }
}
