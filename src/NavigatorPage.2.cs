/*
 * The route tab builds rows that each show a choice held by the navigator or the settings, flip or
 * cycle it when pressed, and then call Navigator.Recalculate so the route follows the new choice.
 * Build must run before Show or Frame, because those two refresh the switches and labels it
 * creates. Show refreshes every switch and then calls Frame, which rewrites only the target and
 * status text. The Calculate, Cancel and Clear buttons each call the navigator and then Show, so
 * the rows and the status reflect the result at once.
 */
using System;
using TMPro;
using UnityEngine;

namespace ValheimNavigator
{
    // The route tab: the target, the travel choices, the buttons that run the search and its status.
    internal sealed class NavigatorPage : Page
    {
        private TMP_Text _target;
        private TMP_Text _status;
        private Ui.Switch _mode;
        private Ui.Switch _sail;
        private Ui.Switch _boat;
        private Ui.Switch _more;
        private Ui.Switch _detail;
        private Ui.Switch _ore;

        internal override string Title { get { return "Route"; } }

        internal override void Build(Transform parent)
        {
            _target = Ui.Label(parent, "Target", 0f, 0f, 316f, 55f, 18f, TextAlignmentOptions.TopLeft, Ui.Ink);
            _target.textWrappingMode = TextWrappingModes.Normal;
            _mode = Ui.Row(parent, "Mode", "Route mode", 0f, 58f, 316f,
                () => Navigator.Comfortable ? "Comfort" : "Shortest",
                () => Navigator.Comfortable,
                () =>
                {
                    Navigator.Comfortable = !Navigator.Comfortable;
                    Navigator.Recalculate();
                });
            // The label shows "More sail" below 0.9 and "More walk" above 1.1, and the row is
            // highlighted whenever the bias is more than 0.1 away from 1.
            _sail = Ui.Row(parent, "SailBias", "Foot or sail", 0f, 94f, 316f,
                () => Settings.SailBias.Value < 0.9f ? "More sail" : Settings.SailBias.Value > 1.1f ? "More walk" : "Balanced",
                () => Mathf.Abs(Settings.SailBias.Value - 1f) > 0.1f,
                () =>
                {
                    // Cycles balanced, more sail, more walk.
                    float[] biases = { 1f, 0.6f, 1.6f };
                    // FindIndex gives -1 for a bias matching none of the three within 0.05, so (−1
                    // + 1) % 3 = 0 resets it to balanced; from 0.6, index 1 moves on to 1.6.
                    int index = Array.FindIndex(biases, bias => Mathf.Abs(bias - Settings.SailBias.Value) < 0.05f);
                    Settings.SailBias.Value = biases[(index + 1) % biases.Length];
                    Navigator.Recalculate();
                });
            // BoatSource 1 means build and 2 nearest; with the ship on and any other BoatSource
            // the label reads "Build", but the next press takes the else branch and turns the ship
            // off.
            _boat = Ui.Row(parent, "Boat", "Boat", 0f, 130f, 316f,
                () => !Settings.UseShip.Value ? "None" : Settings.BoatSource.Value == 2 ? "Nearest" : "Build",
                () => Settings.UseShip.Value,
                () =>
                {
                    // Cycles none, build, nearest.
                    if (!Settings.UseShip.Value)
                    {
                        Settings.UseShip.Value = true;
                        // Turning the boat on always starts from building.
                        Settings.BoatSource.Value = 1;
                    }
                    else if (Settings.BoatSource.Value == 1)
                    {
                        Settings.BoatSource.Value = 2;
                    }
                    else
                    {
                        Settings.UseShip.Value = false;
                    }
                    Navigator.Recalculate();
                });
            _detail = Ui.Row(parent, "RouteDetail", "Detail", 161f, 166f, 155f,
                () => Settings.LoadedTerrain.Value ? "Detailed" : "Fast",
                () => Settings.LoadedTerrain.Value,
                () =>
                {
                    Settings.LoadedTerrain.Value = !Settings.LoadedTerrain.Value;
                    Navigator.Recalculate();
                });
            _more = Ui.Row(parent, "MoreBoats", "More boats", 0f, 166f, 155f,
                () => Settings.MoreBoats.Value ? "Yes" : "No",
                () => Settings.MoreBoats.Value,
                () =>
                {
                    Settings.MoreBoats.Value = !Settings.MoreBoats.Value;
                    Navigator.Recalculate();
                });
            // The row counts portals as in use only while RoutePortals is on and no ore is
            // carried, and pressing flips that combined state.
            _ore = Ui.Row(parent, "UsePortals", "Portals", 0f, 202f, 316f,
                () => Settings.RoutePortals.Value && !Settings.CarryingOre.Value ? "Use" : "Don't use",
                () => Settings.RoutePortals.Value && !Settings.CarryingOre.Value,
                () =>
                {
                    bool inUse = Settings.RoutePortals.Value && !Settings.CarryingOre.Value;
                    Settings.RoutePortals.Value = !inUse;
                    if (!inUse)
                    {
                        // Turning portals on also clears CarryingOre, since otherwise the row
                        // would still read "Don't use"; turning them off leaves CarryingOre as it
                        // was.
                        Settings.CarryingOre.Value = false;
                    }
                    Navigator.Recalculate();
                });
            // The three buttons share this out variable, and none of them reads it.
            TMP_Text label;
            Ui.Tag(parent, "Calculate", "Calculate", 0f, 242f, 112f, 32f, 15f, TextAlignmentOptions.Midline, () =>
            {
                Navigator.Start();
                Show();
            }, out label);
            Ui.Tag(parent, "Cancel", "Cancel", 118f, 242f, 92f, 32f, 15f, TextAlignmentOptions.Midline, () =>
            {
                Navigator.Cancel();
                Show();
            }, out label);
            Ui.Tag(parent, "ClearRoute", "Clear", 216f, 242f, 100f, 32f, 15f, TextAlignmentOptions.Midline, () =>
            {
                Navigator.Clear();
                Show();
            }, out label);
            _status = Ui.Label(parent, "Status", 0f, 282f, 316f, 166f, 14f, TextAlignmentOptions.TopLeft, Ui.Ink);
            _status.textWrappingMode = TextWrappingModes.Normal;
            TMP_Text legend = Ui.Label(parent, "Legend", 0f, 450f, 316f, 90f, 11f, TextAlignmentOptions.TopLeft, Ui.Dim);
            legend.textWrappingMode = TextWrappingModes.Normal;
            legend.text = "Line color: green flat, brown steep, dark blue sailing, light blue swimming or wading, magenta boiling Ashlands water, violet rings mark the portals to take. Boat: Build at the best shore, or walk to your Nearest ship.\nKnown sea rocks are avoided. Unknown spires, trees and buildings can block a route. Travel time is an estimate.";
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

        /// <summary>
        /// Frame changes only the two text labels; switch states change on screen only through
        /// Show.
        /// </summary>
        internal override void Frame()
        {
            _target.text = Navigator.Name;
            _status.text = Navigator.Summary();
        }
    }
}
