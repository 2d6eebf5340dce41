using System;
using Xunit;

namespace ValheimNavigator.Tests
{
    // The rules routes are priced by, in the test process: slopes, swimming, sailing with the wind,
    // danger and portals, the ship speeds and the wind forecast, the quick search's partial answers,
    // and the route ground under terrain edits.
    public class RouteRulesTests
    {
        private const float Water = 30f;

        private static NavOptions Options() => new NavOptions { JumpMeters = 12f, MaxSwim = 35f, WaterLevel = Water };

        private static NavPoint Ground(float height, byte rank = 1, NavSurface? surface = null) =>
            new NavPoint { Height = height, Rank = rank, Surface = surface ?? (height < Water ? NavSurface.Water : NavSurface.Land) };

        // A 6 m step: the climb in Comfort costs 1 + 5 x grade^2 more, never the descent; past the slope
        // limit the jump-run costs three times, and past the jump slope there is no way.
        [Theory]
        [InlineData(3f, false, 1.677051f)]
        [InlineData(3f, true, 3.773365f)]
        [InlineData(-3f, true, 1.677051f)]
        [InlineData(6f, false, 6.363961f)]
        [InlineData(8f, false, float.PositiveInfinity)]
        public void SlopesCostTheClimbAndCloseWhatIsTooSteep(float rise, bool comfortable, float seconds)
        {
            var options = Options();
            options.Comfortable = comfortable;
            Assert.Equal(seconds, new NavTerrain(null, options).StepSeconds(Ground(40f), Ground(40f + rise), 6f, NavTerrain.Walk, false), 3);
        }

        // A steep run (grade 1) adds up across steps: 12 m is jump-run, 18 m is longer than JumpMeters.
        [Theory]
        [InlineData(12f, true)]
        [InlineData(18f, false)]
        public void ASteepRunLongerThanJumpMetersIsClosed(float run, bool open)
        {
            var terrain = new NavTerrain((x, z) => Ground(40f + x), Options());
            Assert.Equal(open, terrain.Edge(0f, 0f, run, 0f, NavTerrain.Walk, out _));
        }

        // Surfaces: 1 water, 2 boiling Ashlands water.
        // Swimming deep water costs SwimPenalty times the swim, wading a little more than walking;
        // boiling water twenty times, the Swamp's water three times in Comfort only.
        [Theory]
        [InlineData(29f, 1, false, 1, 1.95f)]
        [InlineData(20f, 1, false, 2, 300f)]
        [InlineData(20f, 3, true, 1, 45f)]
        [InlineData(20f, 3, false, 1, 15f)]
        public void SwimmingAndWadingCostByDepthHeatAndSwamp(float seabed, byte rank, bool comfortable, int surface, float seconds)
        {
            var options = Options();
            options.Comfortable = comfortable;
            var water = Ground(seabed, rank, (NavSurface)surface);
            Assert.Equal(seconds, new NavTerrain(null, options).StepSeconds(water, water, 6f, NavTerrain.Walk, false), 3);
        }

        // An unbroken swim may be MaxSwimMeters long, no longer.
        [Theory]
        [InlineData(30f, true)]
        [InlineData(48f, false)]
        public void ASwimLongerThanMaxSwimIsClosed(float swim, bool open)
        {
            var terrain = new NavTerrain((x, z) => Ground(20f), Options());
            Assert.Equal(open, terrain.Edge(0f, 0f, swim, 0f, NavTerrain.Walk, out _));
        }

        // Wind blowing to +z at full strength: full speed from astern to abeam, less past 100 degrees,
        // the better of 0.46 of it and the paddle dead into the wind; Moder's power gives full speed on
        // every heading; without the wind the ship sails at SailSpeed.
        [Theory]
        [InlineData(1f, 0f, 1f, false, true, 9.5f)]
        [InlineData(0.8660254f, -0.5f, 1f, false, true, 7.8375f)]
        [InlineData(0f, -1f, 1f, false, true, 4.37f)]
        [InlineData(0f, -1f, 0.05f, false, true, 3.16f)]
        [InlineData(0f, -1f, 1f, true, true, 9.5f)]
        [InlineData(0f, -1f, 1f, false, false, 7f)]
        public void SailingSpeedFollowsTheWind(float dx, float dz, float intensity, bool moder, bool wind, float speed)
        {
            var options = new NavOptions { Wind = wind, WindX = 0f, WindZ = 1f, WindIntensity = intensity, Moder = moder };
            Assert.Equal(speed, options.SailSpeedAlong(dx, dz), 2);
        }

        // A boat needs water as deep as the ship's draft, except beside the ship, and boiling water
        // only with a heat-proof hull; sailing seconds follow the wind and SailBias.
        [Theory]
        [InlineData(20f, 1, false, false, 0.5f, 0.631579f)]
        [InlineData(29.5f, 1, false, false, 1f, float.PositiveInfinity)]
        [InlineData(29.5f, 1, true, false, 1f, 0.631579f)]
        [InlineData(20f, 2, false, false, 1f, float.PositiveInfinity)]
        [InlineData(20f, 2, false, true, 1f, 0.631579f)]
        public void BoatsKeepToDeepEnoughAndCoolWaterUnlessHeatProof(float seabed, int surface, bool nearShip, bool heatProof, float bias, float seconds)
        {
            var options = new NavOptions { Wind = true, WindX = 1f, WindZ = 0f, WindIntensity = 1f, HeatProof = heatProof, SailBias = bias, WaterLevel = Water };
            var a = new NavPoint { X = 0f, Height = seabed, Surface = (NavSurface)surface };
            var b = new NavPoint { X = 6f, Height = seabed, Surface = (NavSurface)surface };
            Assert.Equal(seconds * bias, new NavTerrain(null, options).StepSeconds(a, b, 6f, NavTerrain.Sail, nearShip), 3);
        }

        // Stepping onto ground of a biome ranked above DangerRank costs BiomeDangerPenalty times as much,
        // or is closed when danger blocks; stepping off it back to safe ground costs nothing extra.
        [Theory]
        [InlineData((byte)2, (byte)4, false, 6f)]
        [InlineData((byte)2, (byte)4, true, float.PositiveInfinity)]
        [InlineData((byte)4, (byte)2, true, 1.5f)]
        public void HarderBiomesCostTheirPenaltyOrAreClosed(byte from, byte to, bool block, float seconds)
        {
            var options = Options();
            options.DangerRank = 2;
            options.DangerBlock = block;
            Assert.Equal(seconds, new NavTerrain(null, options).StepSeconds(Ground(40f, from), Ground(40f, to), 6f, NavTerrain.Walk, false), 3);
        }

        // Two islands 400 m apart over deep water, a portal pair on them: the route jumps through it;
        // without the pair there is no way across (no boats, a swim is 35 m at most).
        private static NavPoint Islands(float x, float z) =>
            Ground(Math.Abs(z) < 150f && (x >= -400f && x <= 0f || x >= 400f && x <= 800f) ? 35f : 0f);

        private static NavSearch Search(float[] portal, int maxNodes = 160000)
        {
            var options = Options();
            options.MaxNodes = maxNodes;
            if (portal != null) options.Portals.Add(portal);
            var search = new NavSearch(-300f, 0f, 700f, 0f, Islands, options);
            while (!search.Finished) search.Step(1000f);
            return search;
        }

        [Fact]
        public void APortalPairTakesTheRouteAcrossTheSea()
        {
            var search = Search(new[] { -100f, 0f, 500f, 0f });
            Assert.True(search.Reached);
            Assert.Equal(1, search.PortalJumps);
            Assert.Contains(search.Points, p => p.Mode == NavMode.Portal && Math.Abs(p.X - 500f) <= 24f);
            Assert.False(Search(null).Reached);
        }

        // No way to the goal within the node limit: the search says it stopped there (not that it ran
        // out of ground, RouteTests' quick search answer) and shows the closest point it reached.
        [Fact]
        public void AtItsNodeLimitTheSearchSaysSoAndEndsAtTheClosestPoint()
        {
            InProcess.Load();
            var search = Search(null, 40);
            Navigator.Problem = null;
            Navigator.Search = search;
            try
            {
                string summary = Navigator.Summary();
                Assert.StartsWith("Search limit reached. Partial route only\n", summary);
                var end = search.Points[search.Points.Count - 1];
                Assert.Contains("\nEndpoint x " + end.X.ToString("F0") + ", z " + end.Z.ToString("F0"), summary);
            }
            finally
            {
                Navigator.Search = null;
            }
        }

        // Ships from other mods take their speeds from ShipSpeeds (paddle/low/high, high at least low);
        // known kinds by name; anything else sails as a longship and counts as unknown.
        [Theory]
        [InlineData("Karve", "", true, 3.14f, 3.9f, 7f)]
        [InlineData("VikingShip_Ashlands", "", true, 2.5f, 4.65f, 8.9f)]
        [InlineData("WarShip", "Raft=1/1/1, warship=3/5/10", true, 3f, 5f, 10f)]
        [InlineData("WarShip", "WarShip=3/10/5", false, 3.16f, 5f, 9.5f)]
        public void ShipSpeedsComeFromTheListOrTheKind(string prefab, string list, bool known, float paddle, float low, float high)
        {
            InProcess.Load();
            string was = Settings.ShipSpeedList.Value;
            Settings.ShipSpeedList.Value = list;
            try
            {
                Assert.Equal(known, ShipSpeeds.Of(prefab, out float p, out float l, out float h));
                Assert.Equal((paddle, low, high), (p, l, h));
            }
            finally
            {
                Settings.ShipSpeedList.Value = was;
            }
        }

        // The wind ahead is the game's wind at that time, the same whenever it is asked, and asking
        // leaves the game's own random draws as they were.
        [Fact]
        public void TheWindForecastIsFixedByTimeAndLeavesTheRandomDraws()
        {
            var was = EnvMan.instance;
            var env = new UnityEngine.GameObject("Env");
            EnvMan.instance = env.AddComponent<EnvMan>();
            EnvMan.instance.m_windPeriodDuration = 120f;
            EnvMan.instance.m_environment.m_windMax = 1f;
            try
            {
                UnityEngine.Random.InitState(7);
                float next = UnityEngine.Random.value;
                UnityEngine.Random.InitState(7);
                Wind.Sample first = Wind.At(1000.0);
                Assert.Equal(next, UnityEngine.Random.value);
                Wind.Sample again = Wind.At(1000.0);
                Assert.Equal((first.X, first.Z, first.Intensity), (again.X, again.Z, again.Intensity));
                Assert.NotEqual((first.X, first.Z), (Wind.At(1000.0 + 120.0).X, Wind.At(1000.0 + 120.0).Z));
            }
            finally
            {
                EnvMan.instance = was;
                UnityEngine.Object.Destroy(env);
            }
        }

        // The world's terrain edits (two_isles: +2 m at -440, 10 and -1.5 m at -430, -15) are in the
        // ground the route map reads (RouteGround), once the loaded zones are read.
        [Fact]
        public void TerrainEditsRaiseAndLowerTheRouteGround()
        {
            InProcess.Load();
            StandInGame.Load(HostProcess.World(), false);
            TerrainEdits.Clear(true);
            Plugin.Enabled.Value = false;
            try
            {
                for (int tick = 0; tick < 5; tick++)
                {
                    StandInGame.Frame(1.1f);
                    TerrainEdits.Tick();
                }
            }
            finally
            {
                Plugin.Enabled.Value = true;
            }
            var world = WorldGenerator.instance;
            Assert.Equal(2f, RouteStore.Sample(-440, 10).Height - world.GetHeight(-440, 10), 1);
            Assert.Equal(-1.5f, RouteStore.Sample(-430, -16).Height - world.GetHeight(-430, -16), 1);
            Assert.Equal(0f, RouteStore.Sample(-460, 24).Height - world.GetHeight(-460, 24), 1);
        }
    }
}
