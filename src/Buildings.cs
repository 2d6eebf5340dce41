using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    // Buildings on the maps: each placed piece is drawn as a flat top-down footprint, its colour taken
    // from the game's wear material and lightened for floors or darkened for roofs, with an outline that
    // fades out past the footprint. The shape is read once per prefab from its mesh bounds, or from its
    // colliders where it shows no mesh, and what is placed is found by walking the loaded sectors a slice
    // per frame, followed by what the host shared. Pieces outside explored land, inside locations high in
    // the sky or more than GroundReach metres above the ground are left out. The graphics sit just before
    // the map's pins and markers, so those draw over them.
    internal static class Buildings
    {
        /// <summary>
        /// PassSeconds is the pause between finished passes. MinPixels, OutlinePixels and
        /// CoverPixels are in the map's screen units. HideMetersPerPixel is the zoom beyond which
        /// nothing is drawn.
        /// </summary>
        private const float PassSeconds = 10f, SkyHeight = 1000f, GroundReach = 100f, MaxFootprint = 32f, MinPixels = 1.2f,
            HideMetersPerPixel = 16f, OutlinePixels = 1.2f, OutlineFrom = 0.5f, Muted = 0.2f, CoverPixels = 3f;
        private const double SliceMilliseconds = 1d;
        private const byte EdgeAlpha = 140;
        private const int MaxQuads = 16000, MaxRings = 8000;

        // How far a view may have moved before its drawn pieces are rebuilt instead of slid, and how much
        // around the view is drawn so a slide does not show an empty border.
        private const float SlideMargin = 0.3f, SlideReach = 0.25f;

        // The ground the pieces are measured against, tabulated: the generator's height is asked once per
        // 16 metre cell and kept. The table is dropped if the world is replaced.
        private static WorldGenerator _groundWorld;
        private static readonly Dictionary<long, float> Grounds = new Dictionary<long, float>();
        private sealed class Shape
        {
            internal float MinX, MaxX, MinZ, MaxZ, Top;
            internal Color32 Color, Edge;
            internal string Name;
        }

        // The shape and colour a prefab is drawn with, read once. A null shape is a prefab that is not a
        // building.
        private static readonly Dictionary<int, Shape> Shapes = new Dictionary<int, Shape>();
        private static FieldInfo _sectorsField;
        private static List<ZDO>[] _sectors;
        private static int _sector = -1, _inSector, _foundCount, _count;
        /// <summary>
        /// -1 matches no setting, so the first frame always takes the reset path in Frame.
        /// </summary>
        private static int _mode = -1;

        // Bumped whenever the set of pieces changes, so the layers rebuild rather than slide.
        private static int _version;

        // Counters for the log.
        private static int _passes, _sky, _high, _over;

        // The pieces being gathered by the running pass, the pieces of the last finished pass, sorted by
        // their top, and the sort keys of the running pass.
        private static Piece[] _found = new Piece[1024];
        private static Piece[] _pieces = new Piece[1024];
        private static float[] _keys = new float[1024];

        private static Layer _large, _small;
        private static bool[] _covered;
        private static readonly Color Paper = new Color(0.76f, 0.68f, 0.53f);

        internal static int Count => _count;

        // Pieces the host sent down, prefab, position and orientation, counted after the local sectors
        // unless the local scan already had them.
        internal struct SharedPiece
        {
            internal int Prefab;
            internal float X, Y, Z, Angle;
        }

        private static SharedPiece[] _shared;
        private static int _inShared, _sharedTaken;

        internal static void SetShared(SharedPiece[] pieces) {
            _shared = pieces;
            // A new shared list makes the next idle frame start a pass, rather than waiting out
            // PassSeconds.
            _nextPass = 0;
        }

        // A building is a prefab with a wear meter that is a placed piece; ships and carts are left out.
        private static float _nextPass;
        private static bool _warned;
        private static bool _newKind;
        internal static bool IsPiece(int prefab) {
            return ShapeOf(prefab) != null;
        }

        // What a placed piece is keyed by, so one the host has already sent down is not counted a second
        // time when the local scan has it too: the prefab and the position rounded to a quarter metre.
        internal static ulong PieceKey(int prefab, Vector3 position) {
            // These are the same multipliers as the pass hash in Add, but height is taken from the
            // position and not the piece's top, so a local and a shared copy of one piece get the
            // same key. Positions that round to the same quarter metre, for example x 10.1 and
            // 10.2 (both 40 after x4), give equal keys.
            return (ulong) prefab * 0x9E3779B97F4A7C15UL
                   ^ (ulong) Mathf.RoundToInt(position.x * 4) * 0xC2B2AE3D27D4EB4FUL
                   ^ (ulong) Mathf.RoundToInt(position.z * 4) * 0x165667B19E3779F9UL
                   ^ (ulong) Mathf.RoundToInt(position.y * 4) * 2870177450012600261UL;
        }

        private static bool _sizesLogged;
        private static ulong _hash, _lastHash;

        // The keys of the pieces the local scan found in this pass.
        private static readonly HashSet<ulong> Local = new HashSet<ulong>();

        internal static void Frame(Minimap map) {
            try {
                var large = map.m_mode == Minimap.MapMode.Large;
                bool small = map.m_mode == Minimap.MapMode.Small && Settings.MinimapTerrain.Value;
                int mode = Settings.Structures.Value;

                // A changed setting starts a fresh pass and drops what the old one showed.
                if (mode != _mode) {
                    _mode = mode;
                    // Setting _sector to -1 abandons a pass that was half done. _nextPass 0 starts
                    // a new one on the next scanning frame.
                    _sector = -1;
                    _nextPass = 0;
                    _count = 0;
                    _lastHash = 0;
                    _version++;
                }

                // Nothing is counted unless there is somewhere to show it.
                bool scanning = mode != 0 && ZDOMan.instance != null && ZNetScene.instance != null;
                if (scanning && (large || small)) {
                    Scan(mode);
                }

                Show(ref _large, map, map.m_mapImageLarge, map.m_pinRootLarge, "large map", scanning && large);
                Show(ref _small, map, map.m_mapImageSmall, map.m_pinRootSmall, "minimap", scanning && small);
            } catch (Exception e) {
                // Nothing drawn is better than taking the map down with it.
                if (!_warned) {
                    // This is logged once. The layers are hidden, but later frames try again and
                    // can show them.
                    Plugin.Log.LogWarning($"buildings on the map unavailable: {e}");
                }

                _warned = true;
                if (_large != null) {
                    _large.Root.SetActive(false);
                }

                if (_small != null) {
                    _small.Root.SetActive(false);
                }
            }
        }

        // One pass over the sectors, spread over frames: a slice ends once its time is spent, checked every
        // 64 objects and after each new kind of prefab, whose shape takes longer to read.
        private static void Scan(int mode) {
            // A negative _sector means no pass is running, so one is started once _nextPass has
            // come.
            if (_sector < 0) {
                if (Time.unscaledTime < _nextPass) {
                    return;
                }

                if (_sectorsField == null) {
                    _sectorsField = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
                }

                // If the field cannot be found or read, the next try is a whole PassSeconds later.
                _sectors = _sectorsField?.GetValue(ZDOMan.instance) as List<ZDO>[];
                if (_sectors == null) {
                    _nextPass = Time.unscaledTime + PassSeconds;
                    return;
                }

                _sector = 0;
                _inSector = 0;
                _inShared = 0;
                _sharedTaken = 0;
                _foundCount = 0;
                _hash = 0;
                _sky = _high = _over = 0;
                Local.Clear();
            }

            int limit = mode == 2 ? Settings.AllStructureLimit.Value : Settings.StructureLimit.Value;
            var watch = Stopwatch.StartNew();
            int steps = 0;
            while (_sector < _sectors.Length) {
                // (++steps & 63) is zero on every 64th step. Moving on to the next sector counts
                // as a step too.
                if ((++steps & 63) == 0 || _newKind) {
                    _newKind = false;
                    if (watch.Elapsed.TotalMilliseconds > SliceMilliseconds) {
                        return;
                    }
                }

                var list = _sectors[_sector];
                if (list == null || _inSector >= list.Count) {
                    _sector++;
                    _inSector = 0;
                } else {
                    Take(list[_inSector++], mode, limit);
                }
            }

            var shared = _shared;
            while (shared != null && _inShared < shared.Length) {
                if ((++steps & 63) == 0 || _newKind) {
                    _newKind = false;
                    if (watch.Elapsed.TotalMilliseconds > SliceMilliseconds) {
                        return;
                    }
                }

                TakeShared(shared[_inShared++], limit);
            }

            _passes++;
            // The buffers are swapped only when something changed. Otherwise the shown pieces and
            // _version stay as they were, and the layers can keep sliding.
            if (_hash != _lastHash || _foundCount != _count) {
                // Pieces end up ascending by their top, which Select walks from the end.
                Array.Sort(_keys, _found, 0, _foundCount);
                var swap = _found;
                _found = _pieces;
                _pieces = swap;
                _count = _foundCount;
                _lastHash = _hash;
                _version++;
                // After the swap, _found is the older buffer. It is grown to at least the shown
                // size so Add seldom has to resize mid-pass.
                if (_found.Length < _pieces.Length) {
                    _found = new Piece[_pieces.Length];
                }
            }

            _sector = -1;
            _nextPass = Time.unscaledTime + PassSeconds;
            // Counters are logged after the first pass and every 30th after that.
            if (Plugin.LogCounters.Value && (_passes == 1 || _passes % 30 == 0)) {
                Plugin.Log.LogInfo($"buildings on the map ({(mode == 2 ? "all structures" : "placed by players")}): {_count} pieces in explored land, " +
                                   $"{_sky} inside locations left out, {_high} more than {GroundReach.ToString("F0")} m above the ground left out, " +
                                   $"{_over} over the limit of {limit}, {Shapes.Count} kinds of objects seen, pass {_passes}" +
                                   (shared != null ? $", {_sharedTaken} of {shared.Length} pieces from the host" : ""));
            }

            if (Plugin.LogCounters.Value && !_sizesLogged) {
                _sizesLogged = true;
                LogLargest();
            }
        }

        private static void Take(ZDO zdo, int mode, int limit) {
            if (zdo == null || !zdo.IsValid()) {
                return;
            }

            int prefab = zdo.GetPrefab();
            var shape = ShapeOf(prefab);
            if (shape == null) {
                return;
            }

            var position = zdo.GetPosition();
            if (position.y > SkyHeight) {
                _sky++;
                return;
            }

            if (mode == 1 && zdo.GetLong(ZDOVars.s_creator, 0L) == 0L) {
                return;
            }

            // Keys are kept only while there is a shared list to compare against.
            if (_shared != null) {
                Local.Add(PieceKey(prefab, position));
            }

            Add(prefab, shape, position, zdo.GetRotation().eulerAngles.y * Mathf.Deg2Rad, limit);
        }

        private static void TakeShared(SharedPiece piece, int limit) {
            var shape = ShapeOf(piece.Prefab);
            if (shape == null) {
                return;
            }

            var position = new Vector3(piece.X, piece.Y, piece.Z);
            // Shared pieces are checked against Local by the same key, so one already counted by
            // the local scan is skipped.
            if (position.y > SkyHeight || Local.Contains(PieceKey(piece.Prefab, position))) {
                return;
            }

            int before = _foundCount;
            Add(piece.Prefab, shape, position, piece.Angle, limit);
            if (_foundCount > before) {
                _sharedTaken++;
            }
        }

        private static void Add(int prefab, Shape shape, Vector3 position, float angle, int limit) {
            // The checks run in this order so that the limit counts only pieces that would be
            // shown.
            if (!ExplorerArea.NearExplored(position.x, position.z, 0f)) {
                return;
            }

            if (position.y - Ground(position.x, position.z) > GroundReach) {
                _high++;
                return;
            }

            if (_foundCount >= limit) {
                _over++;
                return;
            }

            if (_foundCount == _found.Length) {
                Array.Resize(ref _found, _found.Length * 2);
                Array.Resize(ref _keys, _found.Length);
            }

            // After a swap, _found can be longer than _keys, and Array.Sort needs a key for every
            // piece.
            if (_keys.Length < _found.Length) {
                Array.Resize(ref _keys, _found.Length);
            }

            float top = position.y + shape.Top;
            _found[_foundCount] = new Piece {
                X = position.x, Z = position.z, Cos = Mathf.Cos(angle), Sin = Mathf.Sin(angle), Top = top,
                MinX = shape.MinX, MaxX = shape.MaxX, MinZ = shape.MinZ, MaxZ = shape.MaxZ,
                Color = shape.Color, Edge = shape.Edge
            };
            _keys[_foundCount] = top;
            _foundCount++;

            // A hash of the pass's pieces, so an unchanged world does not rebuild the layers.
            ulong key = (ulong) prefab * 0x9E3779B97F4A7C15UL
                        ^ (ulong) Mathf.RoundToInt(position.x * 4) * 0xC2B2AE3D27D4EB4FUL
                        ^ (ulong) Mathf.RoundToInt(position.z * 4) * 0x165667B19E3779F9UL
                        ^ (ulong) Mathf.RoundToInt(top * 4) * 2870177450012600261UL
                        ^ (ulong) Mathf.RoundToInt(angle * 100f) * 0xFF51AFD7ED558CCDUL;
            // The keys are summed, so the hash does not depend on the order in which sectors or
            // shared pieces were met. The angle enters rounded to hundredths of a radian.
            _hash += key ^ key >> 29;
        }

        private static float Ground(float x, float z) {
            var world = WorldGenerator.instance;
            if (world == null) {
                return float.MinValue;
            }

            if (world != _groundWorld) {
                Grounds.Clear();
                _groundWorld = world;
            }

            int cellX = Mathf.FloorToInt(x / 16f);
            int cellZ = Mathf.FloorToInt(z / 16f);
            // The z cell is cast to uint so a negative z does not sign-extend over the x half. For
            // example, x = -1 falls in cell -1, which is sampled at its centre, -8.
            long cell = (long) cellX << 32 ^ (uint) cellZ;
            if (!Grounds.TryGetValue(cell, out float height)) {
                // Each cell's height is read at its centre and stands for every piece in those 16
                // metres.
                Grounds[cell] = height = world.GetHeight(cellX * 16f + 8f, cellZ * 16f + 8f);
            }

            return height;
        }

        private static Shape ShapeOf(int hash) {
            if (Shapes.TryGetValue(hash, out Shape known)) {
                return known;
            }

            // Reading a new prefab's shape is slow, so this makes Scan check its time budget on
            // the next step.
            _newKind = true;
            Shape shape = null;
            var prefab = ZNetScene.instance.GetPrefab(hash);
            var wear = prefab != null ? prefab.GetComponent<WearNTear>() : null;
            if (wear != null && prefab.GetComponent<global::Piece>() != null && prefab.GetComponent<Ship>() == null &&
                prefab.GetComponent<Vagon>() == null) {
                // The prefab's own world placement is undone, so bounds come out in the prefab
                // root's space whatever its transform.
                var root = prefab.transform.worldToLocalMatrix;
                float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue, top = float.MinValue;

                void Include(Transform t, Bounds local) {
                    var toRoot = root * t.localToWorldMatrix;
                    // The three low bits of corner pick min or max on x, y and z, giving all eight
                    // corners of the local box. Their axis-aligned extent in root space may be
                    // larger than a rotated box.
                    for (int corner = 0; corner < 8; corner++) {
                        var point = toRoot.MultiplyPoint3x4(new Vector3(
                            corner % 2 == 0 ? local.min.x : local.max.x,
                            corner / 2 % 2 == 0 ? local.min.y : local.max.y,
                            corner / 4 == 0 ? local.min.z : local.max.z));
                        minX = Mathf.Min(minX, point.x);
                        maxX = Mathf.Max(maxX, point.x);
                        minZ = Mathf.Min(minZ, point.z);
                        maxZ = Mathf.Max(maxZ, point.z);
                        top = Mathf.Max(top, point.y);
                    }
                }

                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) {
                    // Inactive children are listed too, because of the true argument. Shown drops
                    // those under an inactive object below the root.
                    if (!renderer.enabled || !Shown(renderer.transform, prefab.transform)) {
                        continue;
                    }

                    if (renderer is MeshRenderer) {
                        var filter = renderer.GetComponent<MeshFilter>();
                        if (filter != null && filter.sharedMesh != null) {
                            Include(renderer.transform, filter.sharedMesh.bounds);
                        }
                    } else if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null) {
                        Include(renderer.transform, skinned.sharedMesh.bounds);
                    }
                }

                // Nothing visible: the solid colliders give the shape instead.
                if (minX == float.MaxValue) {
                    foreach (var collider in prefab.GetComponentsInChildren<Collider>(true)) {
                        if (collider.isTrigger) {
                            continue;
                        }

                        if (collider is BoxCollider box) {
                            Include(collider.transform, new Bounds(box.center, box.size));
                        } else if (collider is MeshCollider mesh && mesh.sharedMesh != null) {
                            Include(collider.transform, mesh.sharedMesh.bounds);
                        } else if (collider is SphereCollider sphere) {
                            Include(collider.transform, new Bounds(sphere.center, Vector3.one * sphere.radius * 2f));
                        } else if (collider is CapsuleCollider capsule) {
                            Include(collider.transform, new Bounds(capsule.center, new Vector3(capsule.radius * 2f, capsule.height, capsule.radius * 2f)));
                        }
                    }
                }

                // When neither renderers nor solid colliders gave a point, the spans are negative
                // infinity. Such a prefab fails both tests and is stored as null.
                if (maxX - minX > MaxFootprint || maxZ - minZ > MaxFootprint) {
                    if (Plugin.LogCounters.Value) {
                        Plugin.Log.LogInfo($"buildings on the map: {prefab.name} left out, its footprint is {(maxX - minX).ToString("F1")}x{(maxZ - minZ).ToString("F1")} m");
                    }
                } else if (maxX - minX >= 0.2f && maxZ - minZ >= 0.2f) {
                    var color = ColorOf(wear.m_materialType, prefab.name);
                    shape = new Shape {
                        MinX = minX, MaxX = maxX, MinZ = minZ, MaxZ = maxZ, Top = top,
                        Color = color, Edge = EdgeOf(color), Name = prefab.name
                    };
                }
            }

            // A null result is cached as well, so a prefab that is not a building is looked at
            // only once.
            Shapes[hash] = shape;
            return shape;
        }

        private static bool Shown(Transform t, Transform root) {
            for (; t != null && t != root; t = t.parent) {
                // Only objects below the root are checked, so a prefab root that is itself
                // inactive still counts as shown.
                if (!t.gameObject.activeSelf) {
                    return false;
                }
            }

            return true;
        }

        private static void LogLargest() {
            var shapes = new List<Shape>();
            foreach (var shape in Shapes.Values) {
                if (shape != null) {
                    shapes.Add(shape);
                }
            }

            shapes.Sort((a, b) => ((b.MaxX - b.MinX) * (b.MaxZ - b.MinZ)).CompareTo((a.MaxX - a.MinX) * (a.MaxZ - a.MinZ)));
            var text = new StringBuilder("buildings on the map, largest footprints:");
            for (int i = 0; i < Math.Min(8, shapes.Count); i++) {
                text.Append(' ').Append(shapes[i].Name).Append(' ')
                    .Append((shapes[i].MaxX - shapes[i].MinX).ToString("F1")).Append('x')
                    .Append((shapes[i].MaxZ - shapes[i].MinZ).ToString("F1")).Append(" m,");
            }

            Plugin.Log.LogInfo(text.ToString().TrimEnd(','));
        }

        private static Color32 ColorOf(WearNTear.MaterialType material, string name) {
            Color color;
            string lower = name.ToLowerInvariant();
            switch (material) {
                case WearNTear.MaterialType.Stone:
                    color = new Color(0.58f, 0.58f, 0.56f);
                    break;
                case WearNTear.MaterialType.Marble:
                    color = lower.Contains("blackmarble") ? new Color(0.21f, 0.21f, 0.23f) : new Color(0.86f, 0.85f, 0.82f);
                    break;
                case WearNTear.MaterialType.Iron:
                    color = new Color(0.32f, 0.32f, 0.34f);
                    break;
                case WearNTear.MaterialType.HardWood:
                    color = new Color(0.47f, 0.33f, 0.21f);
                    break;
                case WearNTear.MaterialType.Ashstone:
                    color = new Color(0.36f, 0.34f, 0.34f);
                    break;
                case WearNTear.MaterialType.Ancient:
                    color = new Color(0.45f, 0.38f, 0.3f);
                    break;
                case (WearNTear.MaterialType) 7:
                    color = new Color(0.76f, 0.85f, 0.92f);
                    break;
                case (WearNTear.MaterialType) 8:
                    color = new Color(0.55f, 0.4f, 0.26f);
                    break;
                default:
                    color = new Color(0.62f, 0.46f, 0.3f);
                    break;
            }

            if (lower.Contains("roof")) {
                // Roofs of wood-like materials get one fixed roof colour. Other roofs are darkened
                // to three quarters.
                color = material == WearNTear.MaterialType.Wood || material == WearNTear.MaterialType.HardWood || material == (WearNTear.MaterialType) 8
                    ? new Color(0.4f, 0.22f, 0.15f)
                    : color * 0.75f;
            } else if (lower.Contains("floor")) {
                color = Color.Lerp(color, Color.white, 0.12f);
            }

            // Every colour is moved a fifth of the way towards the map's paper tone. For example,
            // stone 0.58 becomes 0.58 + 0.2 × (0.76 - 0.58) ≈ 0.616 in red.
            color = Color.Lerp(color, Paper, Muted);
            // Multiplying by 0.75 also scaled alpha, so alpha is set back to opaque here.
            color.a = 1f;
            return (Color32) color;
        }

        // A light outline round a dark fill and a dark one round a light fill.
        private static Color32 EdgeOf(Color32 fill) {
            // This is a brightness from 0 to 1 using the usual 0.299/0.587/0.114 weights. Muted
            // black marble, about (0.32, 0.30, 0.29), gives roughly 0.31, so it gets the light
            // outline.
            if ((0.299f * fill.r + 0.587f * fill.g + 0.114f * fill.b) / 255f < 0.33f) {
                return new Color32(196, 192, 182, EdgeAlpha);
            }

            return new Color32(52, 42, 34, EdgeAlpha);
        }

        // Keeps a map's layer shown or hidden, and either slides what it drew when the view moved a little
        // or selects the pieces anew, with a margin around the view.
        private static void Show(ref Layer layer, Minimap map, RawImage image, RectTransform pins, string name, bool shown) {
            if (image == null) {
                return;
            }

            if (layer == null) {
                if (!shown) {
                    return;
                }

                layer = Create(image, name);
            }

            if (layer.Root.activeSelf != shown) {
                layer.Root.SetActive(shown);
            }

            if (!shown) {
                return;
            }

            Order(image.transform, layer.Root.transform, pins);
            var uv = image.uvRect;
            var rect = layer.Rect.rect;
            // Sliding needs the same layer size, the same set of pieces and the same zoom, because
            // a slide only moves what was already built.
            if (rect.size == layer.LastSize && layer.LastVersion == _version && uv.width == layer.LastUv.width &&
                uv.height == layer.LastUv.height && uv.width > 0f && uv.height > 0f) {
                // dx and dy are the move as a fraction of the view. The drawing shifts the
                // opposite way: a 0.1 move to the right shifts it left by a tenth of the rect.
                float dx = (uv.x - layer.LastUv.x) / uv.width;
                float dy = (uv.y - layer.LastUv.y) / uv.height;
                // SlideReach (0.25) stays below SlideMargin (0.3), so a slid view still lies
                // inside the area built around it.
                if (Math.Abs(dx) <= SlideReach && Math.Abs(dy) <= SlideReach) {
                    var shift = new Vector2(-dx * rect.width, -dy * rect.height);
                    if (shift != layer.Shift) {
                        Slide(layer, shift);
                    }

                    return;
                }
            }

            layer.LastUv = uv;
            layer.LastSize = rect.size;
            layer.LastVersion = _version;
            float span = map.m_textureSize * map.m_pixelSize;
            // pixels is screen units per metre. For example, a 1000 unit wide rect showing 500 m
            // gives 2, and the layer empties once a unit covers more than 16 m.
            float pixels = uv.width * span > 0f ? rect.width / (uv.width * span) : 0f;
            if (pixels > 0f && 1f / pixels <= HideMetersPerPixel) {
                var area = new Rect(rect.xMin - SlideMargin * rect.width, rect.yMin - SlideMargin * rect.height,
                    rect.width * (1f + 2f * SlideMargin), rect.height * (1f + 2f * SlideMargin));
                var areaUv = new Rect(uv.x - SlideMargin * uv.width, uv.y - SlideMargin * uv.height,
                    uv.width * (1f + 2f * SlideMargin), uv.height * (1f + 2f * SlideMargin));
                Select(_pieces, _count, area, areaUv, span, pixels, layer.Fills, layer.Edges);
            } else {
                layer.Fills.Clear();
                layer.Edges.Clear();
            }

            // A rebuild is built around the current view, so any earlier slide is taken back.
            Slide(layer, Vector2.zero);
            layer.Fill.SetVerticesDirty();
            layer.Edge.SetVerticesDirty();
        }

        private static void Slide(Layer layer, Vector2 shift) {
            layer.Shift = shift;
            ((RectTransform) layer.Fill.transform).anchoredPosition = shift;
            ((RectTransform) layer.Edge.transform).anchoredPosition = shift;
        }

        // Turns the pieces in view into screen quads and outline rings. The pieces are sorted by their top,
        // so they are taken from the highest down, and one whose cells on a coarse grid are all covered by
        // higher ones already is skipped; the lists are then turned round so the highest draw last.
        internal static int Select(Piece[] pieces, int count, Rect r, Rect uv, float span, float pixels,
            List<Quad> fills, List<Ring> edges) {
            fills.Clear();
            edges.Clear();
            if (pieces == null || count == 0 || span <= 0f || pixels <= 0f) {
                return 0;
            }

            float halfMin = MinPixels / 2f;
            // Outlines are left out when zoomed out below half a unit per metre. grow below then
            // comes back to OutlinePixels screen units.
            float outline = pixels >= OutlineFrom ? OutlinePixels / pixels : 0f;
            // The map texture is centred on world origin, so uv 0.5 is world 0.
            float left = uv.x * span - span / 2f;
            float bottom = uv.y * span - span / 2f;
            float width = uv.width * span;
            float height = uv.height * span;
            // Pieces up to 20 screen units outside the area are still taken, so footprints whose
            // centre is just outside show their part within it.
            float margin = 20f / pixels;
            int columns = Mathf.CeilToInt(r.width / CoverPixels) + 1;
            int rows = Mathf.CeilToInt(r.height / CoverPixels) + 1;
            if (_covered == null || _covered.Length < columns * rows) {
                _covered = new bool[columns * rows];
            } else {
                Array.Clear(_covered, 0, columns * rows);
            }

            // The loop runs from the highest top down. Once MaxQuads is reached, the lower pieces
            // are dropped.
            for (int index = count - 1; index >= 0 && fills.Count < MaxQuads; index--) {
                var piece = pieces[index];
                if (piece.X < left - margin || piece.X > left + width + margin ||
                    piece.Z < bottom - margin || piece.Z > bottom + height + margin) {
                    continue;
                }

                float cx = r.xMin + (piece.X - left) / width * r.width;
                float cy = r.yMin + (piece.Z - bottom) / height * r.height;
                float minX = piece.MinX * pixels;
                float maxX = piece.MaxX * pixels;
                float minZ = piece.MinZ * pixels;
                float maxZ = piece.MaxZ * pixels;
                // Footprints thinner than MinPixels are widened about their middle so they stay
                // visible.
                if (maxX - minX < MinPixels) {
                    float middle = (minX + maxX) / 2f;
                    minX = middle - halfMin;
                    maxX = middle + halfMin;
                }

                if (maxZ - minZ < MinPixels) {
                    float middle = (minZ + maxZ) / 2f;
                    minZ = middle - halfMin;
                    maxZ = middle + halfMin;
                }

                var quad = new Quad {
                    A = Corner(cx, cy, minX, minZ, piece),
                    B = Corner(cx, cy, minX, maxZ, piece),
                    C = Corner(cx, cy, maxX, maxZ, piece),
                    D = Corner(cx, cy, maxX, minZ, piece),
                    Color = piece.Color
                };

                float lowX = Math.Min(Math.Min(quad.A.x, quad.B.x), Math.Min(quad.C.x, quad.D.x)) - r.xMin;
                float highX = Math.Max(Math.Max(quad.A.x, quad.B.x), Math.Max(quad.C.x, quad.D.x)) - r.xMin;
                float lowY = Math.Min(Math.Min(quad.A.y, quad.B.y), Math.Min(quad.C.y, quad.D.y)) - r.yMin;
                float highY = Math.Max(Math.Max(quad.A.y, quad.B.y), Math.Max(quad.C.y, quad.D.y)) - r.yMin;
                // Only grid cells lying wholly inside the quad's screen bounds count. For example,
                // lowX 1 and highX 10 give columns 1 to 2 (3 to 9 units), since column 3 reaches
                // 12.
                int firstColumn = Mathf.CeilToInt(lowX / CoverPixels);
                int lastColumn = Mathf.FloorToInt(highX / CoverPixels) - 1;
                int firstRow = Mathf.CeilToInt(lowY / CoverPixels);
                int lastRow = Mathf.FloorToInt(highY / CoverPixels) - 1;
                // A quad narrower than a whole cell still tests and marks the one cell under its
                // middle, so tiny pieces are neither always skipped nor never covering.
                if (firstColumn > lastColumn) {
                    firstColumn = lastColumn = (int) ((lowX + highX) / 2f / CoverPixels);
                }

                if (firstRow > lastRow) {
                    firstRow = lastRow = (int) ((lowY + highY) / 2f / CoverPixels);
                }

                bool visible = false;
                for (int row = Math.Max(firstRow, 0); row <= Math.Min(lastRow, rows - 1) && !visible; row++) {
                    for (int column = Math.Max(firstColumn, 0); column <= Math.Min(lastColumn, columns - 1); column++) {
                        if (!_covered[row * columns + column]) {
                            visible = true;
                            break;
                        }
                    }
                }

                if (!visible) {
                    continue;
                }

                fills.Add(quad);
                if (outline > 0f && edges.Count < MaxRings) {
                    float grow = outline * pixels;
                    edges.Add(new Ring {
                        A = quad.A, B = quad.B, C = quad.C, D = quad.D,
                        OuterA = Corner(cx, cy, minX - grow, minZ - grow, piece),
                        OuterB = Corner(cx, cy, minX - grow, maxZ + grow, piece),
                        OuterC = Corner(cx, cy, maxX + grow, maxZ + grow, piece),
                        OuterD = Corner(cx, cy, maxX + grow, minZ - grow, piece),
                        Color = piece.Edge
                    });
                }

                for (int row = Math.Max(firstRow, 0); row <= Math.Min(lastRow, rows - 1); row++) {
                    for (int column = Math.Max(firstColumn, 0); column <= Math.Min(lastColumn, columns - 1); column++) {
                        _covered[row * columns + column] = true;
                    }
                }
            }

            // The lists are reversed so the highest pieces, taken first, are drawn last, over the
            // lower ones.
            fills.Reverse();
            edges.Reverse();
            return fills.Count;
        }

        internal static Vector3 Corner(float cx, float cy, float x, float z, Piece p) {
            // This turns the piece clockwise by its yaw, matching a Unity rotation about y: local
            // x maps to (cos, -sin) and local z to (sin, cos), with screen y along world z.
            return new Vector3(cx + x * p.Cos + z * p.Sin, cy - x * p.Sin + z * p.Cos);
        }

        private static Layer Create(RawImage image, string name) {
            // RectMask2D clips to the map image, since the built area reaches a margin beyond the
            // view.
            var root = new GameObject("ValheimNavigator_Buildings", typeof(RectTransform), typeof(RectMask2D));
            root.transform.SetParent(image.transform, false);
            var rect = (RectTransform) root.transform;
            Ui.Stretch(rect, 0f);
            var layer = new Layer { Root = root, Rect = rect };
            // The outline part is a child before the fill, so every fill draws over every outline.
            // A higher piece's fill hides the rings of the lower ones beneath it.
            layer.Edge = Part(root, "Outline", null, layer.Edges);
            layer.Fill = Part(root, "Fill", layer.Fills, null);
            if (Plugin.LogCounters.Value) {
                Plugin.Log.LogInfo($"buildings layer built on the {name}");
            }

            return layer;
        }

        private static BuildingGraphic Part(GameObject root, string name, List<Quad> quads, List<Ring> rings) {
            var part = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            part.transform.SetParent(root.transform, false);
            Ui.Stretch((RectTransform) part.transform, 0f);
            var graphic = part.AddComponent<BuildingGraphic>();
            graphic.raycastTarget = false;
            graphic.Quads = quads;
            graphic.Rings = rings;
            return graphic;
        }

        // Puts the layer before the map's pins and this mod's own overlays, so they draw over it.
        private static void Order(Transform parent, Transform layer, RectTransform pins) {
            int before = int.MaxValue;
            for (int i = 0; i < parent.childCount; i++) {
                var child = parent.GetChild(i);
                if (child == layer) {
                    continue;
                }

                if (child == pins || child.name == "ValheimNavigator_Markers" || child.name == "ValheimNavigator_SpawnAreas" ||
                    child.name == "ValheimNavigator_MiniRoute") {
                    before = i;
                    break;
                }
            }

            if (before == int.MaxValue) {
                return;
            }

            // The layer is only ever moved earlier, in front of the first pin or overlay child,
            // never later.
            if (layer.GetSiblingIndex() > before) {
                layer.SetSiblingIndex(before);
            }
        }

        private sealed class Layer
        {
            internal GameObject Root;
            internal RectTransform Rect;
            internal BuildingGraphic Fill, Edge;
            internal Rect LastUv;
            internal Vector2 LastSize, Shift;
            internal readonly List<Quad> Fills = new List<Quad>();
            internal readonly List<Ring> Edges = new List<Ring>();
            /// <summary>
            /// -1 can never equal _version, which starts at 0, so a new layer always builds on its
            /// first shown frame.
            /// </summary>
            internal int LastVersion = -1;
        }

        // Draws the quads as two triangles each, and each ring as a band from the footprint's edge, in the
        // outline colour, out to a transparent outer edge.
        internal sealed class BuildingGraphic : MaskableGraphic
        {
            internal List<Quad> Quads;
            internal List<Ring> Rings;

            protected override void OnPopulateMesh(VertexHelper vh) {
                vh.Clear();
                var uv = Vector4.zero;
                if (Quads != null) {
                    foreach (var quad in Quads) {
                        int first = vh.currentVertCount;
                        vh.AddVert(quad.A, quad.Color, uv);
                        vh.AddVert(quad.B, quad.Color, uv);
                        vh.AddVert(quad.C, quad.Color, uv);
                        vh.AddVert(quad.D, quad.Color, uv);
                        // Corners run A, B, C, D around the quad, so the fan from A covers it.
                        vh.AddTriangle(first, first + 1, first + 2);
                        vh.AddTriangle(first, first + 2, first + 3);
                    }
                }

                if (Rings != null) {
                    foreach (var ring in Rings) {
                        int first = vh.currentVertCount;
                        var clear = new Color32(ring.Color.r, ring.Color.g, ring.Color.b, 0);
                        vh.AddVert(ring.A, ring.Color, uv);
                        vh.AddVert(ring.B, ring.Color, uv);
                        vh.AddVert(ring.C, ring.Color, uv);
                        vh.AddVert(ring.D, ring.Color, uv);
                        vh.AddVert(ring.OuterA, clear, uv);
                        vh.AddVert(ring.OuterB, clear, uv);
                        vh.AddVert(ring.OuterC, clear, uv);
                        vh.AddVert(ring.OuterD, clear, uv);
                        for (int i = 0; i < 4; i++) {
                            int next = (i + 1) % 4;
                            // Each side of the ring is two triangles between the inner edge, in
                            // full outline colour, and the outer edge at alpha 0. The colour fades
                            // across the band.
                            vh.AddTriangle(first + i, first + next, first + 4 + next);
                            vh.AddTriangle(first + i, first + 4 + next, first + 4 + i);
                        }
                    }
                }
            }
        }

        internal struct Piece
        {
            internal float X, Z, Cos, Sin, Top, MinX, MaxX, MinZ, MaxZ;
            internal Color32 Color, Edge;
        }

        internal struct Quad
        {
            internal Vector3 A, B, C, D;
            internal Color32 Color;
        }

        internal struct Ring
        {
            internal Vector3 A, B, C, D, OuterA, OuterB, OuterC, OuterD;
            internal Color32 Color;
        }
    }
}
