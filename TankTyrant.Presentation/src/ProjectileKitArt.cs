/*
 * Loads the projectile skin definitions from a JSON text asset the first time All or Find needs
 * them, and keeps them cached after that. If the asset is missing, the cache holds an empty kit
 * list. Key joins a kit id to the fixed cosmetics slot. FragmentSlot places a shot fragment's
 * index within the kit's color list, and FragmentColor parses that slot's color, falling back to
 * white.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game {
  /// <summary>Definitions of the projectile skins, from Resources/Brul/projkits.json.</summary>
  public static class ProjectileKitArt {
    public const string Slot = "projectiel";

    [Serializable]
    public sealed class Kit {
      public string id, name, desc, rarity, icon, flare, streak, fire, smoke, spark, glitter, smokeColor;
      public int price;
      public float[] flamePivot, muzzlePivot, impactPivot;
      public List<string> flame = new List<string>();
      public List<string> theme = new List<string>();
      public List<string> muzzle = new List<string>();
      public List<string> impact = new List<string>();
      public bool themeAnimate;
      public float fireRate, smokeRate, sparkRate, themeRate, glitterRate, streakLength;
      public float flameFps = 18f, themeFps = 10f, muzzleFps = 30f, impactFps = 30f;
      public float smokeAlpha = 0.45f, flameWidth = 0.9f, flareWidth = 1.25f;
      public float flareAlpha = 0.6f, streakTime = 0.25f, streakWidth = 0.4f, themeSize = 0.45f, sparkLength = 0.5f, glitterSize = 0.45f;
      public List<string> fragmentColors = new List<string>();
      public List<string> fragmentFlame = new List<string>();
      public string fragmentStreak;
    }
    [Serializable] sealed class Data { public List<Kit> kits = new List<Kit>(); }

    static Data _data;
    /// <summary>
    /// The result is cached even when the asset is missing, so a missing asset is never looked up
    /// again and every later call sees an empty list.
    /// </summary>
    static Data Loaded => _data ?? (_data = (Resources.Load<TextAsset>("Brul/projkits") is TextAsset t ? JsonUtility.FromJson<Data>(t.text) : new Data()));

    public static IReadOnlyList<Kit> All => Loaded.kits;
    /// <summary>
    /// A null or empty id returns null without loading the data. When ids repeat, the first kit in
    /// file order is returned.
    /// </summary>
    public static Kit Find(string id) => string.IsNullOrEmpty(id) ? null : Loaded.kits.FirstOrDefault(k => k.id == id);
    public static string Key(string id) => Cosmetics.Key(Slot, id);

    /// <summary>Slot of fragment `index`: the shot's fragments (count-1) spread over the kit's colors, first to last.</summary>
    public static int FragmentSlot(Kit kit, int index, int count) {
      // Returns -1 when the kit has no colors or the index is negative. FragmentColor treats -1 as
      // white.
      if (kit?.fragmentColors == null || kit.fragmentColors.Count == 0 || index < 0) return -1;
      int colors = kit.fragmentColors.Count;
      // A shot with a single fragment takes the first color.
      if (count <= 1) return 0;
      // Example with 3 colors and 5 fragments: index 2 gives 2*2/4 = 1, the middle color, and
      // index 4 gives 2, the last one. The clamp catches indexes at or past count.
      return Mathf.Clamp(Mathf.RoundToInt(index * (colors - 1) / (float)(count - 1)), 0, colors - 1);
    }

    /// <summary>A fragment's trail color; index -1 and bad colors turn to plain white.</summary>
    public static Color FragmentColor(Kit kit, int slot) =>
      slot >= 0 && slot < kit.fragmentColors.Count && ColorUtility.TryParseHtmlString(kit.fragmentColors[slot], out Color c) ? c : Color.white;
  }
}
