// Stands in for the game's TerrainComp: the terrain compiler of a loaded zone, holding the players'
// edits of the zone's 33 x 33 vertices (2 m apart, both edges included, row by row from the zone's
// -x, -z corner): a height change in metres and a paint colour (r dirt, g cultivated, b paved) where a
// vertex is edited. A zone's edits are the world file's edit lines that reach it, taken when the
// zone loads; the revision counts them and stays 0 while nothing edits the zone.
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
    private const int Points = 33;

    private uint m_lastDataRevision;
    public bool[] m_heightEdited = new bool[Points * Points];
    public float[] m_heightDelta = new float[Points * Points];
    public bool[] m_paintEdited = new bool[Points * Points];
    public Color[] m_paint = new Color[Points * Points];

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(pos);
        return heightmap != null ? heightmap.GetComponent<TerrainComp>() : null;
    }

    private void Awake()
    {
        Vector3 corner = transform.position - new Vector3(32f, 0f, 32f);
        foreach (WorldFile.Edit edit in StandInGame.File.Edits)
        {
            bool reached = false;
            for (int i = 0; i < Points * Points; i++)
            {
                float dx = corner.x + i % Points * 2f - edit.X, dz = corner.z + i / Points * 2f - edit.Z;
                if (dx * dx + dz * dz > edit.Radius * edit.Radius) continue;
                reached = true;
                if (edit.Raise != 0f) { m_heightEdited[i] = true; m_heightDelta[i] += edit.Raise; }
                if (edit.Paint.HasValue) { m_paintEdited[i] = true; m_paint[i] = edit.Paint.Value; }
            }
            if (reached) m_lastDataRevision++;
        }
    }

    // The height change at a point of the zone: that of its nearest vertex.
    internal float Delta(Vector3 point) => m_heightDelta[Vertex(point)];

    internal Color Paint(Vector3 point) => m_paint[Vertex(point)];

    private int Vertex(Vector3 point)
    {
        Vector3 corner = transform.position - new Vector3(32f, 0f, 32f);
        return Mathf.RoundToInt((point.z - corner.z) / 2f) * Points + Mathf.RoundToInt((point.x - corner.x) / 2f);
    }
}
