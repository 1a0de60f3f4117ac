/*
 * Plain mutable data for one shot; Count starts at 1, while every other field starts at its type's
 * default.
 */
namespace TankTyrant.Sim.Tanks {
    public sealed class ShotDefinition {
        public int Count = 1;
        public ShotTrait Trait;
        public SpecialKind Effect;
        public ZoneDefinition Zone;
        public int Damage;
        public int Radius;
        public int ExtraDelay;
        public int SpreadSteps;
    }
}
