/*
 * Prices the player's movement over sampled ground. Read turns a position into a cached NavPoint
 * from the supplied sampler, and StepSeconds turns two neighbouring points into seconds for
 * walking, wading, swimming or sailing. Edge walks a straight leg sample by sample through
 * WalkStep, summing those seconds and stopping at the first impassable step. The steep and swum
 * values carry running totals across a leg's steps, so the order of the steps affects the cost.
 * Every limit and multiplier comes from the shared NavOptions, and cached samples stay until
 * Clear.
 */
using System;
using System.Collections.Generic;

namespace ValheimNavigator
{
    // Sampling and what the player's legs can do with it, shared by path search and visible routes.
    internal sealed class NavTerrain
    {
        private readonly Func<float, float, NavPoint> _sample;
        /// <summary>
        /// Cache keyed by position rounded to centimetres. It grows to Options.MaxNodes * 8
        /// entries, and after that new positions are sampled on every read without being stored.
        /// </summary>
        private readonly Dictionary<long, NavPoint> _samples = new Dictionary<long, NavPoint>();
        internal readonly NavOptions Options;
        /// <summary>
        /// Counts every call to the sampler, including repeat reads of positions the full cache
        /// could not keep.
        /// </summary>
        internal int SampleCount;

        // Travel modes a step is priced for.
        internal const byte Walk = 0;
        internal const byte Sail = 1;

        private const byte SwampRank = 3;
        /// <summary>
        /// Same value as Sail, so mode 1 means sailing in StepSeconds and Edge.
        /// </summary>
        private const byte BoatMode = 1;

        internal NavTerrain(Func<float, float, NavPoint> sample, NavOptions options)
        {
            _sample = sample;
            Options = options;
        }

        // one patch of ground keeps one point however many chains reach it, since Read keys on the same centimetres
        internal static long Key(int x, int z) => ((long)x << 32) | (uint)z;

        internal NavPoint Read(float x, float z)
        {
            int kx = (int)Math.Round(x * 100f), kz = (int)Math.Round(z * 100f);
            long key = Key(kx, kz);
            if (_samples.TryGetValue(key, out NavPoint p)) return p;
            p = _sample(x, z);
            p.X = x;
            p.Z = z;
            SampleCount++;
            if (_samples.Count < Options.MaxNodes * 8) _samples.Add(key, p);
            return p;
        }

        internal void Clear() => _samples.Clear();

        // True where the player swims
        internal static bool Water(NavPoint point) =>
            point.Surface == NavSurface.Water || point.Surface == NavSurface.AshWater;

        internal static bool Blocked(NavPoint point) =>
            point.Surface == NavSurface.Lava || point.Surface == NavSurface.Obstacle ||
            float.IsNaN(point.Height) || float.IsInfinity(point.Height);

        // where the player stands, so slope between neighbours means the ground between them
        internal float SurfaceHeight(NavPoint point) => Water(point) ? Options.WaterLevel : point.Height;

        // room to swim a stretch as long as the player's longest swim, and stay in the water while doing it
        internal bool SwimSpot(float x, float z)
        {
            if (Options.MaxSwim <= 0f) return false;
            NavPoint p = Read(x, z);
            if (!Water(p) || Depth(p) < Options.WadeDepth) return false;
            // Probes half the longest swim out in eight directions, 45 degrees apart: with MaxSwim
            // 40 each probe sits 20 m out, so opposite probes span the full 40 m.
            float reach = Options.MaxSwim / 2f;
            for (int i = 0; i < 8; i++)
            {
                double angle = i * Math.PI / 4.0;
                NavPoint q = Read(x + reach * (float)Math.Cos(angle), z + reach * (float)Math.Sin(angle));
                if (!Water(q) || Depth(q) < Options.WadeDepth) return false;
            }
            return true;
        }

        internal float Depth(NavPoint point) => Water(point) ? Options.WaterLevel - point.Height : 0f;

        /// <summary>
        /// With the default Cell of 24 this covers points within 48 m of the ship, where sailing
        /// skips the water and draft checks.
        /// </summary>
        internal bool NearShip(float x, float z) =>
            Options.HasShip && NavSearch.Distance(x, z, Options.ShipX, Options.ShipZ) <= Options.Cell * 2f;

        internal float StepSeconds(NavPoint before, NavPoint next, float step, byte mode, bool nearShip)
        {
            // The throwaway totals start at zero, so this overload prices a step alone, with no
            // earlier steep run or swim behind it.
            float ignoredSteep = 0f, ignoredSwum = 0f;
            return StepSeconds(before, next, step, mode, nearShip, ref ignoredSteep, ref ignoredSwum);
        }

        // Seconds between ground samples. steep is the run of metres climbed steeper than the player takes in stride.
        internal float StepSeconds(NavPoint before, NavPoint next, float step, byte mode, bool nearShip, ref float steep, ref float swum)
        {
            if (Blocked(before) || Blocked(next)) return float.PositiveInfinity;
            // The Crosses check is skipped in boat mode, so it never refuses a sailing step.
            if (mode != BoatMode && Options.Crosses != null && Options.Crosses(before, next)) return float.PositiveInfinity;
            bool beforeWater = Water(before), nextWater = Water(next);
            bool boiling = before.Surface == NavSurface.AshWater || next.Surface == NavSurface.AshWater;

            if (mode == BoatMode)
            {
                // Away from the ship, both ends must be water at least ShipDraft deep. Near the
                // ship, dry or shallow ends are accepted.
                if (!nearShip && (!beforeWater || !nextWater ||
                    Depth(before) < Options.ShipDraft || Depth(next) < Options.ShipDraft))
                    return float.PositiveInfinity;
                if (boiling && !Options.HeatProof) return float.PositiveInfinity;
                // Example with the wind off: a 6 m step at SailSpeed 7 and SailBias 1 costs 6 / 7
                // = 0.86 s. A higher bias makes every sailing step dearer.
                return step / Options.SailSpeedAlong(next.X - before.X, next.Z - before.Z) * Options.SailBias;
            }

            if (beforeWater && nextWater)
            {
                steep = 0f;
                // A step is deep when either end reaches WadeDepth. swum grows over consecutive
                // deep steps and resets on a shallow one, so only an unbroken swim counts against
                // MaxSwim.
                bool deep = Math.Max(Depth(before), Depth(next)) >= Options.WadeDepth;
                swum = deep ? swum + step : 0f;
                if (Options.MaxSwim > 0f && swum > Options.MaxSwim) return float.PositiveInfinity;
                // With defaults, a deep 6 m step costs 6 / 2 * 5 = 15 s and a wading one costs 6 /
                // 4 * 1.3 = 1.95 s. Swamp in comfort mode then triples this, and boiling water
                // multiplies it by 20.
                float stay = deep ? step / Options.SwimSpeed * Options.SwimRisk : step / Options.WalkSpeed * Options.WadePenalty;
                if (Options.Comfortable && (before.Rank == SwampRank || next.Rank == SwampRank)) stay *= Options.SwampWaterPenalty;
                return boiling ? stay * Options.BoilingPenalty : stay;
            }
            swum = 0f;

            // SurfaceHeight puts swimmers at WaterLevel, so stepping ashore is priced by the climb
            // from the water surface, not from the seabed.
            float drop = SurfaceHeight(next) - SurfaceHeight(before);
            float grade = step < 0.001f ? 0f : Math.Abs(drop) / step;
            float over = 1f;
            if (grade > Options.MaxSlope)
            {
                steep += step;
                // Steep steps add to a running total. A grade above JumpSlope, or a run longer
                // than JumpMeters, makes the step impassable, and with JumpMeters at its default
                // of zero any steep step of non-zero length is refused.
                if (grade > Options.JumpSlope || steep > Options.JumpMeters) return float.PositiveInfinity;
                over = Options.JumpPenalty;
            }
            else steep = 0f;
            float length = (float)Math.Sqrt(step * step + drop * drop);
            // Example: a 6 m step rising 3 m has grade 0.5, so comfort mode gives 1 + 5 * 0.25 =
            // 2.25, and the 6.71 m slope takes 6.71 / 4 * 2.25 = 3.77 s.
            float climb = (Options.Comfortable && drop > 0f ? 1f + Options.SlopePenalty * grade * grade : 1f) * over; // cost of climbing, not of descending
            if (before.Speed > 0f || next.Speed > 0f)
                climb /= 0.5f * ((before.Speed > 0f ? before.Speed : 1f) + (next.Speed > 0f ? next.Speed : 1f));
            // Danger is judged only by the point being entered.
            if (next.Rank > Options.DangerRank)
            {
                if (Options.DangerBlock) return float.PositiveInfinity;
                climb *= Options.DangerPenalty;
            }
            return length / Options.WalkSpeed * climb;
        }

        // Seconds for an uninterrupted leg, Infinity if unreachable. collect gets one point per sample walked.
        internal bool Edge(float x, float z, float xx, float zz, byte mode, out float seconds, List<NavPoint> collect = null)
        {
            seconds = 0f;
            float ground = NavSearch.Distance(x, z, xx, zz);
            // Every leg gets at least one step. A 100 m leg with Sample 6 gets 17 steps of about
            // 5.88 m, and a zero-length leg still prices one step from the point to itself.
            int steps = Math.Max(1, (int)Math.Ceiling(ground / Options.Sample));
            NavPoint before = Read(x, z);
            if (Blocked(before)) return false;
            float step = ground / steps, steep = 0f;
            float swum = 0f;
            // Only walking legs whose step exceeds 1.5 FineSample are subdivided. With FineSample
            // 2, a 5.88 m step splits into 3.
            int fine = mode != BoatMode && Options.FineSample > 0f && step > Options.FineSample * 1.5f
                ? (int)Math.Ceiling(step / Options.FineSample) : 1;
            for (int i = 1; i <= steps; i++)
            {
                float t = (float)i / steps;
                NavPoint after = Read(x + (xx - x) * t, z + (zz - z) * t);
                // Only rough steps are split. The last sub-step reuses after, so that sample is
                // not read twice.
                if (fine > 1 && Rough(before, after, step))
                {
                    float start = (float)(i - 1) / steps;
                    NavPoint previous = before;
                    for (int j = 1; j <= fine; j++)
                    {
                        float u = start + (t - start) * j / fine;
                        NavPoint sample = j == fine ? after : Read(x + (xx - x) * u, z + (zz - z) * u);
                        // A refused sub-step ends the leg with false, and seconds then holds only
                        // the cost summed so far.
                        if (!WalkStep(previous, sample, step / fine, mode, ref seconds, ref steep, ref swum, collect)) return false;
                        previous = sample;
                    }
                }
                else if (!WalkStep(before, after, step, mode, ref seconds, ref steep, ref swum, collect)) return false;
                // steep and swum are never reset between steps, so a climb or swim continues
                // across steps and sub-steps.
                before = after;
            }
            return true;
        }

        private bool WalkStep(NavPoint before, NavPoint next, float step, byte mode, ref float seconds,
            ref float steep, ref float swum, List<NavPoint> collect)
        {
            bool nearShip = mode == BoatMode && NearShip(before.X, before.Z) && NearShip(next.X, next.Z);
            float cost = StepSeconds(before, next, step, mode, nearShip, ref steep, ref swum);
            if (float.IsInfinity(cost)) return false;
            seconds += cost;
            if (collect != null)
            {
                // Stamps the mode before adding, so collect gets one point per priced step,
                // excluding the leg's start.
                next.Mode = mode;
                collect.Add(next);
            }
            return true;
        }

        private bool Rough(NavPoint before, NavPoint next, float step)
        {
            if (Water(before) != Water(next)) return true;
            // Example: with MaxSlope 0.78 and a 6 m step, a rise of more than 2.34 m counts as
            // rough, which is half the grade that makes walking steep.
            if (Math.Abs(SurfaceHeight(next) - SurfaceHeight(before)) > Options.MaxSlope * 0.5f * step) return true;
            return Options.Fine != null && (Options.Fine(before.X, before.Z) || Options.Fine(next.X, next.Z));
        }
    }
}
