namespace ValheimNavigator
{
    // what is under the cursor
    internal sealed class Hit
    {
        /// <summary>
        /// Is checks Kind, then Pin, then Known, then Portal, so the first one set decides the
        /// match.
        /// </summary>
        internal KindData Kind;
        internal PortalInfo Portal;
        internal Minimap.PinData Pin;
        internal KnownMark Known;

        // Kinds, pins and known marks match by instance, portals by tag and position.
        internal bool Is(Hit other)
        {
            if (other == null) return false;
            if (Kind != null) return ReferenceEquals(Kind, other.Kind);
            if (Pin != null) return ReferenceEquals(Pin, other.Pin);
            if (Known != null) return ReferenceEquals(Known, other.Known);
            // Portal positions must match exactly.
            return other.Portal != null && Portal.Tag == other.Portal.Tag && Portal.X == other.Portal.X && Portal.Z == other.Portal.Z;
        }
    }

}
