/*
 * Keeps a list of player tombstones found by scanning world objects with the tombstone prefab,
 * plus an optional array handed in through SetShared. Tick must be called repeatedly. It clears
 * all state when the ZDOMan instance changes, then advances a scan by at most four iterative steps
 * per call. Once a scan completes, it waits ten seconds before the next one. Version rises
 * whenever the scanned or shared set changes or the state is reset, so readers can compare it with
 * a stored value instead of rebuilding every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimNavigator
{
    /// <summary>
    /// Tombstones of all players in this world, collected by an iterative ZDO scan spread over
    /// a few steps per frame and repeated every few seconds. Tombstones shared by the host are
    /// merged in.
    /// </summary>
    internal static class Tombstones
    {
        internal struct Grave
        {
            internal string Owner;
            internal float X;
            internal float Y;
            internal float Z;
            internal long Died;
        }

        private const string Prefab = "Player_tombstone";

        /// <summary>
        /// Collects ZDOs across calls while a scan is running; it is reused, so it is cleared when
        /// a scan starts and when it ends.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();

        private static List<Grave> _own = new List<Grave>();
        private static Grave[] _shared;
        /// <summary>
        /// -1 means no scan is running; otherwise this is the cursor passed by reference to the
        /// iterative lookup, so a scan resumes where the last call stopped.
        /// </summary>
        private static int _index = -1;
        private static float _next;
        /// <summary>
        /// The manager the current data came from; any other instance, including null, triggers a
        /// full reset.
        /// </summary>
        private static ZDOMan _source;

        private const float ScanSeconds = 10;
        private const int StepsPerFrame = 4;

        internal static void SetShared(Grave[] graves)
        {
            _shared = graves;
            Version++;
        }

        internal static int Version;

        internal static List<Grave> Own => _own;

        internal static void Tick()
        {
            ZDOMan man = ZDOMan.instance;
            if (man != _source)
            {
                _source = man;
                _own = new List<Grave>();
                _index = -1;
                // Zero lets a scan begin on the next call that has a manager, without the
                // ten-second wait.
                _next = 0;
                Found.Clear();
                Version++;
            }

            if (man == null)
            {
                return;
            }

            if (_index < 0)
            {
                if (Time.unscaledTime < _next)
                {
                    return;
                }

                Found.Clear();
                _index = 0;
            }

            for (int step = 0; step < StepsPerFrame; step++)
            {
                // A true return is treated as the end of the scan; until then the loop steps
                // again, up to four times per call, and the next call continues from _index.
                if (man.GetAllZDOsWithPrefabIterative(Prefab, Found, ref _index))
                {
                    var fresh = new List<Grave>(Found.Count);
                    foreach (ZDO zdo in Found)
                    {
                        if (zdo == null || !zdo.IsValid())
                        {
                            continue;
                        }

                        Vector3 p = zdo.GetPosition();
                        // A missing owner becomes an empty string and a missing death time becomes
                        // 0, which the page shows as no age.
                        fresh.Add(new Grave { Owner = zdo.GetString(ZDOVars.s_ownerName, ""), X = p.x, Y = p.y, Z = p.z, Died = zdo.GetLong(ZDOVars.s_timeOfDeath, 0) });
                    }

                    // The list is replaced only on a real change, so Version stays put and the
                    // page is not refilled without need.
                    if (!Same(fresh, _own))
                    {
                        _own = fresh;
                        Version++;
                    }

                    Found.Clear();
                    _index = -1;
                    _next = Time.unscaledTime + ScanSeconds;
                    return;
                }
            }
        }

        /// <summary>
        /// Compares the lists in order, by owner and by X and Z within 0.5 units; Y and Died are
        /// ignored, so a grave read at X 10.0 and then at 10.4 counts as unchanged.
        /// </summary>
        private static bool Same(List<Grave> a, List<Grave> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].Owner != b[i].Owner || Math.Abs(a[i].X - b[i].X) > 0.5f || Math.Abs(a[i].Z - b[i].Z) > 0.5f)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>The scanned tombstones first, then the shared ones that are not already among them.</summary>
        internal static List<Grave> All()
        {
            var all = new List<Grave>(_own);
            // Read into a local once, so the loop works on one array even if SetShared replaces
            // the field.
            Grave[] shared = _shared;
            if (shared != null)
            {
                foreach (Grave grave in shared)
                {
                    bool duplicate = false;
                    foreach (Grave mine in _own)
                    {
                        // A shared grave is a duplicate only with the same owner and under 2 units
                        // apart on both X and Z: X 100 against 101.5 matches, X 100 against 102
                        // does not.
                        if (mine.Owner == grave.Owner && Math.Abs(mine.X - grave.X) < 2 && Math.Abs(mine.Z - grave.Z) < 2)
                        {
                            duplicate = true;
                            break;
                        }
                    }

                    if (!duplicate)
                    {
                        all.Add(grave);
                    }
                }
            }

            return all;
        }
    }
}
