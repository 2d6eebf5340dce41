using System;
using System.Collections.Generic;

namespace ValheimNavigator
{
    // Tuning for the route search.
    internal sealed class NavOptions
    {
        internal float Cell = 24f;
        /// <summary>
        /// Metres between terrain samples along a leg: a 24 m cell edge takes 4 samples, a diagonal
        /// of about 33.9 m takes 6.
        /// </summary>
        internal float Sample = 6f;
        /// <summary>
        /// Rise per run. Steeper ground up to JumpSlope costs JumpPenalty times as much, for at
        /// most JumpMeters in a row; with JumpMeters at 0, any step above MaxSlope is impassable.
        /// </summary>
        internal float MaxSlope = 0.78f;
        internal float SlopePenalty = 5f;
        internal float WalkSpeed = 4f;

        internal float WaterLevel = 30f;
        internal float Radius = 10000f;

        // swimming
        internal float MaxSwim;
        internal float SwimSpeed = 2f;
        /// <summary>
        /// A 6 m deep swim costs 6 / 2 * 5 = 15 s, while wading the same 6 m costs 6 / 4 * 1.3 =
        /// 1.95 s.
        /// </summary>
        internal float SwimRisk = 5f;
        internal float WadeDepth = 2f;
        internal float WadePenalty = 1.3f;

        /// <summary>
        /// Multiplies swimming and wading seconds in boiling water; boats are barred from it unless
        /// HeatProof.
        /// </summary>
        internal float BoilingPenalty = 20f;
        internal float SwampWaterPenalty = 3f;

        internal float JumpSlope = 1.19f;
        internal float JumpMeters;
        internal float JumpPenalty = 3f;

        internal bool HasShip;
        internal bool HeatProof;
        internal float SailSpeed = 7f;
        internal float ShipDraft = 1f;
        /// <summary>
        /// Multiplies sailing seconds, so 0.6 makes sailing cost 60 percent of its time.
        /// </summary>
        internal float SailBias = 1f;
        internal float SwitchSeconds = 4f;

        internal float ShipX, ShipZ;
        internal string ShipPrefab;
        internal bool BuildBoat;
        internal float BuildSeconds = 60f;
        internal float ExtraBoatSeconds = 120f;

        internal bool MoreBoats;

        internal Func<float, float, float, float, bool, float> Landmarks;
        // a place on your paths walks faster, along a straight line
        internal float PathX, PathZ, PathRadius, PathX2, PathZ2, PathRadius2;
        internal float PathSpeed = 1f;
        internal Func<NavPoint, NavPoint, bool> Crosses;
        // cover the ground closely along a rough step
        internal float FineSample;
        internal Func<float, float, bool> Fine;

        // walking avoids ground ranked above DangerRank
        internal int DangerRank = 99;
        internal float DangerPenalty = 4f;
        internal bool DangerBlock;

        internal bool Comfortable;

        internal bool Boats => HasShip || BuildBoat;

        // walking credit for ground a route crosses that your paths already cover
        internal float PathCredit(float x, float z, float xx, float zz)
        {
            // A multiplier on walking time, where 1 means no credit. Only the stretch of the leg
            // inside each path circle counts: with PathSpeed 2, a 100 m leg and a 20 m circle
            // centred on it 50 m along covers 30 to 70, which gives 1 - 40/100 * 0.5 = 0.8.
            if (PathSpeed <= 1f) return 1f;
            float dx = xx - x, dz = zz - z;
            float length = (float)Math.Sqrt(dx * dx + dz * dz);
            // A leg of no length counts as fully on the path.
            if (length < 0.001f) return 1f / PathSpeed;
            float from = 0f, to = 0f, from2 = 0f, to2 = 0f;
            if (PathRadius > 0f)
            {
                float along = ((PathX - x) * dx + (PathZ - z) * dz) / length;
                float side = ((PathX - x) * dz - (PathZ - z) * dx) / length;
                float half = PathRadius * PathRadius - side * side;
                if (half > 0f)
                {
                    half = (float)Math.Sqrt(half);
                    from = Math.Max(0f, along - half);
                    to = Math.Min(length, along + half);
                }
            }
            if (PathRadius2 > 0f)
            {
                float along = ((PathX2 - x) * dx + (PathZ2 - z) * dz) / length;
                float side = ((PathX2 - x) * dz - (PathZ2 - z) * dx) / length;
                float half = PathRadius2 * PathRadius2 - side * side;
                if (half > 0f)
                {
                    half = (float)Math.Sqrt(half);
                    from2 = Math.Max(0f, along - half);
                    to2 = Math.Min(length, along + half);
                }
            }
            // Union of the two covered stretches: both lengths minus their overlap. An unset
            // circle keeps 0 to 0 and adds nothing.
            float covered = Math.Max(0f, to - from) + Math.Max(0f, to2 - from2) - Math.Max(0f, Math.Min(to, to2) - Math.Max(from, from2));
            return 1f - Math.Min(length, covered) / length * (1f - 1f / PathSpeed);
        }

        // seconds the paths on both ends save
        internal float PathSaving => PathSpeed > 1f ? 2f * (PathRadius + PathRadius2) / WalkSpeed * (1f - 1f / PathSpeed) : 0f;

        // top speed, so the A* estimate never exceeds the true cost
        internal float Fastest => !Boats ? WalkSpeed : Math.Max(WalkSpeed, (Wind ? Math.Max(SailSpeed, ShipHigh) : SailSpeed) / SailBias);

        // the eight grid directions
        private static readonly int[] Dx = { 1, 0, -1, 0, 1, -1, -1, 1 };
        private static readonly int[] Dz = { 0, 1, 0, -1, 1, 1, -1, -1 };

        // outward normals of the hull spanned by the speeds along the eight grid directions,
        // so the estimate stays below the true cost between grid directions too
        private float[] _footFacets, _sailFacets;
        /// <summary>
        /// Returns seconds, not a speed: each facet is scaled so a hull point gives 1, so 100 m
        /// along x at a walking speed of 4 gives 25.
        /// </summary>
        internal float Bound(float dx, float dz, bool sail)
        {
            // Built on first use and then kept, so speeds, wind and bias must be set before the
            // first Bound call.
            float[] F = !sail ? _footFacets ?? (_footFacets = Facets(false)) : _sailFacets ?? (_sailFacets = Facets(true));
            float speed = 0f;
            for (int k = 0; k < F.Length; k += 2) speed = Math.Max(speed, F[k] * dx + F[k + 1] * dz);
            return speed;
        }
        private float[] Facets(bool sail)
        {
            var px = new float[8];
            var pz = new float[8];
            for (int a = 0; a < 8; a++)
            {
                // Diagonals are scaled to unit length so each point sits at that direction's
                // speed.
                float norm = a < 4 ? 1f : 1.41421356f;
                float spd = WalkSpeed;
                if (sail) spd = Math.Max(spd, SailSpeedAlong(Dx[a], Dz[a]) / SailBias);
                px[a] = Dx[a] / norm * spd;
                pz[a] = Dz[a] / norm * spd;
            }
            var half = new List<float>();
            for (int i = 0; i < 8; i++)
                for (int j = i + 1; j < 8; j++)
                {
                    float det = px[i] * pz[j] - pz[i] * px[j];
                    // Pairs lying on one line through the origin span no facet.
                    if (Math.Abs(det) < 0.000001f) continue;
                    float a = (pz[j] - pz[i]) / det; // outward normal of the cut through facet i and j
                    float b = (px[i] - px[j]) / det;
                    bool keep = true;
                    // A cut is kept only if all eight points lie on or inside it, so only hull
                    // edges survive; the 1.0001 absorbs rounding.
                    for (int k = 0; k < 8 && keep; k++) keep = a * px[k] + b * pz[k] <= 1.0001f;
                    if (keep) { half.Add(a); half.Add(b); }
                }
            return half.ToArray();
        }

        // sailing speed by angle to the wind: full up to 100 degrees, 0.65 of it at 140, 0.46 of it or the paddle from 160

        internal float WindX, WindZ = 1f, WindIntensity;
        internal bool Moder;
        internal float ShipPaddle = 3.16f, ShipLow = 5f, ShipHigh = 9.5f;

        // whether sailing speed follows the wind
        internal bool Wind;

        // per-direction, because the wind is across any one of them, and a uniform k is only fast the wrong way
        internal float SailSpeedAlong(float dx, float dz)
        {
            if (!Wind) return SailSpeed;
            float length = (float)Math.Sqrt(dx * dx + dz * dz);
            if (length < 0.001f) return SailSpeed;
            // Angle in degrees between the heading and (WindX, WindZ). The clamp keeps rounding
            // from pushing Acos outside -1 to 1.
            float beam = (float)(Math.Acos(Math.Max(-1f, Math.Min(1f, (dx * WindX + dz * WindZ) / length))) * 180d / Math.PI);
            // Intensity 0.05 or less gives ShipLow 5, intensity 1 gives ShipHigh 9.5, and 0.525
            // gives 7.25.
            float peak = ShipLow + (ShipHigh - ShipLow) * Math.Max(0f, Math.Min(1f, (WindIntensity - 0.05f) / 0.95f));
            if (Moder) return peak; // full speed in every direction
            // At peak 5, 0.46 of it is 2.3, so the paddle's 3.16 wins; at 9.5 it is 4.37.
            float into = Math.Max(ShipPaddle, 0.46f * peak); // dead into the wind you still crawl on the paddle
            if (beam <= 100f) return peak; // broad reach and beam
            // Falls linearly from full to 0.65: with a peak of 9.5, 120 degrees gives about 7.84.
            if (beam <= 140f) return peak + (0.65f * peak - peak) * (beam - 100f) / 40f;
            if (beam <= 160f) return 0.65f * peak + (into - 0.65f * peak) * (beam - 140f) / 20f;
            return into;
        }

        internal float Weight = 1.5f;
        /// <summary>
        /// Also caps the terrain sample cache at eight times this, 1,280,000 points.
        /// </summary>
        internal int MaxNodes = 160000;

        // portals the player knows
        internal readonly List<float[]> Portals = new List<float[]>();
        internal float PortalSeconds = 3f;
    }
}
