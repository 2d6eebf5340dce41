namespace ValheimNavigator
{
    /// <summary>
    /// One route sample or route point. A value type: copies are changed and stored back, and
    /// cached samples stay as they are.
    /// </summary>
    internal struct NavPoint
    {
        internal float X;
        internal float Z;
        /// <summary>Ground height, or the seabed under water; NaN where it is not known.</summary>
        internal float Height;
        internal NavSurface Surface;
        /// <summary>Danger rank of the biome.</summary>
        internal byte Rank;
        /// <summary>NavMode: 0 walk, 1 sail, 2 portal jump.</summary>
        internal byte Mode;
        /// <summary>Path speed factor; 0 or less means none.</summary>
        internal float Speed;
        /// <summary>0 generator, 1 loaded ground, 2 remembered, 3 rock top.</summary>
        internal byte Source;
    }

    /// <summary>What a route sample stands on. Land is the default.</summary>
    internal enum NavSurface
    {
        Land,
        Water,
        AshWater,
        Lava,
        Obstacle,
    }

    /// <summary>How a route point is travelled.</summary>
    internal static class NavMode
    {
        internal const byte Land = 0;
        internal const byte Sail = 1;
        internal const byte Portal = 2;
    }

    /// <summary>Route-map layers and zone sides.</summary>
    internal static class Navigation
    {
        internal const byte Foot = 0;
        internal const byte Sea = 1;
        // Sides: 0 = +x, 1 = +z, 2 = -x, 3 = -z.
        internal const int East = 0;
        internal const int North = 1;
        internal const int West = 2;
        internal const int South = 3;
    }
}
