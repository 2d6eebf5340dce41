/*
 * Maps each zone name the game uses to a category key and a readable name for the navigator's
 * lists. Classify tries the anchored rule patterns in table order and takes the first match. With
 * no match it files the name under "other" and builds a name with Split, and runestones also keep
 * the part of the name their pattern captures. Every result, fallbacks included, goes into a
 * static cache keyed by zone name, so each name is matched against the table once. Order sets the
 * listing sequence of category keys and Titles gives their display text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    // How each zone name gets filed. Matched against the whole name the game uses.
    internal static class Categories
    {
        /// <summary>
        /// One table entry: a pattern, the category key it files matching names under, and the
        /// display name they get.
        /// </summary>
        internal sealed class Rule
        {
            internal readonly string Pattern;
            internal readonly string Category;
            internal readonly string Name;
            internal readonly Regex Expression;

            internal Rule(string pattern, string category, string name)
            {
                Pattern = pattern;
                Category = category;
                Name = name;
                // The pattern is wrapped in a non-capturing group and anchored at both ends, so it
                // must match the whole zone name; without the group an alternation like a|b would
                // anchor only its outer branches. ECMAScript mode limits \d to ASCII digits and \w
                // to ASCII letters, digits and underscore.
                Expression = new Regex("^(?:" + pattern + ")$", RegexOptions.ECMAScript);
            }
        }

        // The order categories are listed in.
        internal static readonly string[] Order =
        {
            "spawn", "bosses", "traders", "quests", "dungeons", "caves", "spawners", "settlements", "dvergr",
            "materials", "runestones", "rare", "camps", "ruins", "other",
        };

        /// <summary>
        /// Keyed by the same strings as Order and indexed directly by the console commands, so
        /// every category a rule names needs an entry here or the lookup throws.
        /// </summary>
        internal static readonly Dictionary<string, string> Titles = new Dictionary<string, string>
        {
            { "spawn", "Spawn" }, { "bosses", "Bosses" }, { "traders", "Traders" }, { "quests", "Quest sites" },
            { "dungeons", "Dungeons" }, { "caves", "Caves" }, { "spawners", "Spawners" }, { "settlements", "Settlements" },
            { "dvergr", "Dvergr" }, { "materials", "Materials" }, { "runestones", "Runestones" }, { "rare", "Rare finds" },
            { "camps", "Camps" }, { "ruins", "Ruins" }, { "other", "Other" },
        };

        /// <summary>
        /// Scanned top to bottom, and the first match wins. Because every pattern is anchored,
        /// close neighbours stay apart: CharredTowerRuins1_dvergr matches only the dvergr rule,
        /// CharredTowerRuins1 only the ruins rule, and StoneTowerRuins05_leet never fits the
        /// StoneTowerRuins\d+(_sunk)? ruins rule.
        /// </summary>
        internal static readonly Rule[] Rules =
        {
            new Rule("StartTemple", "spawn", "Sacrificial stones"),
            new Rule("Eikthyrnir", "bosses", "Eikthyr"),
            new Rule("GDKing", "bosses", "The Elder"),
            new Rule("Bonemass", "bosses", "Bonemass"),
            new Rule("Dragonqueen", "bosses", "Moder"),
            new Rule("GoblinKing", "bosses", "Yagluth"),
            new Rule("Mistlands_DvergrBossEntrance1", "bosses", "The Queen"),
            new Rule("FaderLocation", "bosses", "Fader"),
            new Rule("DN_Bossroom", "bosses", "Deep North boss"),
            new Rule("Vendor_BlackForest", "traders", "Haldor"),
            new Rule("Hildir_camp", "traders", "Hildir"),
            new Rule("BogWitch_Camp", "traders", "Bog Witch"),
            new Rule("Hildir_crypt", "quests", "Smouldering Tomb"),
            new Rule("Hildir_cave", "quests", "Howling Cavern"),
            new Rule("Hildir_plainsfortress", "quests", "Sealed Tower"),
            new Rule(@"Crypt\d", "dungeons", "Burial Chambers"),
            new Rule(@"SunkenCrypt\d", "dungeons", "Sunken Crypt"),
            new Rule(@"MountainCave\d+", "dungeons", "Frost Cave"),
            new Rule(@"Mistlands_DvergrTownEntrance\d", "dungeons", "Infested Mine"),
            new Rule("CharredFortress", "dungeons", "Charred Fortress"),
            new Rule(@"TrollCave\d+", "caves", "Troll Cave"),
            new Rule("BearCave", "caves", "Bear Cave"),
            new Rule(@"MorgenHole\d", "caves", "Morgen Hole"),
            new Rule(@"TheHole\d+", "caves", "The Hole"),
            new Rule(@"Greydwarf_camp\d", "spawners", "Greydwarf nest camp"),
            new Rule(@"Grave1", "spawners", "Swamp grave"),
            new Rule("CharredStone_Spawner", "spawners", "Charred spawner"),
            new Rule("VoltureNest", "spawners", "Volture nest"),
            new Rule("FireHole", "spawners", "Surtling fire hole"),
            new Rule(@"GoblinCamp\d", "settlements", "Fuling village"),
            new Rule(@"WoodVillage\d", "settlements", "Draugr village"),
            new Rule(@"StoneTower\d", "settlements", "Fuling tower"),
            new Rule(@"NorthVillage", "settlements", "Northern village"),
            new Rule("MorkBorg", "settlements", "Mork Borg"),
            new Rule("LumberCamp", "settlements", "Lumber camp"),
            new Rule(@"DN_hut\d+", "settlements", "Northern hut"),
            new Rule(@"Mistlands_Harbour\d", "dvergr", "Dvergr harbour"),
            new Rule(@"Mistlands_Lighthouse\d_new", "dvergr", "Dvergr lighthouse"),
            new Rule(@"Mistlands_Excavation\d", "dvergr", "Dvergr excavation"),
            new Rule(@"Mistlands_GuardTower\d_new", "dvergr", "Dvergr guard tower"),
            new Rule(@"Mistlands_RoadPost\d", "dvergr", "Dvergr road post"),
            new Rule(@"CharredTowerRuins\d_dvergr", "dvergr", "Dvergr outpost"),
            new Rule(@"TarPit\d(_\d)?", "materials", "Tar pit"),
            new Rule(@"InfestedTree\d+", "materials", "Guck tree"),
            new Rule(@"DrakeNest\d+", "materials", "Drake nest"),
            new Rule(@"Mistlands_Giant\d", "materials", "Giant remains"),
            new Rule("LeviathanLava", "materials", "Lava leviathan"),
            new Rule(@"ShipWreck\d+(_DN)?", "materials", "Shipwreck"),
            new Rule(@"FrozenShip\d+_DN", "materials", "Frozen ship"),
            new Rule(@"Runestone_(\w+)", "runestones", "Runestone"),
            new Rule("DrakeLorestone", "runestones", "Drake lore stone"),
            new Rule("AncientUpgradeStation", "rare", "Ancient upgrade station"),
            new Rule(@"PlaceofMystery\d", "rare", "Place of mystery"),
            new Rule("BigRockClearing", "rare", "Big rock clearing"),
            new Rule("StoneTowerRuins05_leet", "rare", "Stone tower ruin (rare)"),
            new Rule("CombatRuin01", "rare", "Combat ruin"),
            new Rule(@"WoodHouse\d+", "camps", "Abandoned house"),
            new Rule(@"WoodFarm\d", "camps", "Abandoned farm"),
            new Rule(@"SwampHut\d(_\d)?", "camps", "Swamp hut"),
            new Rule(@"GoblinHut\d+", "camps", "Goblin hut"),
            new Rule(@"AbandonedLogCabin\d+", "camps", "Log cabin"),
            new Rule(@"SwampWell\d", "camps", "Swamp well"),
            new Rule(@"MountainWell\d", "camps", "Mountain well"),
            new Rule(@"Ruin\d", "ruins", "Ruin"),
            new Rule(@"StoneHouse\d", "ruins", "Stone house ruin"),
            new Rule(@"StoneTowerRuins\d+(_sunk)?", "ruins", "Stone tower ruin"),
            new Rule(@"SwampRuin\d", "ruins", "Swamp ruin"),
            new Rule(@"MountainGrave\d+", "ruins", "Mountain grave"),
            new Rule(@"Mistlands_GuardTower\d_ruined_new\d?", "ruins", "Ruined guard tower"),
            new Rule(@"Mistlands_Viaduct\d", "ruins", "Viaduct"),
            new Rule(@"Mistlands_Statue\d", "ruins", "Giant statue"),
            new Rule(@"Mistlands_StatueGroup\d", "ruins", "Statue group"),
            new Rule(@"Mistlands_Swords\d", "ruins", "Giant swords"),
            new Rule(@"Mistlands_RockSpire\d", "ruins", "Rock spire"),
            new Rule("AshlandRuins", "ruins", "Ashlands ruin"),
            new Rule(@"CharredRuins\d", "ruins", "Charred ruin"),
            new Rule(@"CharredTowerRuins\d", "ruins", "Charred tower ruin"),
            new Rule("FortressRuins", "ruins", "Fortress ruin"),
            new Rule("SulfurArch", "ruins", "Sulfur arch"),
            new Rule("NorthMemorialPlace", "ruins", "Memorial"),
            new Rule(@"DN_gammeltrollFrac\d+", "ruins", "Fallen troll"),
            new Rule(@"IcePond\d", "ruins", "Ice pond"),
            new Rule(@"Dolmen\d+", "ruins", "Dolmen"),
            new Rule(@"StoneHenge\d", "ruins", "Standing stones"),
            new Rule("StoneCircle", "ruins", "Stone circle"),
            new Rule(@"Waymarker\d+", "ruins", "Waymarker"),
            new Rule(@"ShipSetting\d+", "ruins", "Stone ship"),
        };

        /// <summary>
        /// Holds each zone name already classified, with its category key and display name;
        /// unmatched names are stored too, so a repeat lookup skips the rule scan.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, string>> Cache = new Dictionary<string, KeyValuePair<string, string>>();

        // Puts a space before every capital letter but the first.
        internal static string Split(string text)
        {
            // The lookbehind skips position zero and the lookahead inserts at each capital without
            // consuming it, so BigRockClearing becomes Big Rock Clearing and GDKing becomes G D
            // King.
            return Regex.Replace(text, "(?<!^)(?=[A-Z])", " ");
        }

        /// <summary>
        /// Results leave through out parameters; the cache keeps them as a pair with the category
        /// as key and the name as value.
        /// </summary>
        internal static void Classify(string prefab, out string category, out string name)
        {
            // A cached name returns its earlier result without touching the rules.
            if (Cache.TryGetValue(prefab, out KeyValuePair<string, string> hit))
            {
                category = hit.Key;
                name = hit.Value;
                return;
            }

            // Fallback when no rule matches: category other, and a name with underscores turned
            // into spaces and then split at capitals, so HotSpring2 becomes Hot Spring2.
            category = "other";
            name = Split(prefab.Replace("_", " "));
            foreach (Rule rule in Rules)
            {
                // Match is used rather than IsMatch so a runestone's captured group can be read
                // below.
                Match match = rule.Expression.Match(prefab);
                if (!match.Success)
                {
                    continue;
                }

                category = rule.Category;
                name = rule.Name;
                // A runestone's name carries the suffix of its zone name.
                if (category == "runestones" && match.Groups.Count > 1 && match.Groups[1].Value.Length > 0)
                {
                    // Group 1 holds what follows Runestone_, split at capitals:
                    // Runestone_BlackForest gives Runestone (Black Forest). DrakeLorestone has no
                    // group, so Groups.Count is 1 and it keeps its table name.
                    name = "Runestone (" + Split(match.Groups[1].Value) + ")";
                }
                // Stopping at the first hit gives earlier rules priority over later ones.
                break;
            }
            // Written only here, after category and name are final, including the runestone
            // rename.
            Cache[prefab] = new KeyValuePair<string, string>(category, name);
        }
    }

}
