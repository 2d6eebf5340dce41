/*
 * Adds a navigator console command and turns its subcommands into calls on Session, printing the
 * results to the console. Handle checks the config switch, splits the verb from the remaining
 * words, answers sync at once, and otherwise needs Session.BuildNow to succeed before dispatching.
 * Typed type names are resolved through Search.Match, and nearest and reset need that search to
 * settle on exactly one kind. done works from Session.Last and then shows the nearest remaining
 * entry of the same kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    // Console access to the navigator.
    internal static class Commands
    {
        private const string Usage = "navigator count | types [text] | nearest <type> | done | undo | reset <type> | sync | importlegacy";

        /// <summary>
        /// Set on the first Register call so later calls do not construct a second navigator
        /// command.
        /// </summary>
        private static bool _registered;
        private const int ListLimit = 40;

        internal static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;
            new Terminal.ConsoleCommand("navigator", Usage, Handle);
        }

        private static void Handle(Terminal.ConsoleEventArgs args)
        {
            Terminal say = args.Context;
            if (!Plugin.Enabled.Value)
            {
                say.AddString("Valheim Navigator is off in its config.");
                return;
            }
            // args[1] is the word after navigator, lowercased so case does not matter; everything
            // from args[2] on is joined with single spaces into one query, so navigator nearest
            // troll cave gives the query troll cave.
            string verb = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            string rest = args.Length > 2 ? string.Join(" ", args.Args.Skip(2)) : "";

            // Handled before the location list is needed.
            if (verb == "sync")
            {
                WorldSync.Retry();
                say.AddString(WorldSync.Status);
                return;
            }
            // Every verb below reads Session data, so a false result stops here with
            // Session.Problem or, when that is null, a generic hint.
            if (!Session.BuildNow())
            {
                say.AddString(Session.Problem ?? "Valheim Navigator has no location list yet, load a world first.");
                return;
            }

            switch (verb)
            {
                case "count":
                    Count(say);
                    break;
                case "types":
                    Types(say, rest);
                    break;
                case "nearest":
                    Pick(say, rest);
                    break;
                case "done":
                    Done(say);
                    break;
                case "undo":
                    Undo(say);
                    break;
                case "reset":
                    Reset(say, rest);
                    break;
                case "importlegacy":
                    say.AddString("Imported " + Session.ImportLegacy().ToString() + " matching completion marks. Original files were kept.");
                    break;
                // An empty or unknown verb prints the usage line.
                default:
                    say.AddString(Usage);
                    break;
            }
        }

        private static void Count(Terminal say)
        {
            List<Entry> entries = Session.Entries;
            say.AddString(string.Format("Navigator: {0} locations, {1} placed, {2} kinds, indexed in {3:F1} ms, worst slice {4:F2} ms",
                entries.Count, entries.Count(e => e.Placed), Session.Kinds.Count, Session.BuildMilliseconds, Session.WorstSliceMilliseconds));
            foreach (string category in Categories.Order)
            {
                int count = entries.Count(e => e.Category == category);
                if (count > 0)
                {
                    say.AddString(string.Format("   {0} {1}", Categories.Titles[category], count));
                }
            }
            List<string> missing = Session.Unclassified;
            if (missing.Count > 0)
            {
                // At most ten unclassified names are listed; with 13 the line ends after the first
                // ten with and 3 more.
                say.AddString("   no category yet for " + string.Join(", ", missing.Take(10)) + (missing.Count > 10 ? " and " + (missing.Count - 10) + " more" : ""));
            }
        }

        private static List<KindData> Matches(string query)
        {
            return Search.Match(Session.Kinds.Values, query);
        }

        private static void Types(Terminal say, string query)
        {
            List<KindData> matches = Matches(query);
            if (matches.Count == 0)
            {
                say.AddString("Navigator: no type matches '" + query + "'.");
                return;
            }
            // Output is capped at ListLimit; 55 matches print 40 lines and then 15 more.
            foreach (KindData kind in matches.Take(ListLimit))
            {
                say.AddString(string.Format("   {0}: {1}, {2} of {3} done", Categories.Titles[kind.Category], kind.Kind, kind.Done, kind.Items.Count));
            }
            if (matches.Count > ListLimit)
            {
                say.AddString(string.Format("   {0} more, add words to narrow it down", matches.Count - ListLimit));
            }
        }

        /// <summary>
        /// Returns the single kind a query names, or null after printing why: usage for a blank
        /// query, a hint when nothing matches, or the match count and up to eight names when
        /// several match. Callers act only on a non-null result.
        /// </summary>
        private static KindData One(Terminal say, string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                say.AddString(Usage);
                return null;
            }
            List<KindData> matches = Matches(query);
            if (matches.Count == 0)
            {
                say.AddString("Navigator: no type matches '" + query + "'. Try navigator types.");
                return null;
            }
            if (matches.Count > 1)
            {
                say.AddString("Navigator: '" + query + "' matches " + matches.Count.ToString() + " types, add words or use one of");
                foreach (KindData kind in matches.Take(8))
                {
                    say.AddString("   " + kind.Kind);
                }
                return null;
            }
            return matches[0];
        }

        private static void Pick(Terminal say, string query)
        {
            KindData kind = One(say, query);
            if (kind != null)
            {
                Show(say, kind);
            }
        }

        private static void Show(Terminal say, KindData kind)
        {
            // The player check comes before Session.Find, so with no character in the world
            // nothing is searched.
            if (Session.PlayerPosition() == null)
            {
                say.AddString("Valheim Navigator needs your character in the world.");
                return;
            }
            Found found = Session.Find(kind);
            // A null from Find is reported as every entry of the kind being done, with reset as
            // the way to start over.
            if (found == null)
            {
                say.AddString("Navigator: every " + kind.Kind + " is done, navigator reset " + kind.Kind + " starts again.");
                return;
            }
            Entry entry = found.Entry;
            // A possible site is one of several candidate spots.
            string possible = entry.Possible ? string.Format(", possible site, 1 of {0}", entry.Candidates) : "";
            say.AddString(string.Format("Navigator: nearest {0} not done is {1:F0} m {2}, x {3:F0} z {4:F0}, {5}{6}. {7} left, {8} done.",
                kind.Kind, found.Distance, found.Direction, entry.X, entry.Z, Categories.Split(entry.Biome), possible, found.Left, found.Done));
            if (Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo(string.Format("nearest {0} {1:F0} m {2} at {3:F0} {4:F0}, {5} left, {6} done",
                    kind.Kind, found.Distance, found.Direction, entry.X, entry.Z, found.Left, found.Done));
            }
        }

        private static void Done(Terminal say)
        {
            Found done = Session.Last;
            if (done == null)
            {
                say.AddString("Navigator: run navigator nearest <type> first.");
                return;
            }
            Entry entry = done.Entry;
            // The message is printed before MarkDoneAndNext and the entry is held in a local, so
            // the reply names the entry that was current when done was typed.
            say.AddString(string.Format("Navigator: {0} at x {1:F0} z {2:F0} marked done.", entry.Kind, entry.X, entry.Z));
            Session.MarkDoneAndNext();
            // entry.Group is passed as the kind, so the reply goes straight on with the nearest
            // remaining entry of it.
            Show(say, entry.Group);
        }

        private static void Undo(Terminal say)
        {
            // Read before Session.Undo runs so the message can still name the entry after the
            // call.
            Entry last = Session.LastDone;
            if (!Session.Undo())
            {
                say.AddString("Navigator: nothing to undo in this session.");
                return;
            }
            say.AddString(string.Format("Navigator: {0} at x {1:F0} z {2:F0} is not done again.", last.Kind, last.X, last.Z));
        }

        private static void Reset(Terminal say, string query)
        {
            KindData kind = One(say, query);
            if (kind == null)
            {
                return;
            }
            // The reply reports the number Session.Reset returns as the count of locations
            // cleared.
            int cleared = Session.Reset(kind);
            say.AddString(string.Format("Navigator: {0} done list cleared, {1} locations.", kind.Kind, cleared));
        }
    }


}
