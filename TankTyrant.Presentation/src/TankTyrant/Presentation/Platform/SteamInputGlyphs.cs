using System;
using System.Collections.Generic;
using System.IO;
using Steamworks;
using TankTyrant.Pad;
using TankTyrant.Presentation.Game;
using UnityEngine;

namespace TankTyrant.Presentation.Platform
{
    /// <summary>Pad glyphs Steam draws for the pad this player picked up, if there is one to draw.</summary>
    /// <remarks>
    /// Steam knows what pad is plugged in and hands over that pad's own picture for each button.
    /// A button Steam has no picture for reads as none, and the letter underneath answers.
    /// Off Steam, or with no pad connected, there is no source and the page keeps the reading it
    /// always had.
    /// </remarks>
    public static class SteamInputGlyphs
    {
        /// <summary>Steam's pictures for the first connected pad, each fetched once and kept.</summary>
        private sealed class Source : IPadGlyphSource
        {
            private bool _initTried, _initOk;
            /// <summary>
            /// Starting at -10 makes the very first read poll at once, since the gap is already
            /// more than a second.
            /// </summary>
            private float _checkedAt = -10f;
            /// <summary>
            /// Sixteen slots leave room for however many handles Steam may fill, but only the first
            /// one is ever used.
            /// </summary>
            private readonly InputHandle_t[] _handles = new InputHandle_t[16];
            private InputHandle_t _handle;
            private bool _connected;
            private ESteamInputType _type;
            /// <summary>
            /// The cache key includes the pad type, so switching to another kind of pad fetches new
            /// pictures instead of showing the old ones.
            /// </summary>
            private readonly Dictionary<(ESteamInputType, PadButton), Texture2D> _cache =
                new Dictionary<(ESteamInputType, PadButton), Texture2D>();

            public bool Active
            {
                get
                {
                    if (!SteamService.Available) return false;
                    // Init is tried once per Source. A failure is remembered, and this stays
                    // inactive for the rest of the run.
                    if (!_initTried)
                    {
                        _initTried = true;
                        // False: Steam's own callback pump runs the input frame, so nothing else has to.
                        _initOk = SteamInput.Init(false);
                    }
                    if (!_initOk) return false;

                    // Asking every frame costs a dispatch nobody asked for, and a pad being
                    // plugged in is allowed to take a second to be noticed.
                    if (Time.unscaledTime - _checkedAt > 1f) { _checkedAt = Time.unscaledTime; Poll(); }
                    return _connected;
                }
            }

            private void Poll()
            {
                int n = SteamInput.GetConnectedControllers(_handles);
                // With no pad connected, _handle and _type keep their last values, but Active
                // returns false.
                _connected = n > 0;
                if (_connected)
                {
                    _handle = _handles[0];
                    _type = SteamInput.GetInputTypeForHandle(_handle);
                }
            }

            public Texture2D Glyph(PadButton button)
            {
                var key = (_type, button);
                // A cached null counts as an answer too, so a button with no picture is never
                // asked about again.
                if (_cache.TryGetValue(key, out Texture2D tex)) return tex;
                tex = null;

                EXboxOrigin? origin = Xbox(button);
                if (origin.HasValue)
                {
                    // Steam maps the Xbox origin onto this pad's own and names the picture for it.
                    // No picture behind it means none here, and the letter beneath answers.
                    EInputActionOrigin a = SteamInput.GetActionOriginFromXboxOrigin(_handle, origin.Value);
                    string path = SteamInput.GetGlyphPNGForActionOrigin(a, ESteamInputGlyphSize.k_ESteamInputGlyphSize_Small, 0);
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        // The 2x2 size is only a placeholder until LoadImage replaces it.
                        // HideAndDontSave keeps the texture out of scene saves and unloads,
                        // because the cache owns it.
                        tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        tex.filterMode = FilterMode.Bilinear;
                        tex.hideFlags = HideFlags.HideAndDontSave;
                        // LoadImage keeps the decoded size on its own.
                        if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
                        { UnityEngine.Object.Destroy(tex); tex = null; }
                    }
                }

                // Failures go into the cache along with successes.
                _cache[key] = tex;
                return tex;
            }

            // Our buttons as Steam's Xbox origins; Steam maps those onto whatever pad is in hand.
            private static EXboxOrigin? Xbox(PadButton b)
            {
                switch (b)
                {
                    case PadButton.South:      return EXboxOrigin.k_EXboxOrigin_A;
                    case PadButton.East:      return EXboxOrigin.k_EXboxOrigin_B;
                    case PadButton.West:      return EXboxOrigin.k_EXboxOrigin_X;
                    case PadButton.North:      return EXboxOrigin.k_EXboxOrigin_Y;
                    case PadButton.LeftShoulder:     return EXboxOrigin.k_EXboxOrigin_LeftBumper;
                    case PadButton.RightShoulder:     return EXboxOrigin.k_EXboxOrigin_RightBumper;
                    case PadButton.LeftTrigger:     return EXboxOrigin.k_EXboxOrigin_LeftTrigger_Pull;
                    case PadButton.RightTrigger:     return EXboxOrigin.k_EXboxOrigin_RightTrigger_Pull;
                    case PadButton.LeftStick: return EXboxOrigin.k_EXboxOrigin_LeftStick_Click;
                    case PadButton.RightStick: return EXboxOrigin.k_EXboxOrigin_RightStick_Click;
                    case PadButton.Start:  return EXboxOrigin.k_EXboxOrigin_Menu;
                    case PadButton.Select: return EXboxOrigin.k_EXboxOrigin_View;
                    case PadButton.DpadUp:     return EXboxOrigin.k_EXboxOrigin_DPad_North;
                    case PadButton.DpadDown:   return EXboxOrigin.k_EXboxOrigin_DPad_South;
                    case PadButton.DpadLeft:   return EXboxOrigin.k_EXboxOrigin_DPad_West;
                    case PadButton.DpadRight:  return EXboxOrigin.k_EXboxOrigin_DPad_East;
                    // A button with no Xbox equivalent gets no picture, and its letter is shown
                    // instead.
                    default:               return null;
                }
            }
        }
        /// <summary>
        /// Each call returns a fresh Source with its own init state and its own cache.
        /// </summary>
        public static IPadGlyphSource Create() => new Source();
    }
}
