using UnityEngine;

namespace ValheimNavigator
{
    // A place the mod adds to the map.
    internal sealed class KnownMark
    {
        /// <summary>
        /// Map position. Targets built from a mark use 0 for height.
        /// </summary>
        internal float X, Z, Radius;
        internal string Name, Contents, Subtype;
        internal string Id;
        internal bool Shared;
        /// <summary>
        /// Marks with Kind 1 are left out of the Find page list.
        /// </summary>
        internal int Kind;
        internal bool Mined;
    }
}
