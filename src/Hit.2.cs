/*
 * Holds what the cursor is over and tells whether two such hits name the same thing.
 */
using UnityEngine;

namespace ValheimNavigator
{
    /// <summary>One thing the cursor is over; only one of its members is set.</summary>
    internal sealed class Hit
    {
        internal KindData Kind;
        internal PortalInfo Portal;
        internal Minimap.PinData Pin;
        internal KnownMark Known;

        internal bool Is(Hit other)
        {
            if (other == null) return false;
            // The first set member decides the test; Kind, Pin and Known match only on the very
            // same object.
            if (Kind != null) return ReferenceEquals(Kind, other.Kind);
            if (Pin != null) return ReferenceEquals(Pin, other.Pin);
            if (Known != null) return ReferenceEquals(Known, other.Known);
            // Portals match by tag and coordinates, so two separate objects with equal values
            // count as one.
            return other.Portal != null && Portal.Tag == other.Portal.Tag && Portal.X == other.Portal.X && Portal.Z == other.Portal.Z;
        }
    }
}
