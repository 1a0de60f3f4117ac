/*
 * Draws destructible terrain as bordered art tiles that share one material, plus a
 * two-byte-per-sim-pixel mask texture that the shader samples alongside the art. Either public
 * constructor first runs the private one, which builds the mask from the map's solidity and sets
 * up the material. The raw-art constructor then slices pixels into tiles, and the baked
 * constructor loads ready tiles from Resources. Blast clears the mask around an impact, queues a
 * rim and records the blast for the shader. Update then refreshes damaged areas from the map,
 * paints the queued rims and uploads the changed texels, either piece by piece or as one
 * whole-mask upload.
 */
using System.Collections.Generic;
using TankTyrant.Sim.Terrain;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// Terrain rendering from art tiles and a crater mask.
    /// Every sim pixel gets its own mask texel: coverage plus whether it started solid - coverage is cleared when a crater bites it out.
    /// The art itself goes out as tiles, since a large map in a single texture would pass the texture size limit.
    public sealed class MaskedTerrain
    {
        // A colour per 8 art px
        const int ColourStep = 8;

        /// <summary>
        /// Side of the square staging texture, so a dirty rectangle 300 texels wide goes up as
        /// pieces 128, 128 and 44 wide.
        /// </summary>
        private const int StagingSize = 128;

        /// <summary>
        /// Loaded once and cached; Unity's null check on a destroyed Object is false, so a
        /// destroyed shader would be loaded again.
        /// </summary>
        static Shader _shader;
        public static Shader Shader => _shader
            ? _shader
            : _shader = Resources.Load<Shader>("Shaders/TerrainMasked");

        private readonly TerrainMap _map;
        private readonly Transform _root;
        private readonly int _k;                               // Art pixels per sim pixel
        private readonly int _artW, _artH;
        private readonly Color32[] _colours;
        /// <summary>
        /// Size of the colour grid, one entry per ColourStep × ColourStep block of art.
        /// </summary>
        private readonly int _cw, _ch;
        /// <summary>
        /// Picks how Dispose releases tiles: unload for Resources assets, destroy for textures
        /// built here.
        /// </summary>
        private readonly bool _tilesFromResources;
        private readonly Material _material;
        private readonly List<Texture2D> _tiles = new List<Texture2D>();

        /// <summary>
        /// Tile is the art-pixel side of a tile's visible part, and Border is the extra art on each
        /// side; baked info can replace both.
        /// </summary>
        private int Tile = 1024;
        private int Border = 8;

        private readonly int _w, _h;
        private readonly byte[] _mask;                         // Coverage then solid, per sim pixel
        private readonly Texture2D _maskTex;
        private Texture2D _staging;
        /// <summary>
        /// Fixed at construction; when false, Upload only sets _fullUpload, and the end of Update
        /// sends the whole mask in one upload.
        /// </summary>
        private readonly bool _copyPieces;
        private bool _fullUpload;

        /// <summary>
        /// Ring of the last eight blasts as (x, y, radius in sim px, match time); the ninth blast
        /// overwrites slot 0.
        /// </summary>
        private readonly Vector4[] _blasts = new Vector4[8];
        private int _nextBlast;
        /// <summary>
        /// Rims queued by Blast, painted and cleared by the next Update.
        /// </summary>
        private readonly List<(int x, int y, float r)> _rims = new List<(int, int, float)>();

        public MaskedTerrain(TerrainMap map, Transform root, MapKit.TerrainArt art, Color32 scorch)
            : this(map, root, art.Scale, art.Width, art.Height, scorch)
        {
            // Sampled from the middle of each colour cell
            _cw = Mathf.Max(1, _artW / ColourStep);
            // Integer division drops leftover art, so 1003 px gives 125 cells, and cell (x, y)
            // takes art pixel (8x+4, 8y+4).
            _ch = Mathf.Max(1, _artH / ColourStep);
            _colours = new Color32[_cw * _ch];
            for (var y = 0; y < _ch; y++)
                for (var x = 0; x < _cw; x++)
                    _colours[y * _cw + x] = art.Pixels[(y * ColourStep + ColourStep / 2) * _artW + x * ColourStep + ColourStep / 2];

            BuildTiles(art.Pixels);
        }

        // The ones the Editor writes go straight in. Same shader, same mask - a tile is a texture and a rect, however it got there
        public MaskedTerrain(TerrainMap map, Transform root, MapKit.TerrainTiles baked, Color32 scorch)
            : this(map, root, baked.Info.scale, baked.Info.artWidth, baked.Info.artHeight, scorch)
        {
            _cw = baked.ColoursWidth;
            _ch = baked.ColoursHeight;
            _colours = baked.Colours;
            _tilesFromResources = true;

            // A tile size of zero or less keeps the defaults of 1024 and 8.
            if (baked.Info.tile > 0) { Tile = baked.Info.tile; Border = baked.Info.border; }
            // Pixels per world unit: a world unit is two sim pixels of _k art pixels, so _k = 4
            // gives 8.
            var sprite = 2 * _k;
            var size = Tile + 2 * Border;
            // Flat (tx, ty) pairs; an odd trailing entry is ignored, and a tile that fails to load
            // is skipped.
            var pairs = baked.Info.tiles;
            for (var i = 0; i + 1 < pairs.Length; i += 2)
            {
                var tile = Resources.Load<Texture2D>($"{baked.Folder}/{pairs[i]}_{pairs[i + 1]}");
                if (tile != null) AddTile(tile, pairs[i], pairs[i + 1], sprite, size);
            }
        }

        /// <summary>
        /// Runs before either public body, so _k, _artW and _artH are set before colours or tiles
        /// are built from them.
        /// </summary>
        private MaskedTerrain(TerrainMap map, Transform root, int scale, int artW, int artH, Color32 scorch)
        {
            _map = map;
            _root = root;
            _k = scale;
            _artW = artW;
            _artH = artH;
            _w = map.Width;
            _h = map.Height;

            // RG16 layout: R is coverage, starting at 255; G is 255 where the map was solid at
            // construction, and nothing later writes it.
            _mask = new byte[_w * _h * 2];
            for (var y = 0; y < _h; y++)
                for (var x = 0; x < _w; x++)
                {
                    var i = (y * _w + x) * 2;
                    _mask[i] = 255;
                    _mask[i + 1] = map.IsSolid(x, y) ? (byte)255 : (byte)0;
                }

            // Bilinear on purpose: the shader's reveal and its bite are staircases otherwise
            _maskTex = new Texture2D(_w, _h, TextureFormat.RG16, false, true)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "Crater mask"
            };
            // The mask is a linear, mip-less texture, so byte values reach the shader without sRGB
            // conversion.
            _maskTex.SetPixelData(_mask, 0);
            _maskTex.Apply(false, false);

            // CopyTexture is GPU-to-GPU and the pieces are nothing but pixels - try it here so
            // Update never re-uploads the whole mask.
            _copyPieces = (SystemInfo.copyTextureSupport & UnityEngine.Rendering.CopyTextureSupport.Basic) != 0;

            _material = new Material(Shader) { name = "Terrain (masked)" };
            _material.SetColor("_ScorchColor", scorch);
            var noise = Resources.Load<Texture2D>("Shaders/TerrainNoise");
            if (noise != null) _material.SetTexture("_Noise", noise);
            _material.SetTexture("_Mask", _maskTex);
            _material.SetVector("_MaskSize", new Vector4(_w, _h, 1f / _w, 1f / _h));
            _material.SetFloat("_ArtPerSim", _k);
            _material.SetVectorArray("_Blasts", _blasts);
            _material.SetFloat("_Now", 0f);
        }

        /// <summary>
        /// Cuts the art into Tile squares, each with Border px of neighbouring art round it, and
        /// transparent texels past the map edge. With 1024 and 8, tile (1,0) reads art x 1016 to
        /// 2055.
        /// </summary>
        void BuildTiles(Color32[] art)
        {
            var sprite = 2 * _k;
            var size = Tile + 2 * Border;                       // Bordered by the art round each tile

            var buffer = new Color32[size * size];
            // DXT5 compression only off Android and iOS, and only where the format is supported.
            var compress = Application.platform != RuntimePlatform.Android
                && Application.platform != RuntimePlatform.IPhonePlayer
                && SystemInfo.SupportsTextureFormat(TextureFormat.DXT5);

            for (var ty = 0; ty * Tile < _artH; ty++)
                for (var tx = 0; tx * Tile < _artW; tx++)
                {
                    var ox = tx * Tile - Border;
                    var oy = ty * Tile - Border;
                    var any = false;

                    for (var y = 0; y < size; y++)
                        for (var x = 0; x < size; x++)
                        {
                            var sx = ox + x;
                            var sy = oy + y;
                            var c = (sx < 0 || sy < 0 || sx >= _artW || sy >= _artH) ? default : art[sy * _artW + sx];
                            buffer[y * size + x] = c;
                            // Only the interior counts, so a tile whose visible part is fully
                            // transparent is skipped even if its border has art.
                            if (c.a != 0 && x >= Border && y >= Border && x < size - Border && y < size - Border) any = true;
                        }
                    if (!any) continue;

                    var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
                    {
                        filterMode = FilterMode.Trilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        name = $"Terrain {tx},{ty}",
                        anisoLevel = 0
                    };
                    tex.SetPixels32(buffer);
                    // Mipmaps are built from the full-quality pixels before compression; the
                    // second Apply uploads without rebuilding mips and frees the CPU copy.
                    tex.Apply(true, false);
                    if (compress) tex.Compress(false);
                    tex.Apply(false, true);
                    AddTile(tex, tx, ty, sprite, size);
                }
        }

        /// <summary>
        /// The sprite rect starts at Border, so border art only feeds filtering at the edges; w and
        /// h clip the last row and column to the art.
        /// </summary>
        void AddTile(Texture2D tex, int tx, int ty, float ppu, int size)
        {
            _tiles.Add(tex);
            var w = Mathf.Min(Tile, _artW - tx * Tile);
            var h = Mathf.Min(Tile, _artH - ty * Tile);
            var sprite = Sprite.Create(tex, new Rect(Border, Border, w, h), Vector2.zero, ppu);
            var tile = SpriteFactory.Create("Terrain tile", _root, sprite, Color.white, 0);
            tile.sharedMaterial = _material;
            // With Tile 1024 and ppu 8, tile (1,0) sits 128 world units right of the root.
            tile.transform.localPosition = new Vector3(tx * Tile / ppu, ty * Tile / ppu, 0f);

            // The shader itself can't know where a tile starts
            var block = new MaterialPropertyBlock();
            tile.GetPropertyBlock(block);
            block.SetTexture("_MainTex", tex);
            // Bordered texture's origin and size in sim pixels: tx = 1, Tile 1024, Border 8, _k 4
            // gives x 254 and size 260.
            block.SetVector("_TileRect", new Vector4(
                (tx * Tile - Border) / (float)_k, (ty * Tile - Border) / (float)_k,
                size / (float)_k, size / (float)_k));
            tile.SetPropertyBlock(block);
        }

        /// <summary>
        /// Frees textures, staging and material; the shared static shader is left alone.
        /// </summary>
        public void Dispose()
        {
            foreach (var tex in _tiles)
                if (tex != null)
                {
                    if (_tilesFromResources) Resources.UnloadAsset(tex);   // We didn't build it - the Resources cache did
                    else Object.Destroy(tex);
                }
            if (_maskTex != null) Object.Destroy(_maskTex);
            if (_staging != null) Object.Destroy(_staging);
            if (_material != null) Object.Destroy(_material);
        }

        public void SetTime(float matchTime) => _material.SetFloat("_Now", matchTime);

        // Called every frame - re-blits whatever destruction was reported. Bilinear wants a
        // one-texel border round each area
        public void Update(List<PixelRect> areas)
        {
            foreach (var area in areas)
            {
                if (area.IsEmpty) continue;
                // The loop end is exclusive, so XMax + 2 goes one texel past XMax; the bounds are
                // clamped to the mask.
                var x0 = Mathf.Max(0, area.XMin - 1);
                var y0 = Mathf.Max(0, area.YMin - 1);
                var x1 = Mathf.Min(_w, area.XMax + 2);
                var y1 = Mathf.Min(_h, area.YMax + 2);

                // Only pixels that started solid follow the map
                for (var y = y0; y < y1; y++)
                    for (var x = x0; x < x1; x++)
                    {
                        var i = (y * _w + x) * 2;
                        // Pixels that started empty are skipped, so coverage cleared by Blast is
                        // not restored here.
                        if (_mask[i + 1] != 0) _mask[i] = _map.IsSolid(x, y) ? (byte)255 : (byte)0;
                    }

                Upload(x0, y0, x1, y1);
            }

            // Crater rims - painted after the regeneration so it doesn't wipe them. Taken once
            foreach (var (cx, cy, r) in _rims)
            {
                // Only start-solid, still-covered pixels with r-1 ≤ d < r+0.5 are dimmed. Inside r
                // they drop to about half coverage, and from r to r+0.5 the factor rises from 0.5
                // towards 1. Min means a rim never raises coverage.
                var reach = Mathf.CeilToInt(r + 1);
                var x0 = Mathf.Max(0, cx - reach);
                var y0 = Mathf.Max(0, cy - reach);
                var x1 = Mathf.Min(_w, cx + reach + 1);
                var y1 = Mathf.Min(_h, cy + reach + 1);
                for (var y = y0; y < y1; y++)
                    for (var x = x0; x < x1; x++)
                    {
                        var i = (y * _w + x) * 2;
                        if (_mask[i + 1] == 0 || _mask[i] == 0) continue;
                        var d = Mathf.Sqrt((x - cx) * (float)(x - cx) + (y - cy) * (float)(y - cy));
                        if (d >= r - 1 && d < r + 0.5f)
                            _mask[i] = (byte)Mathf.Min(_mask[i], Mathf.RoundToInt(255f * Mathf.Clamp(d - r + 0.5f, 0.5f, 1f)));
                    }
                Upload(x0, y0, x1, y1);
            }
            // Cleared so each rim is painted in one Update only.
            _rims.Clear();

            // A single whole-mask upload covers every area and rim marked this frame.
            if (_fullUpload)
            {
                _fullUpload = false;
                _maskTex.SetPixelData(_mask, 0);
                _maskTex.Apply(false, false);
            }
        }

        // One crater's worth. A world unit is two sim pixels
        public void Blast(Vector2 world, float radius, float matchTime)
        {
            // World (10.3, 4.0) with radius 3 gives centre (21, 8) and r 6; reach is then
            // ceil(6.9) = 7.
            var cx = Mathf.RoundToInt(world.x * 2);
            var cy = Mathf.RoundToInt(world.y * 2);
            var r = radius * 2;

            var reach = Mathf.CeilToInt(r * 1.15f);
            var x0 = Mathf.Max(0, cx - reach);
            var x1 = Mathf.Min(_w, cx + reach + 1);
            var y0 = Mathf.Max(0, cy - reach);
            var y1 = Mathf.Min(_h, cy + reach + 1);
            if (x0 < x1 && y0 < y1)
            {
                for (var y = y0; y < y1; y++)
                    for (var x = x0; x < x1; x++)
                    {
                        var i = (y * _w + x) * 2;
                        // Coverage goes to zero only for pixels that started empty and are not
                        // pools, within reach rather than r.
                        if (_mask[i + 1] == 0 && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= reach * reach && !_map.IsPool(x, y)) _mask[i] = 0;
                    }
                Upload(x0, y0, x1, y1);
            }

            // Under a pixel across - no rim, no scorch
            if (r < 1f) return;

            _rims.Add((cx, cy, r));
            _blasts[_nextBlast] = new Vector4(cx, cy, r, matchTime);
            _nextBlast = (_nextBlast + 1) % _blasts.Length;
            _material.SetVectorArray("_Blasts", _blasts);
        }

        // Pieces go up through a staging texture and CopyTexture, a staging-sized piece at a time.
        // Without CopyTexture the whole mask goes up once instead
        void Upload(int x0, int y0, int x1, int y1)
        {
            // An empty rectangle, which clamping can produce, uploads nothing.
            if (x0 >= x1 || y0 >= y1) return;
            if (!_copyPieces) { _fullUpload = true; return; }              // At the end of the next Update, one upload

            if (_staging == null)
                _staging = new Texture2D(StagingSize, StagingSize, TextureFormat.RG16, false, true) { name = "Crater mask piece" };
            // Rows are packed at the staging stride; CopyTexture takes only the w × h corner, so
            // stale bytes outside it are never copied.
            var piece = new byte[StagingSize * StagingSize * 2];
            for (var y = y0; y < y1; y += StagingSize)
                for (var x = x0; x < x1; x += StagingSize)
                {
                    var w = Mathf.Min(StagingSize, x1 - x);
                    var h = Mathf.Min(StagingSize, y1 - y);
                    for (var row = 0; row < h; row++)
                        System.Buffer.BlockCopy(_mask, ((y + row) * _w + x) * 2, piece, row * StagingSize * 2, w * 2);

                    _staging.SetPixelData(piece, 0);
                    _staging.Apply(false, false);
                    Graphics.CopyTexture(_staging, 0, 0, 0, 0, w, h, _maskTex, 0, 0, x, y);
                }
        }

        /// <summary>
        /// Sim pixel to art pixel (× _k) to colour cell (÷ 8), clamped: with _k 4, simX 50 gives
        /// cell 25.
        /// </summary>
        public Color32 ColourAt(int simX, int simY)
        {
            var x = Mathf.Clamp(simX * _k / ColourStep, 0, _cw - 1);
            var y = Mathf.Clamp(simY * _k / ColourStep, 0, _ch - 1);
            return _colours[y * _cw + x];
        }
    }
}
