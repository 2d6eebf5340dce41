using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ValheimNavigator.Tests
{
    // The rules the map layers rest on: the pin limit and Explorer mode in the host, the route's
    // colours, segment clipping, the overlay's colour rules, location ground shaping and the type
    // icons in the test process.
    public class LayerRulesTests
    {
        private static string Rgba(Color32 c) => c.r + " " + c.g + " " + c.b + " " + c.a;

        // The nearest place of each family stays; the rest are counted as hidden, unless the limit is 0.
        [Theory]
        [InlineData(1, true)]
        [InlineData(0, false)]
        public void ThePinLimitHidesAllButTheNearestOfEachFamily(int maxPins, bool hidden)
        {
            string output = HostProcess.Run(LayerTests.Data(LayerTests.AllKinds + "[04 - Markers]\nMaxPins = " + maxPins + "\n"), "map", "show");
            Assert.Equal(hidden, output.Contains("text ValheimNavigator_Markers/HiddenNote: 4 markers hidden by the pin limit. Zoom in or raise Most pins."));
            Assert.Equal(hidden ? 1 : 2, Regex.Matches(output, @"Markers/Count\d+: Burial Chambers").Count);
        }

        // Explorer mode keeps places near explored land or the player; the Ashlands islet is neither.
        [Theory]
        [InlineData(1, false)]
        [InlineData(2, true)]
        public void ExplorerModeHidesPlacesFarFromExploredLand(int mapMode, bool shown)
        {
            string output = HostProcess.Run(LayerTests.Data(LayerTests.AllKinds, mapMode), "map", "wheel -1", "point 350 -1250", "show", "point -200 300", "show");
            Assert.Equal(shown, output.Contains("text ValheimNavigator_Tip/Text: Charred ruin"));
            Assert.Contains("text ValheimNavigator_Tip/Text: Eikthyr", output);
        }

        // Earlier tests win: boiling water, sailing, a portal jump, water, a rock top, then the slope
        // against MaxSlopeDegrees (38) from green to red: 3.8 degrees is a tenth of the way.
        [Theory]
        [InlineData(2, 1, 1, 0, 0f, "176 82 140 245")]
        [InlineData(1, 1, 1, 3, 0f, "46 92 168 245")]
        [InlineData(1, 0, 2, 3, 0f, "170 120 210 110")]
        [InlineData(1, 0, 0, 3, 0f, "93 153 179 245")]
        [InlineData(0, 0, 0, 3, 0f, "205 45 40 245")]
        [InlineData(0, 0, 0, 0, 0.6642f, "144 167 109 245")]
        public void TheRouteColourFollowsTheWayAndTheSlope(int surface, int modeA, int modeB, int source, float rise, string colour)
        {
            InProcess.Load();
            var a = new NavPoint { X = 0f, Z = 0f, Height = 40f, Surface = (NavSurface)surface, Mode = (byte)modeA, Source = (byte)source };
            var b = new NavPoint { X = 10f, Z = 0f, Height = 40f + rise, Mode = (byte)modeB };
            Assert.Equal(colour, Rgba(Layers.RouteColor(a, b)));
        }

        [Fact]
        public void SegmentsAreClippedToTheMapArea()
        {
            var area = new Rect(0f, 0f, 100f, 100f);
            float x0 = -50f, y0 = 50f, x1 = 150f, y1 = 50f;
            Assert.True(Layers.Clip(area, ref x0, ref y0, ref x1, ref y1));
            Assert.Equal((0f, 50f, 100f, 50f), (x0, y0, x1, y1));
            x0 = 50f; y0 = 50f; x1 = 80f; y1 = 150f;
            Assert.True(Layers.Clip(area, ref x0, ref y0, ref x1, ref y1));
            Assert.Equal((50f, 50f, 65f, 100f), (x0, y0, x1, y1));
            x0 = -10f; y0 = -10f; x1 = -5f; y1 = 200f;
            Assert.False(Layers.Clip(area, ref x0, ref y0, ref x1, ref y1));
        }

        // Shallows: red up to the danger depth, amber up to the warning depth (never shallower than
        // the danger one), nothing on land or deeper; lava burns from 0.22 over a soft edge.
        [Fact]
        public void TheOverlayColoursShallowsLavaAndLayers()
        {
            Assert.Equal("196 52 40 165", Rgba(TerrainOverlay.DepthColor(1f, 2f, 4f)));
            Assert.Equal("232 206 72 135", Rgba(TerrainOverlay.DepthColor(3f, 2f, 4f)));
            Assert.Equal("0 0 0 0", Rgba(TerrainOverlay.DepthColor(0f, 2f, 4f)));
            Assert.Equal("0 0 0 0", Rgba(TerrainOverlay.DepthColor(5f, 2f, 4f)));
            Assert.Equal("196 52 40 165", Rgba(TerrainOverlay.DepthColor(1.5f, 2f, 1f)));
            Assert.Equal("0 0 0 0", Rgba(TerrainOverlay.DepthColor(2.5f, 2f, 1f)));
            Assert.Equal((0f, 0.5f, 1f), (TerrainOverlay.LavaDrawn(0.19f), TerrainOverlay.LavaDrawn(0.22f), TerrainOverlay.LavaDrawn(0.25f)));
            Assert.Equal("128 0 128 255", Rgba(TerrainOverlay.Over(new Color(1f, 0f, 0f, 1f), new Color(0f, 0f, 1f, 0.5f))));
            Assert.Equal("0 0 0 0", Rgba(TerrainOverlay.Over(Color.clear, Color.clear)));
        }

        // A round level sets the ground within its radius to the level height, a square one within
        // the radius rounded up, and smoothing pulls towards it by 1 - (distance / radius)^power.
        [Fact]
        public void LocationShapingLevelsAndSmoothsTheGround()
        {
            var round = new[] { new LocationShaping.Mod { Cx = 0, Cz = 0, Y = 50f, Level = true, LevelRadius = 12f } };
            Assert.Equal(50f, LocationShaping.Apply(round, 8, 8, 40f));
            Assert.Equal(40f, LocationShaping.Apply(round, 10, 10, 40f));
            var square = new[] { new LocationShaping.Mod { Cx = 0, Cz = 0, Y = 50f, Level = true, Square = true, LevelRadius = 2.3f } };
            Assert.Equal(50f, LocationShaping.Apply(square, 3, -3, 40f));
            Assert.Equal(40f, LocationShaping.Apply(square, 4, 0, 40f));
            var smooth = new[] { new LocationShaping.Mod { Cx = 0, Cz = 0, Y = 50f, Smooth = true, SmoothRadius = 10f, Power = 3f } };
            Assert.Equal(48.75f, LocationShaping.Apply(smooth, 5, 0, 40f), 3);
            Assert.Equal(40f, LocationShaping.Apply(smooth, 11, 0, 40f));
        }

        // A word of the kind picks the icon first (the first in the list wins), else the category.
        [Theory]
        [InlineData("Burial tower", "dungeons", 1)]
        [InlineData("Haldor", "traders", 10)]
        [InlineData("Abandoned house", "camps", 0)]
        public void TypeIconsComeFromTheKindOrCategory(string kind, string category, int code)
        {
            Assert.Equal(code, TypeSymbols.Code(new Entry { Kind = kind, Category = category }));
        }
    }
}
