namespace TankTyrant.Sim.Math
{
    /// <summary>
    /// An order-sensitive 64-bit hash of the values added to it, used to check that peers hold the
    /// same state. Start from <c>default</c> and pass it by ref.
    /// </summary>
    public struct StateHasher
    {
        private ulong _value;

        public ulong Value => _value;

        /// <summary>Each value is mixed on its own, then folded in with a multiply, so order matters.</summary>
        public void Add(ulong v)
        {
            v += 0x9E3779B97F4A7C15UL;
            v = (v ^ (v >> 30)) * 0xBF58476D1CE4E5B9UL;
            v = (v ^ (v >> 27)) * 0x94D049BB133111EBUL;
            v ^= v >> 31;
            _value = (_value ^ v) * 0x100000001B3UL;
        }

        public void Add(int v) => Add((ulong)(long)v);
        public void Add(byte v) => Add((ulong)v);
        public void Add(bool v) => Add(v ? 1UL : 0UL);
        public void Add(Fix64 v) => Add((ulong)v.Raw);
        public void Add(Angle v) => Add(v.Steps);

        public void Add(FixVec2 v)
        {
            Add(v.X);
            Add(v.Y);
        }
    }
}
