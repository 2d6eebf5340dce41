// The start: does the host's part of the game around the plug-in. It loads a world file into the
// stand-in game, loads the plug-in as the mod loader does (a GameObject with the plug-in component:
// Awake, then Update every frame), initialises the console, runs frames and takes input lines.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public sealed class Options
    {
        public string World;
        public string Data = "data";
        public int HostPort, JoinPort;
        public bool Dedicated;
    }

    public sealed class Game
    {
        // Game seconds each frame stands for; 30 frames a second.
        public const float Step = 1f / 30f;
        private Vector2 _pointer;
        private Vector2? _pointed; // the world point of the last `point`

        public Game(Options options)
        {
            BepInEx.Logging.Logger.Write = Print;
            Paths.SetRoot(options.Data);
            Engine.TemporaryCachePath = Path.Combine(Path.GetFullPath(options.Data), "temp");
            StandInGame.Load(options.World, options.Dedicated);
            Print("world " + StandInGame.File.Name + " loaded" + (options.Dedicated ? ", dedicated server" : ""));
            if (options.HostPort != 0) { NetLink.Listen(options.HostPort); Print("hosting on 127.0.0.1:" + options.HostPort); }
            if (options.JoinPort != 0) { NetLink.Join(options.JoinPort); Print("joined 127.0.0.1:" + options.JoinPort); }
            LoadPlugins();
            StandInGame.Console.InitTerminal();
            Frames(10);
        }

        // What the mod loader does: every plug-in class of the assemblies beside the host gets a
        // GameObject of its own, is listed in the plug-in table and is added as a component.
        private static void LoadPlugins()
        {
            var manager = new GameObject("BepInEx_Manager");
            foreach (string path in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                Type[] types;
                try
                {
                    Assembly assembly = Assembly.Load(AssemblyName.GetAssemblyName(path));
                    if (!assembly.GetReferencedAssemblies().Any(a => a.Name == "StandIn")) continue;
                    types = assembly.GetTypes();
                }
                catch (Exception) { continue; } // not a plug-in, or one that can't load here
                foreach (Type type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    var info = new PluginInfo { Metadata = meta };
                    Chainloader.PluginInfos[meta.GUID] = info;
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                }
            }
        }

        public void Print(string line) => Console.WriteLine(line);

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) StandInGame.Frame(Step);
        }

        // Leaving the world, as the game does on quitting: the player and the world generator go,
        // and the frames after it let the plug-in close what it has open.
        public void Leave()
        {
            if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            Player.m_localPlayer = null;
            WorldGenerator.instance = null;
            Frames(3);
        }

        // Runs frames at the game's pace for a number of seconds, so background threads get their time.
        public void Wait(float seconds)
        {
            var clock = Stopwatch.StartNew();
            for (int frame = 1; frame * Step <= seconds; frame++)
            {
                StandInGame.Frame(Step);
                int ahead = (int)(frame * Step * 1000f - clock.ElapsedMilliseconds);
                if (ahead > 0) System.Threading.Thread.Sleep(ahead);
            }
        }

        // One input line: host input, or else a console line.
        public void Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(words[0].Length).Trim();
            switch (words[0])
            {
                case "frames": Frames(int.Parse(words[1])); break;
                case "wait": Wait(Number(words[1])); break;
                case "map":
                    // Shift is held while the large map opens, as a player does to bring the panel up.
                    bool shift = words.Length > 1 && words[1] == "shift";
                    lock (Engine.HeldKeys) if (shift) Engine.HeldKeys.Add(KeyCode.LeftShift);
                    Map.SetMapMode(Minimap.MapMode.Large);
                    Frames(2);
                    lock (Engine.HeldKeys) Engine.HeldKeys.Remove(KeyCode.LeftShift);
                    break;
                case "close":
                case "minimap": Map.SetMapMode(Minimap.MapMode.Small); Frames(2); break;
                case "point":
                    _pointed = new Vector2(Number(words[1]), Number(words[2]));
                    PointAt(Map.WorldToScreenPoint(new Vector3(_pointed.Value.x, 0f, _pointed.Value.y)));
                    break;
                case "pointworld": PointAt(OnPicture(Number(words[1]), Number(words[2]))); break;
                case "click": Click(); break;
                case "press": Press(rest); break;
                case "type":
                    if (!Engine.TypeText(rest)) Print("no text box has the focus");
                    Frames(1);
                    break;
                case "enter":
                    if (!Engine.Submit()) Print("no text box has the focus");
                    Frames(1);
                    break;
                // The game reads the wheel for the map; the UI under the pointer takes it too.
                case "wheel": ZInput.s_mouseScrollWheel = Number(words[1]); Engine.Scroll(_pointer, Number(words[1])); Frames(1); ZInput.s_mouseScrollWheel = 0f; break;
                case "move": StandInGame.MovePlayer(Number(words[1]), Number(words[2])); Frames(1); break;
                // The character dies: the game has no local player until it respawns.
                case "die": UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject); Player.m_localPlayer = null; Frames(1); break;
                case "show": Show(); break;
                case "snap": Snap.Write(rest); Print("snap written to " + rest); break;
                default:
                    Terminal terminal = StandInGame.Console;
                    terminal.m_output.Clear();
                    if (!terminal.TryRunCommand(line)) Print("unknown command: " + words[0]);
                    foreach (string said in terminal.m_output) Print(said);
                    Frames(1);
                    break;
            }
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static Minimap Map => Minimap.instance ?? throw new InvalidOperationException("no map on a dedicated server");

        private void PointAt(Vector3 screen)
        {
            _pointer = new Vector2(screen.x, screen.y);
            Engine.Hover(_pointer);
            Frames(1);
        }

        // A world point on the World tab's picture of the whole world.
        private static Vector3 OnPicture(float x, float z)
        {
            RawImage picture = Engine.All.Where(g => g.activeInHierarchy && g.GetComponent<ValheimNavigator.OverviewClick>() != null)
                .Select(g => g.GetComponent<RawImage>()).FirstOrDefault() ?? throw new InvalidOperationException("the World tab is not open");
            Minimap map = Map;
            float t = map.m_textureSize;
            Rect r = picture.rectTransform.rect;
            return picture.rectTransform.TransformPoint(new Vector3(r.xMin + (x / map.m_pixelSize + t / 2f) / t * r.width,
                r.yMin + (z / map.m_pixelSize + t / 2f) / t * r.height, 0f));
        }

        // A left click where the pointer is: the UI under it takes it, else the large map does.
        private void Click()
        {
            GameObject taker = Engine.Click(_pointer);
            if (taker == null && Map.m_mode == Minimap.MapMode.Large
                && Engine.Raycast(_pointer) is Graphic under && under.gameObject == Map.m_mapImageLarge.gameObject)
                Map.OnMapLeftClick();
            Frames(1);
        }

        // Clicks the visible control whose text (or else name) is given, the topmost where several match.
        private void Press(string text)
        {
            TMP_Text label = Engine.Drawn().OfType<TMP_Text>()
                .LastOrDefault(t => string.Equals(t.text?.Trim(), text, StringComparison.OrdinalIgnoreCase) && Clickable(t.transform))
                // or by the control's name, or "name/text", where several show the same text (e.g. "<", "Route")
                ?? Engine.Drawn().OfType<TMP_Text>().LastOrDefault(t => (t.transform.parent?.name == text || t.transform.parent?.name + "/" + t.text?.Trim() == text) && Clickable(t.transform));
            if (label == null)
            {
                Print("no control shows \"" + text + "\"");
                return;
            }
            Rect r = label.rectTransform.rect;
            _pointer = label.rectTransform.TransformPoint(new Vector3(r.center.x, r.center.y, 0f));
            if (Engine.Click(_pointer) == null) Print("\"" + text + "\" is covered");
            Frames(1);
        }

        private static bool Clickable(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.GetComponent<Selectable>() != null || t.GetComponent<UnityEngine.EventSystems.IPointerClickHandler>() != null) return true;
            return false;
        }

        // What the screen holds now: visible texts, map pins and what each drawn layer holds.
        private void Show()
        {
            var lines = new List<string>();
            foreach (Graphic graphic in Engine.Drawn())
            {
                if (graphic is TMP_Text text)
                {
                    if (!string.IsNullOrWhiteSpace(text.text)) lines.Add("text " + Where(graphic.transform) + ": " + text.text.Replace("\n", " | "));
                }
                else if (graphic is ValheimNavigator.MarkerGraphic marks)
                {
                    if (marks.Dots.Count + marks.Segs.Count + marks.Symbols.Count > 0)
                        lines.Add("layer " + Where(graphic.transform) + ": " + marks.Dots.Count + " dots, " + marks.Segs.Count + " lines, " + marks.Symbols.Count + " icons");
                }
                else if (graphic is RawImage image && image.texture != null && graphic.gameObject.GetComponentInParent<Minimap>(true) == null)
                    lines.Add("image " + Where(graphic.transform) + ": " + image.texture.width + "x" + image.texture.height + Under(image));
                else if (!(graphic is Image) && !(graphic is RawImage))
                {
                    int vertices = Engine.Mesh(graphic)?.currentVertCount ?? 0;
                    if (vertices > 0) lines.Add("layer " + Where(graphic.transform) + ": " + vertices + " vertices");
                }
            }
            if (Minimap.instance != null)
            {
                lines.Add("map " + Minimap.instance.m_mode);
                if (Minimap.instance.m_mode == Minimap.MapMode.Large) lines.Add("map zoom " + Minimap.instance.m_largeZoom.ToString("F3", CultureInfo.InvariantCulture));
                // The game leaves its map keys alone while this is true.
                if (Minimap.InTextInput()) lines.Add("map keys go to a text box");
                foreach (Minimap.PinData pin in ValheimNavigator.MapAccess.Pins(Minimap.instance))
                    lines.Add("pin " + pin.m_name + " at " + pin.m_pos.x.ToString("F0") + ", " + pin.m_pos.z.ToString("F0") + (pin.m_save ? ", saved" : "") + (pin.m_checked ? ", checked" : ""));
            }
            if (Player.m_localPlayer != null)
            {
                Vector3 p = Player.m_localPlayer.transform.position;
                lines.Add("player at " + p.x.ToString("F0") + ", " + p.z.ToString("F0"));
            }
            FineData(lines);
            if (GUIUtility.systemCopyBuffer.Length > 0) lines.Add("clipboard " + GUIUtility.systemCopyBuffer);
            foreach (string line in lines) Print(line);
        }

        // The image's texel under the pointer, where the pointer is on the image.
        private string Under(RawImage image)
        {
            Rect r = image.rectTransform.rect, uv = image.uvRect;
            Vector3 at = image.rectTransform.InverseTransformPoint(new Vector3(_pointer.x, _pointer.y, 0f));
            if (!(image.texture is Texture2D texture) || !r.Contains(at)) return "";
            Color32 c = texture.GetPixel((int)((uv.x + (at.x - r.xMin) / r.width * uv.width) * texture.width), (int)((uv.y + (at.y - r.yMin) / r.height * uv.height) * texture.height));
            return ", under the pointer " + c.r + " " + c.g + " " + c.b + " " + c.a;
        }

        // The detailed map's own data (its height and paint textures through its window) at the
        // world point last pointed at; the drawing from them is the renderer's.
        private void FineData(List<string> lines)
        {
            Transform layer = Minimap.instance?.m_mapImageLarge.transform.Find("ValheimNavigator_DetailedMap");
            if (_pointed == null || layer == null || !layer.gameObject.activeInHierarchy) return;
            Material m = layer.GetComponent<RawImage>().material;
            Vector4 w = m.GetVector("_Window");
            var height = (Texture2D)m.GetTexture("_FineHeight");
            int col = (int)((_pointed.Value.x - w.x) / w.z * height.width), row = (int)((_pointed.Value.y - w.y) / w.z * height.height);
            Color32 paint = ((Texture2D)m.GetTexture("_FinePaint")).GetPixel(col, row);
            lines.Add("detailed map at " + _pointed.Value.x + ", " + _pointed.Value.y + ": height " + height.GetPixel(col, row).r.ToString("F2", CultureInfo.InvariantCulture)
                + ", paint " + paint.r + " " + paint.g + " " + paint.b + " " + paint.a);
        }

        // The object's name with its parent's, enough to tell the texts apart.
        private static string Where(Transform t) => (t.parent != null ? t.parent.name + "/" : "") + t.name;
    }
}
