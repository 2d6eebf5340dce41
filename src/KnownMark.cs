/*
 * Plain data holder for a mark: a position as X and Z, a radius, text fields, two flags and an
 * integer kind.
 */
namespace ValheimNavigator
{
    internal sealed class KnownMark
    {
        // Kinds; from Bed on, a kind's glyph code is Kind + 10.
        internal const int OreVein = 0;
        internal const int Area = 1;
        internal const int Hazard = 2;
        internal const int Bed = 3;
        internal const int Vehicle = 4;
        internal const int Tombstone = 5;
        internal const int Tamed = 6;
        internal const int Container = 7;
        internal float X;
        internal float Z;
        internal float Radius;
        internal string Name;
        internal string Contents;
        internal string Subtype;
        internal string Id;
        internal bool Shared;
        /// <summary>
        /// As a plain int, Kind is not limited to the eight constants above; for example, Tamed (6)
        /// gives glyph code 16 under the rule above.
        /// </summary>
        internal int Kind;
        internal bool Mined;
    }
}
