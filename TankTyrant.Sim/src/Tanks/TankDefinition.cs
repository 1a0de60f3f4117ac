namespace TankTyrant.Sim.Tanks
{
    /// <summary>One tank class: its base numbers and its three shots.</summary>
    public sealed class TankDefinition
    {
        public string Id;
        public TankRole Role;
        public int Hp;
        /// <summary>World units a turn.</summary>
        public int MoveRange;
        /// <summary>Aim limits in degrees above the facing direction.</summary>
        public int MinAngle;
        public int MaxAngle;
        /// <summary>Turn delay a shot costs; a skip costs half, an ability a fifth.</summary>
        public int BaseDelay;
        public int TeamHealCharges = 1;
        /// <summary>Share of a team repair each teammate gets.</summary>
        public int TeamHealPermille = 1000;
        /// <summary>Shell speed and gravity scales; 1000 is normal.</summary>
        public int SpeedPermille = 1000;
        public int GravityPermille = 1000;
        /// <summary>Gravity scale while the shell falls; 0 keeps the normal one.</summary>
        public int DiveGravityPermille;
        public ShotDefinition Shot1;
        public ShotDefinition Shot2;
        public ShotDefinition Special;

        public ShotDefinition GetShot(ShotKind kind)
            => kind == ShotKind.Shot1 ? Shot1 : kind == ShotKind.Shot2 ? Shot2 : Special;
    }
}
