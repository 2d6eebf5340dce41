namespace ValheimNavigator
{
    // One 256 metre terrain tile at 2 metre cells: quantized heights, the biome
    // byte and the three mask colour bytes of each cell.
    internal sealed class FineTile
    {
        /// <summary>
        /// 128 cells of 2 m make 256 m.
        /// </summary>
        internal const int Cells = 128;
        /// <summary>
        /// 6 bytes per cell: 2 for the height, 1 for the biome, 3 for the mask.
        /// </summary>
        internal const int Bytes = Cells * Cells * 6;

        internal int X;
        internal int Z;
        internal readonly short[] Height = new short[Cells * Cells];
        internal readonly byte[] Biome = new byte[Cells * Cells];
        internal readonly byte[] Mask = new byte[Cells * Cells * 3];
    }
}
