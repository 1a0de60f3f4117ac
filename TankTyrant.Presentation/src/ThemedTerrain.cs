/*
 * Renders a TerrainMap as chunked quads that share one themed material, and draws on-screen touch
 * buttons whose presses become per-frame action state. At construction the terrain is blurred into
 * a two-byte mask texture, and per-column runs of solid ground go into a quarter-resolution shape
 * texture; the TerrainThemed shader reads both. Update re-softens dirty rectangles and uploads the
 * changed mask texels, either piece by piece through a staging texture or as one whole-mask
 * upload. Blast and SetTime feed the shader its blast ring and clock. TouchControls rebuilds its
 * button areas and pending actions on each OnGUI repaint, and Held, Pressed and Released read them
 * once per frame with edge detection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using TankTyrant.Sim.Terrain;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Owns the mask, shape and staging textures, the material, and the quad GameObjects and meshes
    /// it creates; Dispose destroys all of them.
    /// </summary>
    public sealed class ThemedTerrain
    {
        /// <summary>
        /// Side of the square sim-pixel chunk that each quad covers; a chunk with no sampled ground
        /// gets no quad.
        /// </summary>
        private const int Chunk = 1024;
        /// <summary>
        /// Rows softened per construction task. Because it is even, a mask row at _ms = 2 never
        /// straddles two bands. Soften also divides by it, and it equals the blur kernel's total
        /// weight of 16 × 16, so a fully solid neighbourhood maps to 255.
        /// </summary>
        private const int Band = 256;
        /// <summary>
        /// Side of the square staging texture; larger dirty rectangles are copied in tiles of this
        /// size.
        /// </summary>
        private const int StagingSize = 128;

        private readonly bool _copyPieces;  // the upload path THIS device takes, chosen once
        private Texture2D _staging;         // lazy: created on the first piece upload
        private bool _fullUpload;           // the whole mask changed when per-piece uploads are not allowed

        private readonly TerrainMap _map;
        private readonly Transform _root;
        private readonly int _w, _h;         // sim resolution

        // The collision mask's pixel grid, and its scale: one mask pixel spans _ms sim pixels on each axis.
        private readonly int _mw, _mh, _ms;
        /// <summary>
        /// The first byte of each texel holds the current softened value and the second holds the
        /// value from construction, which caps later edits in Update.
        /// </summary>
        private readonly byte[] _mask;       // two bytes per mask texel
        private readonly Texture2D _maskTex;
        /// <summary>
        /// Quarter-resolution per-column run lengths of solid ground, built once and never
        /// rewritten.
        /// </summary>
        private readonly Texture2D _shapeTex;
        private readonly Material _material;
        /// <summary>
        /// One quad per chunk that held ground at construction; no chunk is added later.
        /// </summary>
        private readonly List<GameObject> _quads = new List<GameObject>();
        /// <summary>
        /// Next slot of the _blasts ring to overwrite.
        /// </summary>
        private int _nextBlast;
        private readonly Vector4[] _blasts = new Vector4[8]; // (x, y, sim radius, match time)

        private readonly ThemeKit _theme;

        public static Shader Shader {
            get
            {
                // Loaded once from Resources and cached for every instance; Unity's object test
                // means a destroyed shader is loaded again.
                if (!_shader) _shader = UnityEngine.Resources.Load<Shader>("Shaders/TerrainThemed");
                return _shader;
            }
        }
        private static Shader _shader;

        /// <summary>
        /// Only maps taller than 8192 rows build their textures in parallel, and these always use
        /// _ms = 2.
        /// </summary>
        private bool TallParallel => _h > 8192;

        public ThemedTerrain(TerrainMap map, Transform root, ThemeKit theme)
        {
            _map = map;
            _root = root;
            _theme = theme;
            _w = map.Width; _h = map.Height;
            // The mask is full resolution only on High quality with at most 8192 rows; otherwise
            // one mask texel covers 2 × 2 sim pixels.
            _ms = GraphicsQuality.AtLeast(GraphicsQuality.High) && _h <= 8192 ? 1 : 2;
            // Rounds up, so a 1001-pixel-wide map at _ms = 2 gets 501 mask columns, and the last
            // one covers a single real column.
            _mw = (_w + _ms - 1) / _ms;
            _mh = (_h + _ms - 1) / _ms;
            _mask = new byte[_mw * _mh * 2];
            // Softens one band of up to 256 rows across the full width and writes that band's mask
            // rows. Bands touch disjoint rows of _mask, so they can run in parallel.
            void FillBand(int b)
            {
                // y1 is the band's row count, not its end: the last band of a 1000-row map starts
                // at 768 and has 232 rows.
                int y0 = b * Band, y1 = Mathf.Min(Band, _h - y0);
                var soft = Soften(map, 0, y0, _w, y0 + y1);
                // Visits each mask row whose first sim row lies in this band, and indexes soft
                // relative to the band's first row.
                for (int y = y0 / _ms; y * _ms < y0 + y1 && y < _mh; y++)
                    for (int x = 0; x < _mw; x++)
                    {
                        // At _ms = 2, Down2 averages the 2 × 2 sim block and counts only cells
                        // inside this band's buffer.
                        var v = _ms == 1
                            ? soft[(y - y0) * _w + x]
                            : Down2(soft, _w, x * 2, y * 2 - y0);
                        // Both bytes start equal; the second keeps this construction value.
                        int k = (y * _mw + x) * 2; _mask[k] = _mask[k | 1] = v;
                    }
            }
            int bands = (_h + Band - 1) / Band;
            if (TallParallel)
            {
                // Each FillBand call allocates its own soften buffer; Workers caps how many run at
                // once.
                Parallel.For(0, bands, Workers, FillBand);
            }
            else for (int b = 0; b < bands; b++) FillBand(b);
            _maskTex = new Texture2D(_mw, _mh, TextureFormat.RG16, false, true) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "Themed mask" };
            // Left readable, since Update writes into it later.
            _maskTex.SetPixelData(_mask, 0); _maskTex.Apply(false, false);
            // Decides once whether Upload copies pieces with CopyTexture or flags a whole-mask
            // upload.
            _copyPieces = (SystemInfo.copyTextureSupport & UnityEngine.Rendering.CopyTextureSupport.Basic) != 0;

            // Vertical metrics at quarter resolution, per column: run length of solid ground below and above each sample.
            int shapeW = (_w + 3) / 4;
            int shapeH = (_h + 3) / 4;
            var shape = new byte[shapeW * shapeH * 2];
            // Fills shape columns from sx0 up to sx1. The scratch arrays are made per call, so
            // groups of columns can run on separate workers.
            void FillShape(int sx0, int sx1)
            {
                var belowS = new byte[_h];
                var aboveS = new byte[_h];
                for (int sxc = sx0; sxc < sx1; sxc++)
                {
                    // Samples the centre column of each 4-pixel group, clamped at the right edge.
                    int cx = Mathf.Min(_w - 1, sxc * 4 + 2);
                    byte d = 0;
                    // Scanning from the last row toward row 0, belowS[y] counts consecutive solid
                    // pixels from y toward larger y, capped at 255; an empty pixel resets the
                    // count to 0. Example: rows 10 to 14 solid give belowS[12] = 3.
                    for (int y = _h - 1; y >= 0; y--)
                    {
                        d = map.IsSolid(cx, y) ? (byte)Mathf.Min(255, d + 1) : (byte)0;
                        belowS[y] = d;
                    }
                    d = 0;
                    // The mirror scan: aboveS[y] counts the solid run from y toward smaller y, so
                    // rows 10 to 14 solid give aboveS[12] = 3.
                    for (int y = 0; y < _h; y++)
                    {
                        d = map.IsSolid(cx, y) ? (byte)Mathf.Min(255, d + 1) : (byte)0;
                        aboveS[y] = d;
                    }
                    // Keeps the counts at each sample row's centre, y = sy × 4 + 2 clamped, in the
                    // texel's first and second bytes.
                    for (int sy = 0; sy < shapeH; sy++)
                    {
                        int y = Mathf.Min(_h - 1, sy * 4 + 2);
                        int k = (sy * shapeW + sxc) * 2; shape[k] = belowS[y]; shape[k + 1] = aboveS[y];
                    }
                }
            }
            if (TallParallel)
            {
                // The parallel work is split into groups of 64 shape columns; the last group is
                // clipped to shapeW.
                Parallel.For(0, (shapeW + 64 - 1) / 64, Workers, g =>
                    FillShape(g * 64, Mathf.Min(shapeW, (g + 1) * 64)));
            }
            else FillShape(0, shapeW);
            _shapeTex = new Texture2D(shapeW, shapeH, TextureFormat.RG16, false, true) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "Themed shape" };
            // Made non-readable because the shape is never rewritten, which frees its CPU copy.
            _shapeTex.SetPixelData(shape, 0); _shapeTex.Apply(false, true);
            _material = new Material(Shader) { name = "Terrain (themed)" };
            _material.SetTexture("_Mask", _maskTex);
            _material.SetTexture("_Shape", _shapeTex);
            _material.SetTexture("_Rock", theme.Rock);
            _material.SetTexture("_Strips", theme.Strips);
            {
                // The noise texture is optional; when it is missing, _Noise is not set.
                var tn = UnityEngine.Resources.Load<Texture2D>("Shaders/TerrainNoise");
                if (tn) _material.SetTexture("_Noise", tn);
            }
            _material.SetColor("_Rock0", theme.Rock0);
            _material.SetColor("_Rock1", theme.Rock1);
            _material.SetColor("_Rock2", theme.Rock2);
            _material.SetColor("_Rock3", theme.Rock3);
            _material.SetColor("_Under", theme.Under);
            _material.SetColor("_InkColor", theme.Ink);
            _material.SetColor("_ScorchColor", theme.Scorch);
            _material.SetVector("_MaskSize", new Vector4(_mw, _mh, 1f / _mw, 1f / _mh));
            _material.SetVector("_ShapeSize", new Vector4(shapeW, shapeH, 1f / shapeW, 1f / shapeH));
            // Either 1 or 0.5: mask texels per sim pixel.
            _material.SetFloat("_MaskScale", 1f / _ms);
            // All eight blast slots start as zero vectors.
            _material.SetVectorArray("_Blasts", _blasts);
            _material.SetFloat("_Now", 0f);
            if (GraphicsQuality.AtLeast(GraphicsQuality.High)) _material.EnableKeyword("TT_HIGH");

            // Tiles the map in 1024-pixel chunks; the last row and column of chunks are clipped to
            // the map size.
            for (int cy = 0; cy * Chunk < _h; cy++)
                for (int cx = 0; cx * Chunk < _w; cx++)
                {
                    int x0 = cx * Chunk, y0 = cy * Chunk;
                    int x1 = Mathf.Min(_w, x0 + Chunk), y1 = Mathf.Min(_h, y0 + Chunk);
                    if (AnyGround(x0, y0, x1, y1)) _quads.Add(MakeQuad(x0, y0, x1, y1));
                }
            // The returned rectangle is discarded, because the mask was just built from the whole
            // map.
            map.TakeDirtyRect();
        }

        /// <summary>
        /// Checks one pixel in four (even x and even y) and stops at the first solid one.
        /// </summary>
        private bool AnyGround(int x0, int y0, int x1, int y1)
        {
            for (int y = y0; y < y1; y += 2)
                for (int x = x0; x < x1; x += 2)
                    if (_map.IsSolid(x, y)) return true;
            return false;
        }

        /// <summary>
        /// World space is half the sim scale: a chunk from 0 to 1024 gives a quad from -1 to 513
        /// world units, which covers the blur's two-pixel reach past the chunk.
        /// </summary>
        private GameObject MakeQuad(int x0, int y0, int x1, int y1)
        {
            var go = new GameObject($"Terrain {x0},{y0}");
            go.transform.SetParent(_root, false);
            var mesh = new Mesh { name = "Terrain quad" };
            // The quad reaches two sim pixels past its chunk on every side
            Vector3 min = new Vector3((x0 - 2) / 2f, (y0 - 2) / 2f), max = new Vector3((x1 + 2) / 2f, (y1 + 2) / 2f);
            mesh.vertices = new[] { min, new Vector3(max.x, min.y), max, new Vector3(min.x, max.y) };
            mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // Two triangles that share the diagonal from vertex 0 to vertex 2.
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            mesh.bounds = new Bounds((min + max) / 2f, max - min);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _material;
            mr.sortingOrder = 0;
            return go;
        }

        /// <summary>
        /// Blurs the region x0..x1, y0..y1 with the kernel 1 4 6 4 1 on each axis and returns one
        /// byte per sim pixel from 0 to 255. Reads outside the map clamp to the edge pixels.
        /// Example: a pixel whose whole 5 × 5 neighbourhood is solid sums 256 and stores 256 × 255
        /// / 256 = 255.
        /// </summary>
        private byte[] Soften(TerrainMap map, int x0, int y0, int x1, int y1)
        {
            int[] k = { 1, 4, 6, 4, 1 };
            int w = x1 - x0, h = y1 - y0;
            // The horizontal run, then the vertical run over it
            var rows = new int[w * (h + 4)]; var occ = new bool[h + 4];
            // rows holds horizontal sums for h + 4 rows, two extra above and two below for the
            // vertical pass; occ marks the rows that have any ground.
            for (int dy = -2; dy < h + 2; dy++)
            {
                int py = Mathf.Clamp(y0 + dy, 0, _h - 1);
                // A row that is empty across the region plus the kernel margin stays zero and
                // unmarked.
                if (map.SpanEmpty(py, x0 - 2, x1 + 1)) continue; // empty row
                occ[dy + 2] = true;
                for (int i = 0; i < w; i++)
                {
                    // At each 64-column boundary, if the span plus its margin is empty, the whole
                    // run of 64 columns is skipped and left at zero.
                    if ((i & 63) == 0 && map.SpanEmpty(py, x0 + i - 2, x0 + i + 65)) { i += 63; continue; }
                    int s = 0;
                    for (int t = -2; t <= 2; t++) s += map.IsSolid(Mathf.Clamp(x0 + i + t, 0, _w - 1), Mathf.Clamp(y0 + dy, 0, _h - 1)) ? k[t + 2] : 0;
                    rows[(dy + 2) * w + i] = s;
                }
            }
            var soft = new byte[w * h];
            for (int yy = 0; yy < h; yy++)
            {
                // An output row whose five source rows are all empty stays zero.
                if (!(occ[yy] || occ[yy + 1] || occ[yy + 2] || occ[yy + 3] || occ[yy + 4])) continue;
                for (int i = 0; i < w; i++)
                {
                    int s = 0;
                    for (int dy = -2; dy <= 2; dy++) s += rows[(yy + 2 + dy) * w + i] * k[dy + 2];
                    soft[yy * w + i] = (byte)(s * 255 / Band);
                }
            }
            return soft;
        }

        /// <summary>
        /// For each non-empty dirty rectangle, re-softens the map around it, lowers each mask
        /// texel's first byte, and uploads that rectangle of texels. A whole-mask upload, if Upload
        /// flagged one, happens once after all the rectangles.
        /// </summary>
        public void Update(List<PixelRect> areas)
        {
            foreach (var a in areas)
            {
                if (a.IsEmpty) continue;
                // Grows the rectangle by 3 pixels on the low side and 4 on the high side to cover
                // the blur's reach, and aligns the low corner down to a multiple of _ms: at _ms =
                // 2, XMin = 10 gives x0 = 6, and XMin = 1 gives 0.
                int x0 = Mathf.Max(0, (a.XMin - 3) / _ms * _ms), y0 = Mathf.Max(0, (a.YMin - 3) / _ms * _ms);
                int x1 = Mathf.Min(_w, a.XMax + 4), y1 = Mathf.Min(_h, a.YMax + 4);
                var soft = Soften(_map, x0, y0, x1, y1);
                int w = x1 - x0;
                // Mask texel x reads soft column x × _ms − x0 in the local buffer.
                for (int y = y0 / _ms; y * _ms < y1; y++)
                    for (int x = x0 / _ms; x * _ms < x1; x++)
                    {
                        var v = _ms == 1 ? soft[(y - y0) * w + (x - x0)] : Down2(soft, w, x * 2 - x0, y * 2 - y0);
                        int k0 = (y * _mw + x) * 2;
                        // Skips texels past the end of the mask buffer.
                        if (k0 + 1 >= _mask.Length) continue;
                        // Ground can only fall: the first byte never rises above the construction
                        // value in the second.
                        _mask[k0] = (byte)Mathf.Min(_mask[k0 + 1], v);
                    }
                // Upload rectangle in mask texels, with its end rounded up and clipped to the
                // mask.
                Upload(x0 / _ms, y0 / _ms, Mathf.Min(_mw, (x1 + _ms - 1) / _ms), Mathf.Min(_mh, (y1 + _ms - 1) / _ms));
            }
            // A device without the copy-texture path uploads the whole mask instead
            if (!_fullUpload) return;
            // The flag is cleared first; one whole upload covers every rectangle in this call.
            _fullUpload = false;
            _maskTex.SetPixelData(_mask, 0); _maskTex.Apply(false, false);
        }

        /// <summary>
        /// Averages the 2 × 2 block at local x, y of a soft buffer with row width w, counting only
        /// cells inside it. A block with one column past the right edge averages its remaining two
        /// cells; a block with no cells inside gives 0.
        /// </summary>
        private static byte Down2(byte[] soft, int w, int x, int y)
        {
            int h = soft.Length / w;
            int sum = 0, count = 0;
            for (int dy = 0; dy < 2; dy++)
                for (int dx = 0; dx < 2; dx++)
                    if (x + dx < w && y + dy < h && x + dx >= 0 && y + dy >= 0)
                    {
                        sum += soft[(y + dy) * w + x + dx];
                        count++;
                    }
            return (byte)(count > 0 ? sum / count : 0);
        }

        /// <summary>
        /// Takes a rectangle in mask texels, with exclusive ends.
        /// </summary>
        private void Upload(int x0, int y0, int x1, int y1)
        {
            if (x0 >= x1 || y0 >= y1) return;
            // Without copy support, only marks the whole mask for Update's final upload.
            if (!_copyPieces) { _fullUpload = true; return; }
            // The staging texture is created once and reused for every piece.
            if (_staging == null)
            {
                _staging = new Texture2D(StagingSize, StagingSize, TextureFormat.RG16, false, true) { name = "Themed mask piece" };
            }
            // Bytes left over from an earlier tile are never copied, because CopyTexture takes
            // only pw × ph texels.
            var piece = new byte[StagingSize * StagingSize * 2];
            // A changed piece uploads its own rectangle, and the renderer copies it into place
            for (int y = y0; y < y1; y += StagingSize)
                for (int x = x0; x < x1; x += StagingSize)
                {
                    // Edge tiles are clipped: a rectangle 300 texels wide gives tiles 128, 128 and
                    // 44 wide.
                    int pw = Mathf.Min(StagingSize, x1 - x), ph = Mathf.Min(StagingSize, y1 - y);
                    // Copies each tile row from _mask, whose row stride is _mw texels, into the
                    // staging buffer, whose row stride is 128.
                    for (int row = 0; row < ph; row++) System.Buffer.BlockCopy(_mask, ((y + row) * _mw + x) * 2, piece, row * StagingSize * 2, pw * 2);
                    _staging.SetPixelData(piece, 0); _staging.Apply(false, false);
                    UnityEngine.Graphics.CopyTexture(_staging, 0, 0, 0, 0, pw, ph, _maskTex, 0, 0, x, y);
                }
        }

        /// <summary>
        /// Stores one blast for the shader in sim pixels, at two per world unit; a radius under
        /// half a world unit is dropped. Slots fill a ring of eight, so a ninth blast replaces the
        /// oldest, and the whole array is re-sent each time.
        /// </summary>
        public void Blast(Vector2 world, float radius, float matchTime)
        {
            var r = radius * 2f; // sim pixels per world unit
            if (r < 1f) return;
            _blasts[_nextBlast] = new Vector4(world.x * 2f, world.y * 2f, r, matchTime);
            _nextBlast = (_nextBlast + 1) % _blasts.Length;
            _material.SetVectorArray("_Blasts", _blasts);
        }

        /// <summary>
        /// Sets the shader's _Now, on the same clock as the match times that Blast stores.
        /// </summary>
        public void SetTime(float matchTime) => _material.SetFloat("_Now", matchTime);

        /// <summary>
        /// Counts up to 16 solid pixels at simY + 1, simY + 2 and onward, stopping at the first
        /// empty one. A count of 10 or more gives Rock1, fewer gives Top1. Example: 12 solid pixels
        /// and then air gives Rock1.
        /// </summary>
        public Color32 ColourAt(int simX, int simY)
        {
            int d = 0;
            while (d < 16 && _map.IsSolid(simX, simY + d + 1)) d++;
            return d >= 10 ? _theme.Rock1 : _theme.Top1;
        }

        /// <summary>
        /// Destroys each quad's own mesh and the quad, then both textures, the material, and the
        /// staging texture if one was made.
        /// </summary>
        public void Dispose()
        {
            foreach (var q in _quads)
            {
                if (q != null)
                {
                    UnityEngine.Object.Destroy(q.GetComponent<MeshFilter>().sharedMesh);
                    UnityEngine.Object.Destroy(q);
                }
            }
            if (_maskTex != null) UnityEngine.Object.Destroy(_maskTex);
            if (_shapeTex != null) UnityEngine.Object.Destroy(_shapeTex);
            if (_material != null) UnityEngine.Object.Destroy(_material);
            if (_staging != null) UnityEngine.Object.Destroy(_staging);
        }

        /// <summary>
        /// Leaves one core free and caps at eight: 4 cores give 3 workers, and 1 core gives 1.
        /// </summary>
        private static readonly ParallelOptions Workers =
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Math.Min(8, Environment.ProcessorCount - 1)) };
    }

    /// <summary>
    /// On-screen touch controls. They drive the SAME <see cref="KeyBindings.Action"/>s the keyboard does.
    /// Shown on mobile platforms, or when forced on.
    /// </summary>
    public static class TouchControls
    {
        /// <summary>
        /// When left unset, it resolves to false on first read.
        /// </summary>
        private static bool? _forced;
        private static bool Forced => _forced ?? (_forced = false).Value;
        /// <summary>
        /// Every query and Draw returns early when this is false.
        /// </summary>
        public static bool On => UnityEngine.Application.isMobilePlatform || Forced;

        /// <summary>
        /// Action sets for this frame and the last; Sync swaps them rather than allocating new
        /// ones.
        /// </summary>
        private static HashSet<KeyBindings.Action> _now = new HashSet<KeyBindings.Action>(), _prev = new HashSet<KeyBindings.Action>();
        /// <summary>
        /// Actions whose buttons were touched during the latest repaint.
        /// </summary>
        private static readonly HashSet<KeyBindings.Action> Pending = new HashSet<KeyBindings.Action>();
        /// <summary>
        /// Frame for which _now was last filled, so Sync does its work once per frame.
        /// </summary>
        private static int _frame = -1;

        /// <summary>
        /// On the first query of a frame, moves the current set to _prev and refills _now from
        /// whatever Pending the latest repaint left.
        /// </summary>
        private static void Sync()
        {
            if (UnityEngine.Time.frameCount == _frame) return;
            _frame = UnityEngine.Time.frameCount;
            var prev = _prev;
            _prev = _now; _now = prev;
            _now.Clear();
            // Only trust buttons the HUD drew recently
            if (UnityEngine.Time.unscaledTime - _drawnAt < 0.25f) _now.UnionWith(Pending);
        }

        public static bool Held(KeyBindings.Action a)
        {
            if (!On) return false;
            Sync();
            return _now.Contains(a);
        }

        /// <summary>
        /// True only on the first frame an action is in the set after being absent.
        /// </summary>
        public static bool Pressed(KeyBindings.Action a)
        {
            if (!On) return false;
            Sync();
            return _now.Contains(a) && !_prev.Contains(a);
        }

        /// <summary>
        /// True on the frame an action leaves the set, including when the buttons have not been
        /// drawn for 0.25 s.
        /// </summary>
        public static bool Released(KeyBindings.Action a)
        {
            if (!On) return false;
            Sync();
            return !_now.Contains(a) && _prev.Contains(a);
        }

        /// <summary>
        /// Unscaled time of the latest repaint; the starting value of -100 makes the buttons count
        /// as not drawn.
        /// </summary>
        private static float _drawnAt = -100f;
        /// <summary>
        /// Tells whether a screen point, converted to GUI space, falls on a button drawn in the
        /// last 0.25 s.
        /// </summary>
        public static bool Covers(UnityEngine.Vector2 screen)
        {
            if (!On || UnityEngine.Time.unscaledTime - _drawnAt > 0.25f) return false;
            var g = NeonGui.ToGui(screen);
            foreach (var r in Areas) if (r.Contains(g)) return true;
            return false;
        }
        /// <summary>
        /// Button rectangles from the latest repaint.
        /// </summary>
        private static readonly System.Collections.Generic.List<UnityEngine.Rect> Areas = new System.Collections.Generic.List<UnityEngine.Rect>();

        /// <summary>
        /// Lists pressed touch points in GUI space; when forced on with no touches, a held left
        /// mouse button counts as one finger.
        /// </summary>
        private static System.Collections.Generic.List<UnityEngine.Vector2> Fingers()
        {
            var fingers = new System.Collections.Generic.List<UnityEngine.Vector2>();
            var touchscreen = UnityEngine.InputSystem.Touchscreen.current;
            if (touchscreen != null)
                foreach (var t in touchscreen.touches)
                    if (t.press.isPressed) fingers.Add(NeonGui.ToGui(t.position.ReadValue()));
            if (fingers.Count == 0 && Forced && UnityEngine.InputSystem.Mouse.current != null && UnityEngine.InputSystem.Mouse.current.leftButton.isPressed)
                fingers.Add(NeonGui.ToGui(UnityEngine.InputSystem.Mouse.current.position.ReadValue()));
            return fingers;
        }

        private const float Gap = 14f, Margin = 22f; // px

        /// <summary>
        /// Button side from the room between topRoom and the bottom edge: (bottom − topRoom − 2 ×
        /// Gap) / 2, clamped to 64–104. Example: bottom 400 and topRoom 100 give 136, clamped to
        /// 104; bottom 300 and topRoom 150 give 61, raised to 64.
        /// </summary>
        private static float Size(float bottom, float topRoom)
        {
            return UnityEngine.Mathf.Clamp((bottom - (topRoom + Gap) - Gap) / 2f, 64f, 104f);
        }

        /// <summary>
        /// Reports where the left drive pair ends and where the right aim and fire group begins,
        /// using h − Margin as the bottom edge. With w = 1000 and size 80: leftEnd = 22 + 160 + 14
        /// = 196, and rightStart = 1000 − 22 − 80 − 14 − 120 = 764.
        /// </summary>
        public static void Corners(float w, float h, float topRoom, out float leftEnd, out float rightStart)
        {
            float size = Size(h - Margin, topRoom);
            leftEnd = Margin + 2f * size + Gap;
            rightStart = w - Margin - size - Gap - size * 1.5f;
        }

        /// <summary>
        /// Lays out and draws the buttons. Only Repaint events clear and rebuild Areas and Pending,
        /// read fingers and draw anything.
        /// </summary>
        public static void Draw(float w, float h, float scale, bool alive, bool myTurn, bool charging, float power,
                                float bottomRoom, float topRoom = 0f, bool afterShot = false)
        {
            if (!On) return;
            bool repaint = UnityEngine.Event.current.type == UnityEngine.EventType.Repaint;
            // Clearing happens before the alive check, so a dead player leaves no pending actions
            // and no covered areas.
            if (repaint) { Areas.Clear(); Pending.Clear(); _drawnAt = UnityEngine.Time.unscaledTime; }

            if (!alive) return;                                    // nothing to drive

            // The row's bottom sits Margin above the screen edge, or 12 px above bottomRoom,
            // whichever is higher.
            float y = h - UnityEngine.Mathf.Max(Margin, bottomRoom + 12f);
            float size = Size(y, topRoom);
            var fingers = repaint ? Fingers() : null;
            var left = new UnityEngine.Rect(Margin, y - size, size, size);
            var right = new UnityEngine.Rect(Margin + size + Gap, y - size, size, size);
            // The aim buttons stack at the right edge; the fire button is 1.5 × size,
            // bottom-aligned with the row, just left of them.
            var rightWing = new UnityEngine.Rect(w - Margin - size, y - size, size, size);
            var upWing = new UnityEngine.Rect(rightWing.x, rightWing.y - size - Gap, size, size);
            var fire = new UnityEngine.Rect(rightWing.x - Gap - size * 1.5f, y - size * 1.5f, size * 1.5f, size * 1.5f);

            // Drive and fire work on the player's turn or after a shot; aim is always active.
            Button(left, "←", KeyBindings.Action.DriveLeft, myTurn || afterShot, fingers, repaint);
            Button(right, "→", KeyBindings.Action.DriveRight, myTurn || afterShot, fingers, repaint);
            Button(upWing, "↑", KeyBindings.Action.AimUp, true, fingers, repaint);
            Button(rightWing, "↓", KeyBindings.Action.AimDown, true, fingers, repaint);
            // The power ring shows only while charging and not after the shot; a power of -1 hides
            // it.
            Button(fire, afterShot ? GameText.Get("touch.end_turn") : GameText.Get("touch.fire"),
                   KeyBindings.Action.Fire, myTurn || afterShot, fingers, repaint, round: true, power: charging && !afterShot ? power : -1f);
        }

        /// <summary>
        /// On repaint, records the rectangle and adds the action to Pending when any finger is on
        /// it and the button is active; an inactive button never shows as down.
        /// </summary>
        private static void Button(UnityEngine.Rect r, string label, KeyBindings.Action action, bool active, System.Collections.Generic.List<UnityEngine.Vector2> fingers, bool repaint, bool round = false, float power = -1f)
        {
            bool down = false;
            if (repaint)
            {
                Areas.Add(r);
                foreach (var p in fingers) if (r.Contains(p)) down = true;
                if (down && active) Pending.Add(action);
                down &= active;
            }
            if (!repaint) return;

            var col = UnityEngine.GUI.color;
            if (round)
            {
                DrawFire(r, active, down, power);
            }
            else
            {
                UnityEngine.GUI.color = new UnityEngine.Color(1f, 1f, 1f, active ? 0.9f : 0.45f);
                // A plate 3 px larger on each side is drawn behind the button as a dark border.
                UiKit.Draw(new UnityEngine.Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6), "plate",
                           new UnityEngine.Color(0.05f, 0.03f, 0.08f, 1f));
                UnityEngine.GUI.color = new UnityEngine.Color(1f, 1f, 1f, active ? (down ? 1f : 0.85f) : 0.4f);
                UiKit.Draw(r, "plate" + (down ? "_down" : ""));
            }
            // Restores the caller's GUI.color before drawing the label.
            UnityEngine.GUI.color = col;
            UiKit.Text(r, label, round ? 28 : 40, UnityEngine.TextAnchor.MiddleCenter,
                       new UnityEngine.Color(1f, 1f, 1f, active ? 1f : 0.45f), round ? 2.4f : 2f);
        }
        private static UnityEngine.Texture2D _disc;
        /// <summary>
        /// Builds, once, a 128 × 128 white disc with an antialiased edge. Alpha is 63.5 minus the
        /// distance from the centre, clamped to 0–1, so a pixel 63 from the centre gets alpha 0.5,
        /// stored as 127.
        /// </summary>
        private static UnityEngine.Texture2D Disc()
        {
            if (_disc != null) return _disc;
            _disc = new UnityEngine.Texture2D(128, 128, UnityEngine.TextureFormat.RGBA32, false);
            _disc.filterMode = UnityEngine.FilterMode.Bilinear; _disc.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            _disc.name = "TouchDisc";
            var px = new UnityEngine.Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float d = UnityEngine.Mathf.Sqrt((x - 63.5f) * (x - 63.5f) + (y - 63.5f) * (y - 63.5f));
                    float a = UnityEngine.Mathf.Clamp01(63.5f - d);
                    px[y * 128 + x] = new UnityEngine.Color32(255, 255, 255, (byte)(a * 255));
                }
            _disc.SetPixels32(px);
            _disc.Apply(false, true); return _disc;
        }

        /// <summary>
        /// Stacks discs: a dark outer disc of diameter d, then an orange face 8 px smaller that
        /// leaves a 4 px rim and turns darker while held, then two faint highlight ellipses near
        /// the face's top, then an optional power ring.
        /// </summary>
        private static void DrawFire(UnityEngine.Rect r, bool active, bool held, float power)
        {
            float d = UnityEngine.Mathf.Min(r.width, r.height);
            var c = r.center;
            var disc = Disc();
            // Inactive buttons are drawn at 70% alpha.
            float a = active ? 1f : 0.7f;
            void Circle(float size, UnityEngine.Color col)
            {
                UnityEngine.GUI.color = new UnityEngine.Color(col.r, col.g, col.b, col.a * a);
                UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(c.x - size / 2, c.y - size / 2, size, size),
                                            disc, UnityEngine.ScaleMode.StretchToFill, true);
            }
            Circle(d, new UnityEngine.Color(0.11f, 0.07f, 0.12f, 0.95f));
            Circle(d - 8, held ? new UnityEngine.Color(0.86f, 0.36f, 0.12f) : new UnityEngine.Color(0.98f, 0.50f, 0.20f));
            float face = d - 8;
            for (int pass = 0; pass < 2; pass++)                      // highlight on the button face
            {
                float s = face * (pass == 0 ? 0.74f : 0.56f), t = face * (pass == 0 ? 0.36f : 0.24f);
                UnityEngine.GUI.color = new UnityEngine.Color(1f, 0.86f, 0.62f, (pass == 0 ? 0.16f : 0.22f) * a);
                UnityEngine.GUI.DrawTexture(
                    new UnityEngine.Rect(c.x - s / 2, c.y - face / 2 + face * (pass == 0 ? 0.07f : 0.10f), s, t),
                    disc, UnityEngine.ScaleMode.StretchToFill, true);
            }
            if (power >= 0f)
            {
                // Power ring: 64 dots around the button, filled up to the current power
                float f = UnityEngine.Mathf.Clamp01(power / 100f);
                // Dots sit on the rim, 4 px inside the outer edge, and run clockwise from the top:
                // x uses sine and y uses minus cosine, because GUI y points down.
                float ring = d / 2 - 4;
                for (int i = 0; i < 64; i++)
                {
                    float u = i / 64f, rad = u * UnityEngine.Mathf.PI * 2;
                    var p = new UnityEngine.Vector2(c.x + UnityEngine.Mathf.Sin(rad) * ring,
                                                    c.y - UnityEngine.Mathf.Cos(rad) * ring);
                    // Dot i is filled when i / 64 < power / 100, so a power of 50 fills dots 0 to
                    // 31.
                    bool filled = u < f;
                    UnityEngine.GUI.color = filled ? new UnityEngine.Color(1f, 0.9f, 0.35f, a) : new UnityEngine.Color(0, 0, 0, 0.35f * a);
                    float s = filled ? 9f : 6f;
                    UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(p.x - s / 2, p.y - s / 2, s, s), disc, UnityEngine.ScaleMode.StretchToFill, true);
                }
            }
        }
    }
}
