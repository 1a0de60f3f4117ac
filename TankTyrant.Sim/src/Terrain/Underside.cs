/*
 * Lists the four underside shapes, numbered 0 to 3 in declared order.
 */
namespace TankTyrant.Sim.Terrain
{
    public enum Underside
    {
        Round,
        Terrace,
        Crystal,
        Keel,
    }
}
