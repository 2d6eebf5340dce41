using BepInEx;
using UnityEngine;

namespace ValheimNavigator.Tests
{
    // For tests of the plug-in's rules in the test process itself: the plug-in is loaded once, as the
    // mod loader does, so its log and settings are bound (to a config folder of the test run's own).
    internal static class InProcess
    {
        private static readonly object Gate = new object();
        private static bool _loaded;

        internal static void Load()
        {
            lock (Gate)
            {
                if (_loaded) return;
                Paths.SetRoot(HostProcess.NewData());
                new GameObject("BepInEx_Manager").AddComponent<Plugin>();
                _loaded = true;
            }
        }
    }
}
