/*
 * Data holder with paired minimum and maximum settings, a belly value and an underside kind, and
 * no behavior.
 */
namespace TankTyrant.Sim.Terrain {
    public sealed class ShelfShape {
        public int ShelfMin;
        public int ShelfMax;
        public int GapMin;
        public int GapMax;
        public int ThickMin;
        public int ThickMax;
        public int Belly;
        public Underside Kind;
    }
}
