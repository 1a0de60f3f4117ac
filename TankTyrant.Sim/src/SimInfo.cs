/*
 * Holds a single integer version constant for the simulation.
 */
namespace TankTyrant.Sim
{
    public static class SimInfo
    {
        public const int Version = 100;
    }
}
