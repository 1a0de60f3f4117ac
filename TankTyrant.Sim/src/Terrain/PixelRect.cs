namespace TankTyrant.Sim.Terrain
{
    /// <summary>A rectangle of terrain pixels, all bounds inclusive; empty when a max is below its min.</summary>
    public struct PixelRect
    {
        public int XMin;
        public int XMax;
        public int YMin;
        public int YMax;

        public bool IsEmpty => XMax < XMin || YMax < YMin;

        internal static readonly PixelRect Empty = new PixelRect { XMin = int.MaxValue, YMin = int.MaxValue, XMax = int.MinValue, YMax = int.MinValue };
    }
}
