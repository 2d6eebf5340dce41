/*
 * Builds the route page: a target label, six switch rows, three buttons, a status area and a
 * legend. Each row reads its text and highlight from Settings or Navigator, and each click changes
 * a setting and then calls Navigator.Recalculate. Show refreshes every row and then calls Frame,
 * which rewrites the target name and route summary, so Build must run before either.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    // Your plan: where it wants to go, how it picks the way, and which boat it would build.
    internal sealed class NavigatorPage : Page
    {
        internal override string Title => "Route";

        private TMP_Text _target;
        private TMP_Text _status;
        private Ui.Switch _mode;
        private Ui.Switch _sail;
        private Ui.Switch _boat;
        private Ui.Switch _more;
        private Ui.Switch _detail;
        private Ui.Switch _ore;

        internal override void Build(Transform parent)
        {
            _target = Ui.Label(parent, "Target", 0, 0, 316, 55, 18, TextAlignmentOptions.TopLeft, Ui.Ink);
            // Wrapping lets long target names break across lines instead of running on one line.
            _target.textWrappingMode = TextWrappingModes.Normal;

            _mode = Ui.Row(parent, "Mode", "Route mode", 0, 58, 316,
                () => Navigator.Comfortable ? "Comfort" : "Shortest",
                () => Navigator.Comfortable,
                () => { Navigator.Comfortable = !Navigator.Comfortable; Navigator.Recalculate(); });

            // Values below 0.9 read More sail because StepSeconds multiplies sailing time by the
            // bias, so 0.6 makes boat legs cheaper than walking.
            _sail = Ui.Row(parent, "SailBias", "Foot or sail", 0, 94, 316,
                () => Settings.SailBias.Value < 0.9f ? "More sail" : Settings.SailBias.Value > 1.1f ? "More walk" : "Balanced",
                () => Mathf.Abs(Settings.SailBias.Value - 1f) > 0.1f,
                () => {
                    float[] steps = { 1f, 0.6f, 1.6f };
                    // Cycles 1, 0.6, 1.6 and back to 1. A value matching none of these gives index
                    // -1, so the next value is steps[0], which is 1.
                    int at = Array.FindIndex(steps, s => Mathf.Abs(s - Settings.SailBias.Value) < 0.05f);
                    Settings.SailBias.Value = steps[(at + 1) % steps.Length];
                    Navigator.Recalculate();
                });

            // off, built ship, or the nearest ship that exists now
            _boat = Ui.Row(parent, "Boat", "Boat", 0, 130, 316,
                () => !Settings.UseShip.Value ? "None" : Settings.BoatSource.Value == 2 ? "Nearest" : "Build",
                () => Settings.UseShip.Value,
                () => {
                    // Cycle: None turns on with source 1 (Build), Build moves to source 2
                    // (Nearest), and Nearest turns the ship off. Any source other than 2 reads as
                    // Build.
                    if (!Settings.UseShip.Value) { Settings.UseShip.Value = true; Settings.BoatSource.Value = 1; }
                    else if (Settings.BoatSource.Value == 1) Settings.BoatSource.Value = 2;
                    else Settings.UseShip.Value = false;
                    Navigator.Recalculate();
                });

            _detail = Ui.Row(parent, "RouteDetail", "Detail", 161, 166, 155,
                () => Settings.LoadedTerrain.Value ? "Detailed" : "Fast",
                () => Settings.LoadedTerrain.Value,
                () => { Settings.LoadedTerrain.Value = !Settings.LoadedTerrain.Value; Navigator.Recalculate(); });

            _more = Ui.Row(parent, "MoreBoats", "More boats", 0, 166, 155,
                () => Settings.MoreBoats.Value ? "Yes" : "No",
                () => Settings.MoreBoats.Value,
                () => { Settings.MoreBoats.Value = !Settings.MoreBoats.Value; Navigator.Recalculate(); });

            // portals are off while carrying ore
            _ore = Ui.Row(parent, "UsePortals", "Portals", 0, 202, 316,
                () => Settings.RoutePortals.Value && !Settings.CarryingOre.Value ? "Use" : "Don't use",
                () => Settings.RoutePortals.Value && !Settings.CarryingOre.Value,
                () => {
                    // The row counts as on only while portals are enabled and no ore is carried.
                    // Switching it on also clears CarryingOre so the row shows on, while switching
                    // it off leaves CarryingOre as it was.
                    bool was = Settings.RoutePortals.Value && !Settings.CarryingOre.Value;
                    Settings.RoutePortals.Value = !was;
                    if (!was) Settings.CarryingOre.Value = false;
                    Navigator.Recalculate();
                });

            // Each button calls Show after its Navigator action, so the rows and status show the
            // new state at once.
            Ui.Tag(parent, "Calculate", "Calculate", 0, 242, 112, 32, 15, TextAlignmentOptions.CenterGeoAligned,
                () => { Navigator.Start(); Show(); }, out _);
            Ui.Tag(parent, "Cancel", "Cancel", 118, 242, 92, 32, 15, TextAlignmentOptions.CenterGeoAligned,
                () => { Navigator.Cancel(); Show(); }, out _);
            Ui.Tag(parent, "ClearRoute", "Clear", 216, 242, 100, 32, 15, TextAlignmentOptions.CenterGeoAligned,
                () => { Navigator.Clear(); Show(); }, out _);

            _status = Ui.Label(parent, "Status", 0, 282, 316, 166, 14, TextAlignmentOptions.TopLeft, Ui.Ink);
            // Wrapping keeps multi-line route summaries readable within the label.
            _status.textWrappingMode = TextWrappingModes.Normal;
            var legend = Ui.Label(parent, "Legend", 0, 450, 316, 90, 11, TextAlignmentOptions.TopLeft, Ui.Dim);
            legend.textWrappingMode = TextWrappingModes.Normal;
            legend.text =
                "Line color: green flat, brown steep, red over big rocks, dark blue sailing, " +
                "light blue swimming or wading, magenta boiling Ashlands water, " +
                "violet rings mark the portals to take. " +
                "Boat: Build at the best shore, or walk to your Nearest ship.\n" +
                "Spires, sea rocks, trees and buildings can block a route. " +
                "Travel time is an estimate.";
        }

        internal override void Show()
        {
            _mode.Refresh();
            _sail.Refresh();
            _boat.Refresh();
            _more.Refresh();
            _detail.Refresh();
            _ore.Refresh();
            Frame();
        }

        internal override void Frame()
        {
            // Rewrites only the two text labels and leaves the rows untouched; Show handles both.
            _target.text = Navigator.Name;
            _status.text = Navigator.Summary();
        }
    }
}
