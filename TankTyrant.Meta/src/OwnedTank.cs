using System;
using TankTyrant.Sim.Stats;

namespace TankTyrant.Meta;

/// <summary>One owned tank: its chassis (`TankId`), level, specialization, 18 equipped
/// item uids, and cosmetic picks.</summary>
[Serializable]
public sealed class OwnedTank
{
    public string TankId;
    public int Level = 1;
    /// <summary>
    /// A value of −1 means no specialization is set, which is the same convention as
    /// ItemInstance.Specialty.
    /// </summary>
    public int Specialization = -1;
    /// <summary>
    /// There is one uid per equipment slot, and the 18 entries match the 18 slots in the catalog's
    /// slot table.
    /// </summary>
    public long[] Equipped = new long[18];
    public string[] Flags = new string[3];
    public string[] Stickers = new string[2];
    public string Deck = "";
    public string Pet = "";
    /// <summary>Cosmetic picks: body/barrel paints, projectile trail, impact and kill.</summary>
    public string HullPaint = "";
    public string BarrelPaint = "";
    public string Trail = "";
    public string Impact = "";
    public string Kill = "";
    public string Projectile = "";
    public string Sign = "";
}
