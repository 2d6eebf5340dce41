namespace ValheimNavigator
{
    /// <summary>
    /// Plain mutable record; unset strings stay null, numbers zero, flags false.
    /// </summary>
    internal sealed class KnownMark
    {
        internal float X;
        internal float Z;
        internal float Radius;
        internal string Name;
        internal string Contents;
        internal string Subtype;
        internal string Id;
        internal bool Shared;
        internal int Kind;
        internal bool Mined;
    }
}
