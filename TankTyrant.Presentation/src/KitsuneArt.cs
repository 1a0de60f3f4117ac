namespace TankTyrant.Presentation.Game
{
    /// <summary>The Kitsune art: the fox-ear chibi piece that the recurring reward holds back from its
    /// single-chibi pick (it can still come up in the combined draw).</summary>
    public static class KitsuneArt
    {
        /// <summary>Its cosmetic key, slot/id as ChibiCatalog lists it.</summary>
        public const string Art = "oren/kitsune";
    }
}
