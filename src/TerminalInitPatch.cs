using HarmonyLib;

namespace ValheimNavigator
{
    /// <summary>
    /// Registers the mod's console commands whenever the game's terminal is initialised.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class TerminalInitPatch
    {
        private static void Postfix()
        {
            // This runs on every terminal initialisation, so Register is called again each time.
            Commands.Register();
        }
    }
}
