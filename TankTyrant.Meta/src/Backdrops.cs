using System;
using System.Collections.Generic;

namespace TankTyrant.Meta;

/// <summary>
/// Achtergrondkaarten als prijzen (hook_kaartachtergronden, wat werkt): winnen kan een keer de kaart
/// waarop je won als achtergrond opleveren, vanaf MinLuck geluk.
/// </summary>
public static class Backdrops
{
    /// <summary>Vanaf hier ontgrendelt elke winst met nog nieuwe kaarten voor je een achtergrondkaart.</summary>
    public const int MinLuck = Cosmetics.BaseDropPermille;

    /// <summary>5% vanaf MinLuck, +1% per volle 100 geluk erboven, tot hoogstens 10%.</summary>
    public static int ChancePermille(int luckPermille)
        => luckPermille >= MinLuck ? Math.Min(MinLuck, 50 + (luckPermille - MinLuck) / 100 * 10) : 0;

    /// <summary>
    /// A null profile or a missing list both count as not owned.
    /// </summary>
    public static bool Owns(PlayerProfile p, string mapId) => p?.Backdrops != null && p.Backdrops.Contains(mapId);

    /// <summary>Rolt de losse kaartbuit van een winst in de eigen kaart: null, of het nieuwe id.</summary>
    public static string Roll(PlayerProfile p, string mapId, bool won, int luckPermille, int roll)
    {
        // Losses, already-owned maps and missed rolls give nothing; the list is only created on a
        // hit.
        if (p == null || !won || string.IsNullOrEmpty(mapId) || Owns(p, mapId) || roll >= ChancePermille(luckPermille)) return null;
        p.Backdrops ??= new List<string>();
        p.Backdrops.Add(mapId);
        return mapId;
    }

    /// <summary>"" treft: de automatische mix. Anders een id dat je nog niet hebt, wordt genegeerd.</summary>
    public static void Choose(PlayerProfile p, string mapId) => p.Backdrop = string.IsNullOrEmpty(mapId) || !Owns(p, mapId) ? "" : mapId;
}
