/*
 * Scatters a skin's props over a terrain map and keeps them in step with destruction. The
 * constructor runs Place, which surveys top and underside surface runs and chooses sprites with a
 * seeded Pcg32, then BuildMeshes, which bins props into 1024-pixel strips, splits animated pieces
 * into separate sprite objects and triangulates each strip. Update then drives animated pieces and
 * falling props each frame. GroundChanged marks props whose support is gone, hides their pieces,
 * spawns a falling copy on High and rebuilds only the strips it touched. Positions are terrain
 * pixels and become world units by dividing by Ppu.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Terrain;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The skin's scatter: the hero art set on the terrain at level load, seeded (so it's the same every
    /// client), following surfaces, never on top of a spawn point. Props go when the ground under them
    /// goes. The surface survey checks every pixel of every column; on mega maps the columns run on
    /// worker threads.
    /// </summary>
    public sealed class ThemedProps
    {
        /// <summary>
        /// Terrain pixels per world unit; every world coordinate in this class is a terrain
        /// coordinate divided by it.
        /// </summary>
        const int StripWidth = 1024;
        const float Ppu = 2f;

        /// <summary>
        /// Each sprite is one quad sharing one material: mesh strips of 1024, one draw call per strip, and
        /// a strip is rebuilt only when the ground under one of its props goes. The animated parts and
        /// grass sway stay as their own little game objects on Medium and up; Low can't afford the draw
        /// calls and gets the art still.
        /// </summary>
        readonly List<Placed> _props = new List<Placed>();
        readonly List<StripMesh> _strips = new List<StripMesh>();
        /// <summary>
        /// Props lists the placed props whose quads this strip's mesh draws; a swaying prop is
        /// taken out of it once it becomes its own object.
        /// </summary>
        sealed class StripMesh { public Mesh Mesh; public GameObject Go; public readonly List<Placed> Props = new List<Placed>(); }
        readonly List<Animated> _animated = new List<Animated>();
        readonly List<Falling> _falling = new List<Falling>();
        readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Props whose art was moved out of the strip meshes into their own objects.
        /// </summary>
        readonly HashSet<Placed> _apart = new HashSet<Placed>();

        sealed class Placed
        {
            public ThemeKit.PropSprite Sprite;
            public int X;
            public int Y;
            public bool Flip;
            /// <summary>
            /// Hanging props are anchored a few pixels into a ceiling, so their support test looks
            /// at the ceiling instead of the floor.
            /// </summary>
            public bool Hang;
            public bool Gone;
            /// <summary>
            /// Index into _strips, set in BuildMeshes from X; GroundChanged uses it to know which
            /// mesh to rebuild.
            /// </summary>
            public int Strip;
            public readonly List<Animated> Parts = new List<Animated>();
        }

        sealed class Animated
        {
            public SpriteRenderer Renderer;
            public ThemeKit.Part Part;
            public Sprite[] Frames;
            /// <summary>
            /// Derived from X (X × 0.013), so neighbouring props do not sway or cycle frames in
            /// lockstep.
            /// </summary>
            public float Phase;
            /// <summary>
            /// Swing amplitude in degrees, negated for flipped props so they lean the mirrored way.
            /// </summary>
            public float Sway;
            /// <summary>
            /// World position captured at creation and never updated; Update uses it only to test
            /// against the view.
            /// </summary>
            public Vector2 Pos;
        }

        sealed class Falling
        {
            public SpriteRenderer R;
            /// <summary>
            /// Velocity in world units per second; Update pulls it down by 60 per second and
            /// destroys the object after 1.5 seconds.
            /// </summary>
            public Vector2 V;
            public float Spin;
            public float Age;
        }

        /// <summary>
        /// Buckets spawn points by x &gt;&gt; 6, that is into 64-pixel columns, so Free only scans
        /// the buckets that overlap x ± 42. For example, x = 130 checks columns 88 &gt;&gt; 6 = 1
        /// through 172 &gt;&gt; 6 = 2.
        /// </summary>
        sealed class SpawnGrid
        {
            const int Shift = 6;
            readonly Dictionary<int, List<Vector2Int>> _columns = new Dictionary<int, List<Vector2Int>>();

            public SpawnGrid(IReadOnlyList<Vector2Int> spawns)
            {
                foreach (var s in spawns)
                {
                    if (!_columns.TryGetValue(s.x >> Shift, out var list))
                    {
                        _columns[s.x >> Shift] = list = new List<Vector2Int>();
                    }
                    list.Add(s);
                }
            }

            /// <summary>
            /// Returns false when any spawn lies within 42 pixels horizontally and 30 pixels
            /// vertically of the point.
            /// </summary>
            public bool Free(int x, int y)
            {
                for (var column = (x - 42) >> Shift; column <= (x + 42) >> Shift; column++)
                {
                    if (!_columns.TryGetValue(column, out var list))
                    {
                        continue;
                    }
                    foreach (var s in list)
                    {
                        if (Mathf.Abs(x - s.x) <= 42 && Mathf.Abs(y - s.y) <= 30)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        readonly TerrainMap _map;
        readonly Transform _root;
        readonly ThemeKit _kit;
        readonly Material _material;
        /// <summary>
        /// Animated pieces need Medium or better, and falling props need High; below these the art
        /// is baked still, or a prop just vanishes.
        /// </summary>
        readonly bool _animate;
        readonly bool _fall;
        /// <summary>
        /// While this is true, RemoveFromMesh skips its per-prop Rebuild, so BuildMeshes can split
        /// off many props and build each strip once.
        /// </summary>
        bool _deferRebuild;

        public ThemedProps(TerrainMap map, Transform root, ThemeKit kit, ulong seed,
            IReadOnlyList<Vector2Int> spawns)
        {
            _map = map;
            _root = root;
            _kit = kit;
            _animate = GraphicsQuality.AtLeast(GraphicsQuality.Medium);
            _fall = GraphicsQuality.AtLeast(GraphicsQuality.High);
            // The lit shader is only tried on High; if it is absent or the quality is lower,
            // Sprites/Default is used.
            var shader = _fall ? Resources.Load<Shader>("Shaders/SpriteLit") : null;
            _material = new Material(shader != null ? shader : Shader.Find("Sprites/Default"))
            {
                name = "Mayhem props",
                mainTexture = kit.Atlas,
            };
            var sw = Stopwatch.StartNew();
            // Place must fill _props before BuildMeshes bins them into strips.
            Place(seed, spawns);
            var placed = sw.ElapsedMilliseconds;
            BuildMeshes();
            // Timing is logged only above 8192 pixels of height, the same threshold at which Runs
            // surveys columns in parallel.
            if (map.Height > 8192)
            {
                UnityEngine.Debug.Log("[Mega] props: " + _props.Count + " placed in " + placed
                    + " ms, meshes and " + _animated.Count + " moving parts in "
                    + (sw.ElapsedMilliseconds - placed) + " ms");
            }
        }

        void Place(ulong seed, IReadOnlyList<Vector2Int> spawns)
        {
            // Stream 101 of the level seed, so equal seeds, maps and sprite lists give equal
            // placements; the falling velocities in GroundChanged use UnityEngine.Random instead.
            var rng = new Pcg32(seed, 101);
            var tops = new List<(ThemeKit.PropSprite s, int weight)>();
            var rub = new List<(ThemeKit.PropSprite s, int weight)>();
            var hangs = new List<(ThemeKit.PropSprite s, int weight)>();
            var edges = new List<ThemeKit.PropSprite>();
            foreach (var s in _kit.Props.sprites)
            {
                // Each "top" sprite joins tops, and a top sprite that is not big also joins rub;
                // "hang" and "edge" sprites get their own lists, and any other kind is ignored.
                // Edge sprites are picked uniformly, not by weight.
                var weight = (int)(s.weight * 10);
                if (s.kind == "top")
                {
                    tops.Add((s, weight));
                    if (!s.big) rub.Add((s, weight));
                }
                else if (s.kind == "hang") hangs.Add((s, weight));
                else if (s.kind == "edge") edges.Add(s);
            }
            var apt = _kit.Props.artPerTerrainPixel;
            var spawnGrid = new SpawnGrid(spawns);
            // Top surfaces need 40 pixels of open air above them, and neighbouring columns join
            // when heights differ by 3 pixels or less.
            foreach (var row in Runs(true, 40, 3))
            {
                if (row.X1 - row.X0 < 30)
                {
                    continue;
                }

                // Runs narrower than 160 pixels draw only from the table without big sprites.
                var table = row.X1 - row.X0 < 160 ? rub : tops;
                var x = row.X0 + rng.NextInt(14, 50);
                while (x < row.X1 - 18)
                {
                    var s = Pick(ref rng, table);
                    // Half-footprint in terrain pixels is 30% of the sprite's width. For example,
                    // a 120-art-pixel-wide sprite at artPerTerrainPixel 2 is 60 terrain pixels
                    // wide, giving a half of 18. The prop fits only when x ± half stays inside the
                    // run, the ground at both ends is within 3 pixels of y, and no spawn is near.
                    var half = (int)(s.rect[2] / (float)apt * 0.3f);
                    var y = row.Y[x - row.X0];
                    var fits = spawnGrid.Free(x, y)
                               && x - half >= row.X0 && x + half <= row.X1
                               && Mathf.Abs(row.Y[Mathf.Max(0, x - half - row.X0)] - y) <= 3
                               && Mathf.Abs(row.Y[Mathf.Min(row.Y.Count - 1, x + half - row.X0)] - y) <= 3;
                    // The pick and the flip are drawn whether or not the prop fits, so rejecting a
                    // prop never shifts the random sequence for later ones.
                    var flip = rng.NextInt(2) == 1;
                    if (fits)
                    {
                        // The anchor goes 2 pixels below the top solid pixel, so the base sits
                        // slightly into the ground.
                        _props.Add(new Placed { Sprite = s, X = x, Y = y + 1 - 3, Flip = flip });
                    }
                    x += rng.NextInt(34, 96);
                }
                for (var side = 0; side < 2; side++)
                {
                    // The 30% roll is drawn for both ends of every run that reaches here, even
                    // when it is short or there are no edge sprites, which keeps the random
                    // sequence fixed. The left-end edge is flipped.
                    if (rng.NextInt(100) < 30 && edges.Count > 0 && row.X1 - row.X0 >= 200)
                    {
                        var s = edges[rng.NextInt(edges.Count)];
                        var edgeX = side == 0 ? row.X0 + 6 : row.X1 - 6;
                        _props.Add(new Placed { Sprite = s, X = edgeX, Y = row.Y[edgeX - row.X0] + 1 - 2, Flip = side == 0 });
                    }
                }
            }
            // Undersides need 60 pixels of open air below them, and columns join when heights
            // differ by up to 6 pixels.
            foreach (var row in Runs(false, 60, 6))
            {
                if (row.X1 - row.X0 < 30)
                {
                    continue;
                }

                var x = row.X0 + rng.NextInt(20, 60);
                while (x < row.X1 - 20)
                {
                    var s = Pick(ref rng, hangs);
                    var y = row.Y[x - row.X0];
                    var clear = 0;
                    // Counts the open pixels straight below the ceiling, up to 400.
                    while (y - clear - 1 >= 0 && !_map.IsSolid(x, y - clear - 1) && clear < 400)
                    {
                        clear++;
                    }
                    var flip = rng.NextInt(2) == 1;
                    // A hang needs its length (40 if none is given) plus 70 pixels clear. For
                    // example, a length of 50 needs 120 clear pixels.
                    if (clear >= (s.length > 0 ? s.length : 40) + 70f)
                    {
                        // The anchor goes 3 pixels up into the ceiling rock.
                        _props.Add(new Placed { Sprite = s, X = x, Y = y + 3, Flip = flip, Hang = true });
                    }
                    x += rng.NextInt(50, 130);
                }
            }
        }

        /// <summary>
        /// Weighted pick by cumulative subtraction. With weights 10 and 30, the total is 40; a roll
        /// of 25 goes to 15 after the first entry and to −15 after the second, which picks the
        /// second.
        /// </summary>
        static ThemeKit.PropSprite Pick(ref Pcg32 rng, List<(ThemeKit.PropSprite s, int weight)> table)
        {
            var total = 0;
            foreach (var t in table)
            {
                total += t.weight;
            }
            var roll = rng.NextInt(total);
            foreach (var t in table)
            {
                roll -= t.weight;
                if (roll < 0)
                {
                    return t.s;
                }
            }
            return table[table.Count - 1].s;
        }

        /// <summary>
        /// The map's top (or underside) surface points per column, joined column to column within a
        /// tolerance band, so a ridge between two points is one run.
        /// </summary>
        sealed class Run
        {
            public int X0;
            public int X1;
            public readonly List<int> Y = new List<int>();
        }

        /// <summary>
        /// Returns surface runs across the whole map: for top runs, y increases into the air; for
        /// undersides, y decreases into the air. Each run covers a contiguous range of columns from
        /// X0 to X1.
        /// </summary>
        List<Run> Runs(bool top, int air, int tolerance)
        {
            // The survey, one column at a time: a solid pixel with open air above (or below) it for the
            // given height. Each column is independent, so on mega maps the columns run on worker threads;
            // then the columns are joined into runs from left to right.
            var runs = new List<Run>();
            {
                var pending = new List<(int y, Run run)>();
                var next = new List<(int y, Run run)>();
                var width = _map.Width;
                var h = _map.Height;
                // Indexed by column, so parallel workers each write only their own slot and read
                // the map.
                var found = new List<int>[width];
                void Column(int x)
                {
                    var list = new List<int>();
                    // Top scans stop one short of the height, and underside scans start at 1, so
                    // the neighbour pixel tested is always inside the map.
                    var y = top ? 0 : 1;
                    while (y < (top ? h - 1 : h))
                    {
                        if (_map.IsSolid(x, y) && !_map.IsSolid(x, top ? y + 1 : y - 1)
                            && (top || y - air >= 0))
                        {
                            var clear = true;
                            for (var dy = 1; dy <= air && clear; dy++)
                            {
                                clear = !_map.IsSolid(x, top ? y + dy : y - dy);
                            }
                            if (clear)
                            {
                                list.Add(y);
                            }
                        }
                        y++;
                    }
                    found[x] = list;
                }
                if (h > 8192)
                {
                    Parallel.For(0, width, Column);
                }
                else
                {
                    for (var column = 0; column < width; column++)
                    {
                        Column(column);
                    }
                }
                // Joins columns left to right. pending holds the previous column's surface points
                // in ascending y with their runs. For example, a point at y = 100 followed by one
                // at y = 102 with tolerance 3 extends the same run; a point at y = 110 starts a
                // new run. A column with no points ends every open run.
                for (var x = 0; x < width; x++)
                {
                    next.Clear();
                    var lo = 0;
                    foreach (var y in found[x])
                    {
                        Run hit = null;
                        // lo only moves forward within a column, because both the found list and
                        // pending are in ascending y.
                        while (lo < pending.Count && pending[lo].y < y - tolerance)
                        {
                            lo++;
                        }
                        if (lo < pending.Count && pending[lo].y <= y + tolerance)
                        {
                            hit = pending[lo].run;
                        }
                        // No previous point lies within tolerance, so a new run starts at this
                        // column.
                        if (hit == null)
                        {
                            hit = new Run { X0 = x };
                            runs.Add(hit);
                        }
                        hit.X1 = x;
                        hit.Y.Add(y);
                        next.Add((y, hit));
                    }
                    // The two lists swap roles to reuse their storage for the next column.
                    var swap = pending;
                    pending = next;
                    next = swap;
                }
            }

            return runs;
        }

        /// <summary>
        /// A prop's sprite, cut from the atlas on first use and cached. Pixels per unit follow the art's
        /// pack factor and the atlas scale, so the low atlas lands in the same place at the same size.
        /// </summary>
        Sprite SpriteOf(string name)
        {
            if (_sprites.TryGetValue(name, out var s))
            {
                return s;
            }
            // The json rect counts y from the atlas top, while Unity's texture rect counts from
            // the bottom; both are scaled to the loaded atlas. For example, on a 512-high half
            // atlas, a rect at y 100 with height 40 starts at 512 − 140 × 0.5 = 442.
            var p = _kit.ByName[name];
            var scale = _kit.AtlasScale;
            var rect = new Rect(p.rect[0] * scale, _kit.Atlas.height - (p.rect[1] + p.rect[3]) * scale,
                p.rect[2] * scale, p.rect[3] * scale);
            // Pivot is normalised to 0..1 within the rect, with y flipped to count from the
            // bottom.
            var pivot = new Vector2(p.pivot[0] / p.rect[2], 1 - p.pivot[1] / p.rect[3]);
            // Pixels per unit shrink with AtlasScale. For example, artPerTerrainPixel 2 gives 4 on
            // the full atlas and 2 on the half atlas, so both draw at the same world size.
            s = Sprite.Create(_kit.Atlas, rect, pivot, _kit.Props.artPerTerrainPixel * Ppu * scale, 0,
                SpriteMeshType.FullRect);
            _sprites[name] = s;
            return s;
        }

        void BuildMeshes()
        {
            // Ceiling division, so a width of 2500 gives three strips.
            var strips = (_map.Width + StripWidth - 1) / StripWidth;
            for (var i = 0; i < strips; i++)
            {
                var go = new GameObject("Props " + i);
                go.transform.SetParent(_root, false);
                var mesh = new Mesh { name = "Props " + i };
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _material;
                mr.sortingOrder = -1;
                _strips.Add(new StripMesh { Mesh = mesh, Go = go });
            }
            // Hanging props are added to each strip's list before standing ones, so their quads
            // come first in the mesh's vertex data.
            foreach (var hang in new[] { true, false })
            {
                foreach (var p in _props)
                {
                    if (p.Hang != hang)
                    {
                        continue;
                    }
                    // Clamping puts any prop past the last strip boundary into the last strip.
                    p.Strip = Mathf.Clamp(p.X / StripWidth, 0, strips - 1);
                    _strips[p.Strip].Props.Add(p);
                }
            }
            _deferRebuild = true;
            if (_animate)
            {
                foreach (var p in _props)
                {
                    AddAnimated(p);
                }
            }
            _deferRebuild = false;
            // Each strip is triangulated once here, after every animated prop has been split off.
            for (var i = 0; i < strips; i++)
            {
                Rebuild(i);
            }
        }

        void Rebuild(int index)
        {
            var sm = _strips[index];
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            foreach (var p in sm.Props)
            {
                // Props whose support is gone stay in the list but are no longer drawn.
                if (p.Gone)
                {
                    continue;
                }
                Quad(p.Sprite, p.X, p.Y, p.Flip, 0, v, uv, tri);
                // Below Medium there are no piece objects, so each piece is drawn still into the
                // strip instead.
                if (!_animate && p.Sprite.parts != null)
                {
                    foreach (var part in p.Sprite.parts)
                    {
                        // Frame-animated pieces show frame 0, or frame 2 for wind pieces, which is
                        // the frame Update uses for wind of 0.7 or more. The x offset mirrors with
                        // the prop, and part.y counts downward.
                        var sub = part.frames > 0 ? part.sprite + "_" + (part.wind ? 2 : 0) : part.sprite;
                        var fx = p.Flip ? -part.x : part.x;
                        Quad(_kit.ByName[sub], p.X + (int)fx, p.Y - (int)part.y, p.Flip && !part.wind, 0, v, uv, tri);
                    }
                }
            }
            sm.Mesh.Clear();
            sm.Mesh.SetVertices(v);
            sm.Mesh.SetUVs(0, uv);
            sm.Mesh.SetTriangles(tri, 0);
            sm.Mesh.RecalculateBounds();
        }

        void Quad(ThemeKit.PropSprite s, float x, float y, bool flip, float z, List<Vector3> v, List<Vector2> uv,
            List<int> tri)
        {
            var apt = _kit.Props.artPerTerrainPixel;
            // Quad extents in terrain pixels around the anchor. For example, a 40-wide rect with
            // pivot x 10 at artPerTerrainPixel 2 gives left −5 and right 15; flipping gives −15
            // and 5.
            var left = -s.pivot[0] / apt;
            var right = (s.rect[2] - s.pivot[0]) / apt;
            var top = s.pivot[1] / apt;
            var bottom = -(s.rect[3] - s.pivot[1]) / apt;
            if (flip)
            {
                var swap = left;
                left = -right;
                right = -swap;
            }
            var i = v.Count;
            v.Add(new Vector3((x + left) / Ppu, (y + bottom) / Ppu, z));
            v.Add(new Vector3((x + right) / Ppu, (y + bottom) / Ppu, z));
            v.Add(new Vector3((x + right) / Ppu, (y + top) / Ppu, z));
            v.Add(new Vector3((x + left) / Ppu, (y + top) / Ppu, z));
            // UVs normalise full-size art-pixel rects against 2048 by 1024, so they do not depend
            // on AtlasScale.
            var aw = 2048f;
            var ah = 1024f;
            var u0 = s.rect[0] / aw;
            var u1 = (s.rect[0] + s.rect[2]) / aw;
            var vt = 1 - s.rect[1] / ah;
            var vb = 1 - (s.rect[1] + s.rect[3]) / ah;
            if (flip)
            {
                var swap = u0;
                u0 = u1;
                u1 = swap;
            }
            uv.Add(new Vector2(u0, vb));
            uv.Add(new Vector2(u1, vb));
            uv.Add(new Vector2(u1, vt));
            uv.Add(new Vector2(u0, vt));
            // Vertices run bottom-left, bottom-right, top-right, top-left, and the two triangles
            // are (0, 2, 1) and (0, 3, 2).
            tri.Add(i);
            tri.Add(i + 2);
            tri.Add(i + 1);
            tri.Add(i);
            tri.Add(i + 3);
            tri.Add(i + 2);
        }

        void AddAnimated(Placed p)
        {
            if (p.Sprite.parts != null)
            {
                foreach (var part in p.Sprite.parts)
                {
                    // A piece with a frame count uses sprites named name_0 up to name_(frames −
                    // 1); otherwise it uses the single named sprite.
                    var frames = part.frames > 0
                        ? new Sprite[part.frames]
                        : new[] { SpriteOf(part.sprite) };
                    if (part.frames > 0)
                    {
                        for (var i = 0; i < part.frames; i++)
                        {
                            frames[i] = SpriteOf(part.sprite + "_" + i);
                        }
                    }
                    var part_r = SpriteFactory.Create(part.sprite, _root, frames[0], Color.white, -1);
                    part_r.sharedMaterial = _material;
                    // The piece offset mirrors with the prop, and y is subtracted because part.y
                    // counts downward. Wind pieces never take the prop's flip, because Update sets
                    // their flip from the wind.
                    var fx = p.Flip ? -part.x : part.x;
                    part_r.transform.localPosition = new Vector3(
                        (p.X + fx) / Ppu,
                        (p.Y - part.y) / Ppu, 0);
                    part_r.flipX = p.Flip && !part.wind;
                    // Pos records world position, so it includes the root's transform and matches
                    // the world-space view rect.
                    var a = new Animated
                    {
                        Renderer = part_r,
                        Part = part,
                        Frames = frames,
                        Phase = p.X * 0.013f,
                        Pos = part_r.transform.position,
                    };
                    p.Parts.Add(a);
                    _animated.Add(a);
                }
            }
            // Only swaying props leave the mesh; a prop with moving pieces keeps its base in the
            // mesh, and only the pieces become objects.
            if (p.Sprite.sway > 2)
            {
                var r = SpriteFactory.Create(p.Sprite.name, _root, SpriteOf(p.Sprite.name), Color.white, -1);
                r.sharedMaterial = _material;
                r.flipX = p.Flip;
                r.transform.localPosition = new Vector3(p.X / Ppu, p.Y / Ppu, 0);
                var a = new Animated
                {
                    Renderer = r,
                    Phase = p.X * 0.013f,
                    Sway = p.Sprite.sway * (p.Flip ? -1 : 1),
                    Pos = r.transform.position,
                };
                p.Parts.Add(a);
                _animated.Add(a);
                //: an animated prop is its own object from here on, so the mesh copy comes out
                RemoveFromMesh(p);
            }
        }

        void RemoveFromMesh(Placed p)
        {
            _apart.Add(p);
            _strips[p.Strip].Props.Remove(p);
            if (!_deferRebuild)
            {
                Rebuild(p.Strip);
            }
        }

        /// <summary>
        /// Each animated entry takes exactly one branch in this order: whole-prop sway, spin, wind
        /// frames, then timed frames. Entries outside the view or already hidden are skipped.
        /// </summary>
        public void Update(float time, float dt, float wind, Rect view)
        {
            foreach (var a in _animated)
            {
                var r = a.Renderer;
                //: animating what the camera can't see costs frames and buys nothing
                if (view.Contains(a.Pos) && r != null && r.enabled)
                {
                    if (a.Part == null)
                    {
                        // Sways by ± Sway degrees on a sine of 2.5 radians per second.
                        r.transform.localRotation = Quaternion.Euler(0, 0, a.Sway * Mathf.Sin(time * 2.5f + a.Phase));
                    }
                    else if (a.Part.spin != 0)
                    {
                        // Spins clockwise at spin degrees per second, times 0.5 plus the absolute
                        // wind, so the speed doubles at a wind of 0.5.
                        r.transform.localRotation = Quaternion.Euler(0, 0,
                            -(time * a.Part.spin * (0.5f + Mathf.Abs(wind))) % 360);
                    }
                    else if (a.Part.wind)
                    {
                        // Absolute wind below 0.3 picks frame 0, below 0.7 frame 1, and otherwise
                        // frame 2, capped at the last frame. For example, a wind of −0.5 shows
                        // frame 1, mirrored.
                        var level = Mathf.Abs(wind) < 0.3f ? 0 : Mathf.Abs(wind) < 0.7f ? 1 : 2;
                        r.sprite = a.Frames[Mathf.Min(level, a.Frames.Length - 1)];
                        r.flipX = wind < 0;
                    }
                    else if (a.Frames.Length > 1)
                    {
                        // Cycles at fps frames per second (8 if none is given), offset by Phase ×
                        // 10 so neighbours are out of step.
                        r.sprite = a.Frames[(int)(time * (a.Part.fps > 0 ? a.Part.fps : 8) + a.Phase * 10)
                                            % a.Frames.Length];
                    }
                }
            }
            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (var i = _falling.Count - 1; i >= 0; i--)
            {
                var f = _falling[i];
                f.Age += dt;
                // Gravity of 60 world units per second squared, applied before the move.
                f.V.y -= 60 * dt;
                f.R.transform.position += (Vector3)f.V * dt;
                f.R.transform.Rotate(0, 0, f.Spin * dt);
                if (f.Age > 1.5f)
                {
                    UnityEngine.Object.Destroy(f.R.gameObject);
                    _falling.RemoveAt(i);
                }
            }
        }

        public void GroundChanged(List<PixelRect> areas)
        {
            var dirty = new HashSet<int>();
            foreach (var p in _props)
            {
                if (p.Gone)
                {
                    continue;
                }
                var touched = false;
                foreach (var a in areas)
                {
                    if (a.IsEmpty)
                    {
                        continue;
                    }
                    // Only props whose anchor lies within the change box, grown by 4 pixels
                    // sideways and 6 vertically, are rechecked; all others are left as they are.
                    if (p.X >= a.XMin - 4 && p.X <= a.XMax + 4 && p.Y >= a.YMin - 6 && p.Y <= a.YMax + 6)
                    {
                        touched = true;
                        break;
                    }
                }
                if (!touched)
                {
                    continue;
                }
                // A prop stays while either its anchor pixel or the pixel above it is solid; the
                // order of the test differs by kind, but the result is the same.
                var holding = p.Hang
                    ? _map.IsSolid(p.X, p.Y + 1) || _map.IsSolid(p.X, p.Y)
                    : _map.IsSolid(p.X, p.Y) || _map.IsSolid(p.X, p.Y + 1);
                if (holding)
                {
                    continue;
                }
                p.Gone = true;
                dirty.Add(p.Strip);
                foreach (var part in p.Parts)
                {
                    if (part.Renderer != null)
                    {
                        // Pieces are hidden, not destroyed; they stay in _animated until Dispose.
                        part.Renderer.enabled = false;
                    }
                }
                //: the floor is gone. High falls it; Medium removes it
                if (_fall)
                {
                    var r = SpriteFactory.Create(p.Sprite.name, _root, SpriteOf(p.Sprite.name), Color.white, -1);
                    r.sharedMaterial = _material;
                    r.flipX = p.Flip;
                    r.transform.localPosition = new Vector3(p.X / Ppu, p.Y / Ppu, 0);
                    // Only the main sprite falls, starting with a small upward kick and a random
                    // spin; its pieces do not fall with it.
                    _falling.Add(new Falling
                    {
                        R = r,
                        V = new Vector2(UnityEngine.Random.Range(-6f, 6f), UnityEngine.Random.Range(4f, 12f)),
                        Spin = UnityEngine.Random.Range(-120f, 120f),
                    });
                }
            }
            //: one re-triangulate per strip per change
            foreach (var i in dirty)
            {
                Rebuild(i);
            }
        }

        /// <summary>
        /// Destroys every strip mesh and object, every piece and falling object still present, each
        /// cached sprite and the material, all of which this class created.
        /// </summary>
        public void Dispose()
        {
            foreach (var sm in _strips)
            {
                UnityEngine.Object.Destroy(sm.Mesh);
                UnityEngine.Object.Destroy(sm.Go);
            }
            foreach (var a in _animated)
            {
                if (a.Renderer != null)
                {
                    UnityEngine.Object.Destroy(a.Renderer.gameObject);
                }
            }
            foreach (var f in _falling)
            {
                if (f.R != null)
                {
                    UnityEngine.Object.Destroy(f.R.gameObject);
                }
            }
            foreach (var s in _sprites.Values)
            {
                UnityEngine.Object.Destroy(s);
            }
            UnityEngine.Object.Destroy(_material);
        }
    }
}
