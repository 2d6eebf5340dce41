using BepInEx;
using UnityEngine;
namespace ValheimNavigator
{
    /// <summary>A portal: its tag, id and position.</summary>
    internal sealed class PortalInfo
    {
        internal string Tag;
        internal string Id;
        internal float X;
        internal float Y;
        internal float Z;
    }
}
