/*
 * Keeps a list of known portals, rebuilt at most once per given number of seconds, and finds
 * entries in it by words near a point. Refresh first takes the portals WorldSync shares, then
 * walks every portal object in ZDOMan's private per-sector registry. A registry object whose uid
 * string equals a listed id replaces that entry in place; other objects are appended. Positions
 * maps ids to list indexes for this merge. Version goes up on each rebuild and on Forget, so
 * readers can notice the list changed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimNavigator
{
    internal static class Portals
    {
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>> Registry =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>("m_portalObjects");

        private static readonly int TagHash = "tag".GetStableHashCode();
        internal static int Version;
        /// <summary>
        /// Starts far in the past, so the first Refresh always rebuilds; Forget resets it the same
        /// way.
        /// </summary>
        private static float _last = -1000f;
        private static readonly Dictionary<string, int> Positions = new Dictionary<string, int>();
        internal static readonly List<PortalInfo> List = new List<PortalInfo>();

        internal static void Refresh(float seconds)
        {
            float now = Time.realtimeSinceStartup;
            // Throttled on real time; e.g. with seconds 5, a call made 3 seconds after the last
            // rebuild returns with the list unchanged.
            if (now - _last < seconds)
            {
                return;
            }
            _last = now;

            List.Clear();
            Positions.Clear();
            ZDOMan zdos = ZDOMan.instance;
            // Without a ZDOMan instance only the shared portals are listed.
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>> registry = zdos != null ? Registry(zdos) : null;
            foreach (WorldObject obj in WorldSync.SharedPortals)
            {
                Positions[obj.Id] = List.Count;
                List.Add(new PortalInfo { Id = obj.Id, Tag = obj.Name, X = obj.X, Y = obj.Y, Z = obj.Z });
            }
            if (registry != null)
            {
                foreach (List<ZDO> zone in registry.Values)
                {
                    foreach (ZDO zdo in zone)
                    {
                        Vector3 p = zdo.GetPosition();
                        string id = zdo.m_uid.ToString();
                        // The tag is read from the ZDO string stored under the stable hash of
                        // "tag", with an empty default.
                        PortalInfo info = new PortalInfo { Id = id, Tag = zdo.GetString(TagHash, ""), X = p.x, Y = p.y, Z = p.z };
                        if (Positions.TryGetValue(id, out int at))
                        {
                            List[at] = info;
                        }
                        else
                        {
                            Positions[id] = List.Count;
                            List.Add(info);
                        }
                    }
                }
            }
            Version++;
        }

        internal static void Forget()
        {
            List.Clear();
            _last = -1000f;
            Version++;
        }

        internal static List<PortalInfo> Match(string query, float x, float z, int limit)
        {
            // A null or blank query gives no words, so every portal matches.
            string[] words = (query ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            List<PortalInfo> found = new List<PortalInfo>();
            foreach (PortalInfo portal in List)
            {
                string tag = (portal.Tag ?? "").ToLowerInvariant();
                bool all = true;
                foreach (string word in words)
                {
                    // A word matches if it appears in the lowercased tag or inside the word
                    // "portal"; e.g. "Home Port" splits into home and port, and a tag "homebase"
                    // matches both.
                    if (!tag.Contains(word) && !"portal".Contains(word))
                    {
                        all = false;
                        break;
                    }
                }
                if (all)
                {
                    found.Add(portal);
                }
            }
            // Sorted by squared distance from (x, z) in the x-z plane, ignoring height, then cut
            // to the nearest limit entries.
            found.Sort((a, b) => ((a.X - x) * (a.X - x) + (a.Z - z) * (a.Z - z)).CompareTo((b.X - x) * (b.X - x) + (b.Z - z) * (b.Z - z)));
            if (found.Count > limit)
            {
                found.RemoveRange(limit, found.Count - limit);
            }
            return found;
        }
    }
}
