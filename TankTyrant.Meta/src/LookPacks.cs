namespace TankTyrant.Meta;

/// <summary>
/// Which avatar a chibi piece is drawn for. The plain avatar of every body has no id, so the pieces
/// made for all of them (the catalog leaves the field empty) fit it; a blob-eyed look has its own id
/// per body, and only its own pieces fit it.
/// </summary>
public static class LookPacks
{
    public static string AvatarId(AvatarBody body, bool blobEyes) =>
        blobEyes ? "blob_" + body.ToString().ToLowerInvariant() : "";
}
