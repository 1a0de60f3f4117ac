/*
 * Declares the shared enumerations for avatars, color roles and color-vision modes, items and
 * their slots, joining, stats, rank modes, sockets, streams, streaming platforms, streamer lobbies
 * and wardrobe slots; none carries explicit values, so each member's number is its position from
 * zero.
 */
namespace TankTyrant.Meta;

public enum AvatarBody
{
    /// <summary>
    /// Inserting or reordering members renumbers every one after them.
    /// </summary>
    Male,
    X,
    Female,
}

public enum ColorRole
{
    You,
    Ally,
    Enemy,
    Damage,
    Heal,
    Shield,
    AimRange,
    AimNeedle,
    Good,
    Bad,
}

public enum ColorVisionMode
{
    Off,
    Protanopia,
    Deuteranopia,
    Tritanopia,
}

public enum ItemKind
{
    Stream,
    Broad,
    SetPiece,
}

public enum ItemSlot
{
    Barrel,
    Ammo,
    Targeting,
    Turret,
    ArmorPlating,
    Hull,
    Tracks,
    Engine,
    ShieldGenerator,
    Reactor,
    Sensors,
    SpecialModule,
    Helmet,
    Suit,
    Gloves,
    Boots,
    Accessory,
    Talisman,
}

public enum JoinKind
{
    Lobby,
    Invite,
}

public enum PrimaryStat
{
    Kaliber,
    Focus,
    Overdrive,
    Tractie,
    Universal,
}

public enum RankMode
{
    PvE,
    PvP,
    Ranked,
}

public enum SocketColor
{
    Red,
    Blue,
    Yellow,
    Prismatic,
}

public enum Stream
{
    /// <summary>
    /// None is zero, so a default or unset Stream reads as None.
    /// </summary>
    None,
    Sharpshooter,
    TimeHunter,
    Specialist,
    Chameleon,
    Bulwark,
    Leech,
    Nomad,
    Demolisher,
}

public enum StreamPlatform
{
    Twitch,
    YouTube,
    Kick,
}

public enum StreamerLobbyKind
{
    Pvp,
    Mayhem,
    Mega,
}

public enum WardrobeSlot
{
    Hat,
    Face,
    Top,
    Back,
    Pants,
    Socks,
    Shoes,
    Accessory,
}
