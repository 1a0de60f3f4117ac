using System;

namespace TankTyrant.Meta;

/// <summary>One owned item.</summary>
[Serializable]
public sealed class ItemInstance
{
    public long Uid;
    public string DefinitionId;
    public int Reforges;
    /// <summary>Roll per property.</summary>
    public int[] Rolls = Array.Empty<int>();
    public SocketColor[] SocketColors = Array.Empty<SocketColor>();
    public string[] Gems = Array.Empty<string>();
    /// <summary>The PrimaryStat id the item is set to; -1 = none.</summary>
    public int Specialty = -1;
}
