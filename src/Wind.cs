using UnityEngine;

namespace ValheimNavigator
{
    // Mirrors EnvMan.GetWindIntensity, evaluated ahead of the clock instead of at the present
    // one. The random seeds are a pure function of world time and only change as sampling
    // moves through time, so the vanilla random state is saved and restored.
    internal static class Wind
    {
        internal struct Sample
        {
            internal float X, Z, Intensity;
        }

        internal static Sample At(double seconds)
        {
            EnvMan env = EnvMan.instance;
            // Without an environment manager, or with a period too short to divide by 8 into
            // non-zero steps, a steady half-strength wind from +Z is returned.
            if (env == null || env.m_windPeriodDuration < 8) return new Sample { X = 0, Z = 1, Intensity = 0.5f };

            long t = (long)seconds;
            float angle = 0f;
            float intensity = 0.5f;
            // InitState below reseeds Unity's shared generator, so its state is put back
            // afterwards to leave other random draws unchanged.
            Random.State saved = Random.state;
            foreach (int scale in new[] { 1, 2, 4, 8 })
            {
                // Each scale splits the period finer, e.g. period 1000 gives seed steps of 1000,
                // 500, 250 and 125 seconds.
                Random.InitState((int)(t / (env.m_windPeriodDuration / scale)));
                angle += Random.value * 2f * Mathf.PI / scale;
                intensity += -0.5f / scale + Random.value / scale;
            }
            Random.state = saved;

            EnvSetup setup = env.GetCurrentEnvironment();
            // Raw intensity spans 0.5 ± (0.5+0.25+0.125+0.0625), so it is mapped through the
            // environment's wind range and clamped.
            float vanilla = setup != null ? Mathf.Lerp(setup.m_windMin, setup.m_windMax, intensity) : intensity;
            return new Sample { X = Mathf.Sin(angle), Z = Mathf.Cos(angle), Intensity = Mathf.Clamp01(vanilla) };
        }

        // |Σ intensity·direction| / sample count, so opposite winds of equal strength cancel
        // to zero instead of averaging out into a believable one.
        internal static Sample Mean(float horizonSeconds)
        {
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
            // One sample every 30 seconds including now, e.g. a 90 second horizon takes 4 samples;
            // never fewer than one.
            int n = Mathf.Max(1, (int)(horizonSeconds / 30f) + 1);
            float x = 0, z = 0, total = 0;
            for (int i = 0; i < n; i++)
            {
                Sample s = At(now + i * 30d);
                x += s.X * s.Intensity;
                z += s.Z * s.Intensity;
                total += s.Intensity;
            }
            float len = Mathf.Sqrt(x * x + z * z);
            // A near-zero resultant has no usable direction, so it yields calm pointing along +Z.
            if (len < 0.0001f) return new Sample { X = 0, Z = 1, Intensity = 0 };
            return new Sample { X = x / len, Z = z / len, Intensity = Mathf.Clamp01(len / n) };
        }
    }
}
