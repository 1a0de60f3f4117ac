using UnityEngine;

namespace TankTyrant.Presentation {

    /// <summary>
    /// The version from Resources/GameVersion, written on every build. Application.version is the
    /// fallback when that file is missing or empty.
    /// </summary>
    public static class GameVersion
    {
        private static string _full;

        public static string Full
        {
            get
            {
                // Loaded once and cached; a whitespace-only file counts as missing, so
                // Application.version is used.
                if (_full == null)
                {
                    var asset = Resources.Load<TextAsset>("GameVersion");
                    _full = asset != null && asset.text.Trim().Length > 0 ? asset.text.Trim() : Application.version;
                }
                return _full;
            }
        }
    }
}
