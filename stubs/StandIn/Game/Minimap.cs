// Stands in for the game's map (Minimap): the large map and the minimap on a screen-space canvas, the
// map textures (biome colours, heights, forest mask, fog of war) computed from the world generator,
// exploration around the player, pins, and screen <-> world points over the large map. The texture
// covers textureSize * pixelSize metres centred on the world origin; a map uv of 0.5 is the origin.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { Small, Large }

    public enum PinType { Icon0, Icon3 = 3 }

    public class PinData
    {
        public string m_name;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
    }

    public static Minimap instance;
    public MapMode m_mode;
    public int m_textureSize = 512;
    public float m_pixelSize = 48f;
    private const float ExploreRadius = 100f, SmallZoom = 0.01f;
    // The width of the shown window in map uv.
    public float m_largeZoom = 0.12f;
    public GameObject m_largeRoot;
    private GameObject m_smallRoot;
    public RawImage m_mapImageLarge;
    public RawImage m_mapImageSmall;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinRootSmall;
    public TMP_Text m_biomeNameLarge;
    public Texture2D m_mapTexture;
    private Texture2D m_heightTexture;
    private Texture2D m_forestMaskTexture;
    // Red 0 where this player explored, green 0 where others did (shared); 255 elsewhere.
    private Texture2D m_fogTexture;
    private Material m_mapLargeShader;
    private readonly List<PinData> m_pins = new List<PinData>();
    private Color32[] m_fog;
    private Vector3 m_largeCentre;

    internal void Setup(Transform gui)
    {
        instance = this;
        int n = m_textureSize;
        var colours = new Color32[n * n];
        var heights = new float[n * n];
        var masks = new Color32[n * n];
        WorldGenerator world = m_generator = WorldGenerator.instance;
        Parallel.For(0, n, y =>
        {
            for (int x = 0; x < n; x++)
            {
                float wx = (x - n / 2f) * m_pixelSize, wz = (y - n / 2f) * m_pixelSize;
                Heightmap.Biome biome = world.GetBiome(wx, wz);
                float height = world.GetHeight(wx, wz);
                colours[y * n + x] = BiomeColor(biome);
                heights[y * n + x] = height;
                masks[y * n + x] = GetMaskColor(wx, wz, height, biome);
            }
        });
        m_fog = new Color32[n * n];
        for (int i = 0; i < m_fog.Length; i++) m_fog[i] = new Color32(255, 255, 255, 255);
        m_mapTexture = NewTexture("Map", TextureFormat.RGBA32);
        m_mapTexture.SetPixels32(colours);
        m_heightTexture = NewTexture("Height", TextureFormat.RFloat);
        m_heightTexture.SetPixelData(heights, 0);
        m_forestMaskTexture = NewTexture("ForestMask", TextureFormat.RGBA32);
        m_forestMaskTexture.SetPixels32(masks);
        m_fogTexture = NewTexture("Fog", TextureFormat.RGBA32);
        m_fogTexture.SetPixels32(m_fog);
        foreach (Texture2D texture in new[] { m_mapTexture, m_heightTexture, m_forestMaskTexture, m_fogTexture }) texture.Apply(false);
        m_mapLargeShader = new Material(Shader.Find("Minimap/Large")) { name = "MapLarge" };
        m_mapLargeShader.SetTexture("_MainTex", m_mapTexture);
        m_mapLargeShader.SetTexture("_MaskTex", m_forestMaskTexture);
        m_mapLargeShader.SetTexture("_HeightTex", m_heightTexture);
        m_mapLargeShader.SetTexture("_FogTex", m_fogTexture);

        m_largeRoot = StandInGame.UiRect("large", gui, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject;
        m_mapImageLarge = StandInGame.UiRect("map", m_largeRoot.transform, Vector2.zero, Vector2.one, new Vector2(100f, 60f), new Vector2(-100f, -60f), typeof(RawImage)).GetComponent<RawImage>();
        m_pinRootLarge = StandInGame.UiRect("pins", m_mapImageLarge.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        m_biomeNameLarge = StandInGame.UiRect("biome", m_largeRoot.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-150f, -55f), new Vector2(150f, -15f), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_smallRoot = StandInGame.UiRect("small", gui, Vector2.one, Vector2.one, new Vector2(-276f, -276f), new Vector2(-20f, -20f)).gameObject;
        m_mapImageSmall = StandInGame.UiRect("map", m_smallRoot.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(RawImage)).GetComponent<RawImage>();
        m_pinRootSmall = StandInGame.UiRect("pins", m_mapImageSmall.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        m_mapImageLarge.texture = m_mapImageSmall.texture = m_mapTexture;
        m_mapImageLarge.material = m_mapLargeShader;
        m_mapImageSmall.material = new Material(m_mapLargeShader) { name = "MapSmall" };
        SetMapMode(MapMode.Small);
    }

    private Texture2D NewTexture(string name, TextureFormat format) =>
        new Texture2D(m_textureSize, m_textureSize, format, false) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };

    private static Color32 BiomeColor(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return new Color32(146, 167, 92, 255);
            case Heightmap.Biome.BlackForest: return new Color32(107, 116, 63, 255);
            case Heightmap.Biome.Swamp: return new Color32(163, 114, 88, 255);
            case Heightmap.Biome.Plains: return new Color32(231, 171, 120, 255);
            case Heightmap.Biome.Mistlands: return new Color32(51, 51, 51, 255);
            case Heightmap.Biome.AshLands: return new Color32(123, 32, 32, 255);
            case Heightmap.Biome.Mountain:
            case Heightmap.Biome.DeepNorth: return new Color32(255, 255, 255, 255);
            default: return new Color32(30, 70, 120, 255);
        }
    }

    // Workers may still ask after the world is left, so the map keeps the generator it was made from.
    private WorldGenerator m_generator;
    private Color GetMaskColor(float wx, float wy, float height, Heightmap.Biome biome) => m_generator.Mask(wx, wy, biome);

    // Per frame: the player explores around them, and the minimap follows the player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Player.m_localPlayer == null) return;
        Vector3 p = Player.m_localPlayer.transform.position;
        Explore(p, ExploreRadius, false);
        m_mapImageSmall.uvRect = View(p, SmallZoom, m_mapImageSmall);
        if (m_mode != MapMode.Large) return;
        float wheel = ZInput.GetMouseScrollWheel();
        if (wheel != 0f) SetLargeView(m_largeCentre, Mathf.Clamp(m_largeZoom * (1f - wheel), 0.002f, 1f));
        m_biomeNameLarge.text = WorldGenerator.instance.GetBiome(p.x, p.z).ToString();
    }

    // Marks the fog pixels within radius metres of the point explored: by this player, or (shared)
    // by others, as a cartography table tells.
    internal void Explore(Vector3 p, float radius, bool shared)
    {
        int n = m_textureSize, cx = (int)(p.x / m_pixelSize + n / 2f), cy = (int)(p.z / m_pixelSize + n / 2f);
        int reach = Mathf.CeilToInt(radius / m_pixelSize);
        bool changed = false;
        for (int y = Mathf.Max(0, cy - reach); y <= Mathf.Min(n - 1, cy + reach); y++)
            for (int x = Mathf.Max(0, cx - reach); x <= Mathf.Min(n - 1, cx + reach); x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius / (m_pixelSize * m_pixelSize) && (shared ? m_fog[y * n + x].g : m_fog[y * n + x].r) != 0)
                {
                    if (shared) m_fog[y * n + x].g = 0;
                    else m_fog[y * n + x].r = 0;
                    changed = true;
                }
        if (!changed) return;
        m_fogTexture.SetPixels32(m_fog);
        m_fogTexture.Apply(false);
    }

    private bool IsExplored(Vector3 worldPoint)
    {
        int x = (int)(worldPoint.x / m_pixelSize + m_textureSize / 2f), y = (int)(worldPoint.z / m_pixelSize + m_textureSize / 2f);
        return x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && m_fogTexture.GetPixels(x, y, 1, 1)[0].r < 0.5f;
    }

    // The map window centred on a world point, zoom wide in uv, as tall as the image's aspect asks.
    private Rect View(Vector3 centre, float zoom, RawImage image)
    {
        Rect rect = image.rectTransform.rect;
        float tall = rect.width > 0f ? zoom * rect.height / rect.width : zoom, span = m_textureSize * m_pixelSize;
        return new Rect(centre.x / span + 0.5f - zoom / 2f, centre.z / span + 0.5f - tall / 2f, zoom, tall);
    }

    private void SetLargeView(Vector3 centre, float zoom)
    {
        m_largeCentre = centre;
        m_largeZoom = zoom;
        m_mapImageLarge.uvRect = View(centre, zoom, m_mapImageLarge);
    }

    // Shows one map and hides the other; the large map opens centred on the player.
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
        if (mode == MapMode.Large && Player.m_localPlayer != null) SetLargeView(Player.m_localPlayer.transform.position, m_largeZoom);
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        SetLargeView(point, m_largeZoom);
    }

    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        RectTransform rt = m_mapImageLarge.rectTransform;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, mousePos, null, out Vector2 local);
        Rect r = rt.rect, uv = m_mapImageLarge.uvRect;
        float span = m_textureSize * m_pixelSize;
        return new Vector3((uv.xMin + (local.x - r.xMin) / r.width * uv.width - 0.5f) * span, 0f,
            (uv.yMin + (local.y - r.yMin) / r.height * uv.height - 0.5f) * span);
    }

    // The screen point where a world point shows on the large map.
    public Vector3 WorldToScreenPoint(Vector3 worldPoint)
    {
        RectTransform rt = m_mapImageLarge.rectTransform;
        Rect r = rt.rect, uv = m_mapImageLarge.uvRect;
        float span = m_textureSize * m_pixelSize;
        return rt.TransformPoint(new Vector3(r.xMin + (worldPoint.x / span + 0.5f - uv.xMin) / uv.width * r.width,
            r.yMin + (worldPoint.z / span + 0.5f - uv.yMin) / uv.height * r.height, 0f));
    }

    // 16 screen pixels of the large map, in metres.
    private float PinInteractRadius => 16f * m_mapImageLarge.uvRect.width * m_textureSize * m_pixelSize / m_mapImageLarge.rectTransform.rect.width;

    private PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData closest = null;
        foreach (PinData pin in m_pins)
        {
            float distance = Vector2.Distance(new Vector2(pin.m_pos.x, pin.m_pos.z), new Vector2(pos.x, pos.z));
            if (distance < radius) { closest = pin; radius = distance; }
        }
        return closest;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_name = name, m_pos = pos, m_save = save };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    // No pin name is ever being typed in the stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InTextInput() => false;

    // The map's own click: a click on a pin checks or unchecks it; elsewhere it does nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(Input.mousePosition), PinInteractRadius);
        if (pin != null) pin.m_checked = !pin.m_checked;
    }
}
