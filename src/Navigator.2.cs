using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimNavigator
{
    // Settings for one search: sampling, travel speeds and penalties per surface, boats, wind and portals.
    internal sealed class NavOptions
    {
        /// <summary>
        /// Cell is the grid spacing in metres between search nodes; Sample is the step used to
        /// price a straight edge between them.
        /// </summary>
        internal float Cell = 24f;
        internal float Sample = 6f;
        internal float MaxSlope = 0.78f;
        internal float SlopePenalty = 5f;
        internal float WalkSpeed = 4f;
        internal float WaterLevel = 30f;
        // The search stops past this distance from the world centre.
        internal float Radius = 10000f;
        /// <summary>
        /// Zero turns off both the swim length limit and the deep-water swim spots.
        /// </summary>
        internal float MaxSwim;
        internal float SwimSpeed = 2f;
        internal float SwimRisk = 5f;
        internal float WadeDepth = 2f;
        internal float WadePenalty = 1.3f;
        internal float BoilingPenalty = 10f;
        internal float JumpSlope = 1.19f;
        /// <summary>
        /// Zero means any step steeper than MaxSlope is impassable, since the length climbed in a
        /// row then exceeds it at once.
        /// </summary>
        internal float JumpMeters;
        internal float JumpPenalty = 3f;
        internal float SailSpeed = 7f;
        internal float ShipDraft = 1f;
        /// <summary>
        /// Sailing seconds are multiplied by this, so above 1 favours walking and below 1 favours
        /// sailing.
        /// </summary>
        internal float SailBias = 1f;
        internal float SwitchSeconds = 4f;
        internal float BuildSeconds = 60f;
        internal float ExtraBoatSeconds = 120f;
        internal Func<float, float, float, float, bool, float> Landmarks;
        // Up to two circles inside which travel is PathSpeed times faster.
        internal float PathX;
        internal float PathZ;
        internal float PathRadius;
        internal float PathX2;
        internal float PathZ2;
        internal float PathRadius2;
        internal float PathSpeed = 1f;
        internal Func<NavPoint, NavPoint, bool> Crosses;
        /// <summary>
        /// Ground with a Rank above this is priced by DangerPenalty, or blocked when DangerBlock is
        /// set; 99 leaves most ranks unaffected.
        /// </summary>
        internal int DangerRank = 99;
        internal float DangerPenalty = 4f;
        internal bool DangerBlock;
        internal bool Comfortable;
        internal bool Wind;
        internal float WindX;
        internal float WindZ = 1f;
        internal float WindIntensity;
        // Velocity facets for walking and for sailing, built on first use.
        private float[] _footFacets;
        private float[] _sailFacets;
        internal float ShipPaddle = 3.16f;
        internal float ShipLow = 5f;
        internal float ShipHigh = 9.5f;
        /// <summary>
        /// Handed to the search through NavTree.Weight; above 1 trades optimality for speed.
        /// </summary>
        internal float Weight = 1.5f;
        /// <summary>
        /// Caps the search nodes, and eight times this caps the cached terrain samples.
        /// </summary>
        internal int MaxNodes = 160000;
        internal bool HasShip;
        internal bool HeatProof;
        internal float ShipX;
        internal float ShipZ;
        internal bool BuildBoat;
        internal bool MoreBoats;
        // Portal pairs: x and z of one end, then x and z of the other.
        internal readonly List<float[]> Portals = new List<float[]>();
        internal float PortalSeconds = 3f;

        // The eight grid directions, straight ones first.
        private static readonly int[] Dx = { 1, 0, -1, 0, 1, -1, -1, 1 };
        private static readonly int[] Dz = { 0, 1, 0, -1, 1, 1, -1, -1 };

        /// <summary>Whether a boat is available - an owned ship or one to build.</summary>
        internal bool Boats { get { return HasShip || BuildBoat; } }

        // Cost factor for a segment: the part of it inside the fast circles is credited the speed gain.
        internal float PathCredit(float x, float z, float xx, float zz)
        {
            // Without a speed gain the circles change nothing.
            if (PathSpeed <= 1f)
            {
                return 1f;
            }
            float dx = xx - x;
            float dz = zz - z;
            float length = (float)Math.Sqrt(dx * dx + dz * dz);
            if (length < 0.001f)
            {
                // A point-length segment counts as fully inside, taking the full speed gain.
                return 1f / PathSpeed;
            }
            float gain = 1f - 1f / PathSpeed;
            float near1 = 0f;
            float far1 = 0f;
            float near2 = 0f;
            float far2 = 0f;
            if (PathRadius > 0f)
            {
                // t is where the circle centre projects onto the segment; the segment inside is
                // taken as t plus or minus the radius, clamped to the segment, so a circle off to
                // the side still counts.
                float t1 = ((PathX - x) * dx + (PathZ - z) * dz) / length;
                near1 = Math.Max(0f, t1 - PathRadius);
                far1 = Math.Min(length, t1 + PathRadius);
            }
            if (PathRadius2 > 0f)
            {
                float t2 = ((PathX2 - x) * dx + (PathZ2 - z) * dz) / length;
                near2 = Math.Max(0f, t2 - PathRadius2);
                far2 = Math.Min(length, t2 + PathRadius2);
            }
            // The union of both intervals: their sum less their overlap. Example: 0 to 10 and 5 to
            // 15 give 10 plus 10 minus 5, so 15.
            float inside = Math.Max(0f, far1 - near1) + Math.Max(0f, far2 - near2)
                - Math.Max(0f, Math.Min(far1, far2) - Math.Max(near1, near2));
            // Example: PathSpeed 2 and a segment half inside gives 1 minus 0.5 times 0.5, so a
            // factor of 0.75.
            return 1f - Math.Min(length, inside) / length * gain;
        }

        // Most time the fast circles could save.
        internal float PathSaving
        {
            // Example: radii 100 and 0, walk speed 4 and PathSpeed 2 give 2 times 100 over 4 times
            // 0.5, so 25 seconds.
            get { return PathSpeed <= 1f ? 0f : 2f * (PathRadius + PathRadius2) / WalkSpeed * (1f - 1f / PathSpeed); }
        }

        // Fastest anything travels, for scaling the bound onto the node cost.
        internal float Fastest
        {
            get
            {
                // With wind the top ship speed ShipHigh may beat SailSpeed; dividing by SailBias
                // mirrors how sailing time is priced.
                return Boats ? Math.Max(WalkSpeed, (Wind ? Math.Max(SailSpeed, ShipHigh) : SailSpeed) / SailBias)
                    : WalkSpeed;
            }
        }

        // Boat speed for a leg's heading against the wind.
        internal float SailSpeedAlong(float dx, float dz)
        {
            if (!Wind)
            {
                return SailSpeed;
            }
            float length = (float)Math.Sqrt(dx * dx + dz * dz);
            if (length < 0.001f)
            {
                return SailSpeed;
            }
            // Angle in degrees between the heading and the wind vector; the cosine is clamped to
            // [-1, 1] so rounding cannot make Acos return NaN.
            float angle = (float)(Math.Acos(Math.Max(-1f, Math.Min(1f, (dx * WindX + dz * WindZ) / length))) * 180.0 / Math.PI);
            // Intensity 0.05 or less gives ShipLow and 1 or more gives ShipHigh, linear between.
            float equal = ShipLow + (ShipHigh - ShipLow) * Math.Max(0f, Math.Min(1f, (WindIntensity - 0.05f) / 0.95f));
            float paddle = Math.Max(ShipPaddle, 0.46f * equal);
            // Full speed up to 100 degrees, down to 65 percent at 140, down to paddle speed at 160
            // and past it. Example: equal 8 at 120 degrees gives 8 minus 2.8 times 0.5, so 6.6.
            return angle <= 100f ? equal
                : angle <= 140f ? equal + (0.65f * equal - equal) * (angle - 100f) / 40f
                : angle <= 160f ? 0.65f * equal + (paddle - 0.65f * equal) * (angle - 140f) / 20f
                : paddle;
        }

        // Least seconds any walking or sailing velocity needs to cover an offset: the largest projection
        // onto the facets of the hull of reachable velocities.
        internal float Bound(float dx, float dz, bool sail)
        {
            // Facets are cached on first use, so later changes to speeds or wind do not reach
            // Bound on this instance.
            float[] wheel = sail ? _sailFacets ?? (_sailFacets = Facets(true)) : _footFacets ?? (_footFacets = Facets(false));
            float best = 0f;
            for (int i = 0; i < wheel.Length; i += 2)
            {
                // Zero when the offset lies outside every facet, so the bound never goes negative.
                best = Math.Max(best, wheel[i] * dx + wheel[i + 1] * dz);
            }
            return best;
        }

        // The convex hull of the speeds on the eight grid directions, as facet normals scaled so that a
        // velocity on a facet projects to one.
        private float[] Facets(bool sail)
        {
            float[] x = new float[8];
            float[] z = new float[8];
            for (int i = 0; i < 8; i++)
            {
                // Diagonal steps are normalised by the square root of two so every direction has
                // unit length.
                float length = i < 4 ? 1f : Dx[i] == 0 || Dz[i] == 0 ? 1f : 1.4142135f;
                float speed = WalkSpeed;
                if (sail)
                {
                    // A boat layer may still walk, so each direction takes the faster of foot and
                    // sail.
                    speed = Math.Max(speed, SailSpeedAlong(Dx[i], Dz[i]) / SailBias);
                }
                x[i] = Dx[i] / length * speed;
                z[i] = Dz[i] / length * speed;
            }
            List<float> facets = new List<float>();
            for (int i = 0; i < 8; i++)
            {
                for (int j = i + 1; j < 8; j++)
                {
                    // Parallel velocity pairs span no facet and are skipped.
                    float det = x[i] * z[j] - z[i] * x[j];
                    if (Math.Abs(det) < 1e-6f)
                    {
                        continue;
                    }
                    // Solves for the normal u with u dot v_i equal to u dot v_j equal to 1, the
                    // line through both velocities.
                    float ux = (z[j] - z[i]) / det;
                    float uz = (x[i] - x[j]) / det;
                    bool wanted = true;
                    for (int k = 0; k < 8 && wanted; k++)
                    {
                        // Kept only when no velocity projects past the line, with a small margin
                        // for rounding, so the line is a hull edge.
                        wanted = ux * x[k] + uz * z[k] <= 1.0001f;
                    }
                    if (wanted)
                    {
                        facets.Add(ux);
                        facets.Add(uz);
                    }
                }
            }
            return facets.ToArray();
        }
    }

    // Memoised terrain samples and the travel cost of a step by walking, wading, swimming or sailing.
    internal sealed class NavTerrain
    {
        // Travel modes a step is priced for.
        internal const byte Walk = 0;
        internal const byte Sail = 1;

        private readonly Dictionary<long, NavPoint> _samples = new Dictionary<long, NavPoint>();
        private readonly Func<float, float, NavPoint> _sample;
        internal readonly NavOptions Options;
        internal int SampleCount;

        internal NavTerrain(Func<float, float, NavPoint> sample, NavOptions options)
        {
            _sample = sample;
            Options = options;
        }

        /// <summary>
        /// The high 32 bits hold x and the low 32 hold z; the uint cast stops a negative z from
        /// filling the high bits with sign.
        /// </summary>
        internal static long Key(int x, int z) { return ((long)x << 32) | (uint)z; }

        internal NavPoint Read(float x, float z)
        {
            // Samples are keyed at centimetre resolution, so positions within 5 mm share one
            // cached sample.
            int gx = (int)Math.Round(x * 100f);
            int gz = (int)Math.Round(z * 100f);
            long key = Key(gx, gz);
            NavPoint point;
            if (_samples.TryGetValue(key, out point)) { return point; }
            point = _sample(x, z);
            point.X = x;
            point.Z = z;
            SampleCount++;
            // Once the cap is reached samples are still returned but no longer cached.
            if (_samples.Count < Options.MaxNodes * 8) { _samples.Add(key, point); }
            return point;
        }

        internal void Clear()
        {
            _samples.Clear();
        }

        internal static bool Water(NavPoint point)
        {
            return point.Surface == NavSurface.Water || point.Surface == NavSurface.AshWater;
        }

        internal static bool Blocked(NavPoint point)
        {
            return point.Surface == NavSurface.Lava || point.Surface == NavSurface.Obstacle
                || float.IsNaN(point.Height) || float.IsInfinity(point.Height);
        }

        // The height a traveller moves at: the water level over water, else the ground.
        internal float SurfaceHeight(NavPoint point)
        {
            return Water(point) ? Options.WaterLevel : point.Height;
        }

        // Deep water that is still deep half the swim limit away in all eight directions.
        internal bool SwimSpot(float x, float z)
        {
            if (Options.MaxSwim <= 0f)
            {
                return false;
            }
            NavPoint here = Read(x, z);
            if (!Water(here) || Depth(here) < Options.WadeDepth)
            {
                return false;
            }
            // The eight points lie on a circle of half the swim limit; all must be deep water,
            // else the spot counts as swimmable ground.
            float step = Options.MaxSwim / 2f;
            for (int i = 0; i < 8; i++)
            {
                double angle = i * Math.PI / 4.0;
                NavPoint around = Read(x + step * (float)Math.Cos(angle), z + step * (float)Math.Sin(angle));
                if (!Water(around) || Depth(around) < Options.WadeDepth)
                {
                    return false;
                }
            }
            return true;
        }

        internal float Depth(NavPoint point)
        {
            return Water(point) ? Options.WaterLevel - point.Height : 0f;
        }

        // Within two cells of the owned ship, where a boat step needs no water.
        internal bool NearShip(float x, float z)
        {
            // False whenever there is no owned ship, whatever ShipX and ShipZ hold.
            return Options.HasShip
                && NavSearch.Distance(x, z, Options.ShipX, Options.ShipZ) <= Options.Cell * 2f;
        }

        internal float StepSeconds(NavPoint before, NavPoint next, float step, byte mode, bool nearShip)
        {
            float steep = 0f;
            float swum = 0f;
            return StepSeconds(before, next, step, mode, nearShip, ref steep, ref swum);
        }

        // steep is the length of steep ground climbed in a row, swum the length swum in a row; both
        // carry across the steps of one edge (see Options.JumpMeters, MaxSwim).
        internal float StepSeconds(NavPoint before, NavPoint next, float step, byte mode, bool nearShip, ref float steep, ref float swum)
        {
            if (Blocked(before) || Blocked(next))
            {
                return float.PositiveInfinity;
            }
            // A walker may not pass where Crosses reports a crossing; a boat may.
            if (mode != Sail && Options.Crosses != null && Options.Crosses(before, next))
            {
                return float.PositiveInfinity;
            }
            bool wasWater = Water(before);
            bool water = Water(next);
            bool ashen = before.Surface == NavSurface.AshWater || next.Surface == NavSurface.AshWater;
            if (mode == Sail)
            {
                // Near the ship a boat step may touch land or shallows, so boarding at a beached
                // ship is possible.
                if (!nearShip && (!wasWater || !water || Depth(before) < Options.ShipDraft || Depth(next) < Options.ShipDraft))
                {
                    return float.PositiveInfinity;
                }
                if (ashen && !Options.HeatProof)
                {
                    return float.PositiveInfinity;
                }
                // The wind heading is the step direction from before to next.
                return step / Options.SailSpeedAlong(next.X - before.X, next.Z - before.Z) * Options.SailBias;
            }
            if (wasWater && water)
            {
                steep = 0f;
                // Shallower than WadeDepth at both ends is wading; otherwise swimming, which also
                // grows the run swum in a row.
                bool swimming = Math.Max(Depth(before), Depth(next)) >= Options.WadeDepth;
                swum = swimming ? swum + step : 0f;
                if (Options.MaxSwim > 0f && swum > Options.MaxSwim)
                {
                    return float.PositiveInfinity;
                }
                float seconds = swimming
                    ? step / Options.SwimSpeed * Options.SwimRisk
                    : step / Options.WalkSpeed * Options.WadePenalty;
                return ashen ? seconds * Options.BoilingPenalty : seconds;
            }
            swum = 0f;
            // Over water the surface height is the water level, so stepping ashore climbs from the
            // water level, not the seabed.
            float drop = SurfaceHeight(next) - SurfaceHeight(before);
            float slope = step < 0.001f ? 0f : Math.Abs(drop) / step;
            float jump = 1f;
            if (slope > Options.MaxSlope)
            {
                // Too steep to walk: passable as a jump while neither too steep nor too long in a row.
                steep = steep + step;
                if (slope > Options.JumpSlope || steep > Options.JumpMeters)
                {
                    return float.PositiveInfinity;
                }
                jump = Options.JumpPenalty;
            }
            else
            {
                steep = 0f;
            }
            float path = (float)Math.Sqrt(step * step + drop * drop);
            // Comfort mode prices only climbs, growing with the square of the slope.
            float comfort = Options.Comfortable && drop > 0f ? 1f + Options.SlopePenalty * slope * slope : 1f;
            comfort *= jump;
            if (before.Speed > 0f || next.Speed > 0f)
            {
                // Divides by the mean of the two points' Speed, where zero or less counts as 1.
                comfort /= 0.5f * ((before.Speed > 0f ? before.Speed : 1f) + (next.Speed > 0f ? next.Speed : 1f));
            }
            // Ground ranked worse than DangerRank is avoided or priced up.
            if (next.Rank > Options.DangerRank)
            {
                if (Options.DangerBlock)
                {
                    return float.PositiveInfinity;
                }
                comfort *= Options.DangerPenalty;
            }
            return path / Options.WalkSpeed * comfort;
        }

        // Prices a straight line in steps of Options.Sample; false when any step is impassable. collect,
        // when given, receives the sampled points.
        internal bool Edge(float x, float z, float xx, float zz, byte mode, out float seconds, List<NavPoint> collect = null)
        {
            seconds = 0f;
            float length = NavSearch.Distance(x, z, xx, zz);
            // At least one step, so a zero-length edge still checks its end point.
            int steps = Math.Max(1, (int)Math.Ceiling(length / Options.Sample));
            NavPoint before = Read(x, z);
            if (Blocked(before))
            {
                return false;
            }
            float step = length / steps;
            float steep = 0f;
            float swum = 0f;
            for (int i = 1; i <= steps; i++)
            {
                float t = (float)i / steps;
                NavPoint after = Read(x + (xx - x) * t, z + (zz - z) * t);
                // Near-ship leniency needs both ends of the step near the ship.
                bool nearShip = mode == Sail && NearShip(before.X, before.Z) && NearShip(after.X, after.Z);
                float cost = StepSeconds(before, after, step, mode, nearShip, ref steep, ref swum);
                if (float.IsInfinity(cost))
                {
                    return false;
                }
                seconds += cost;
                if (collect != null)
                {
                    // Mode is written on the returned copy before it is added; cached samples are
                    // not changed here.
                    after.Mode = mode;
                    collect.Add(after);
                }
                before = after;
            }
            return true;
        }
    }
}
