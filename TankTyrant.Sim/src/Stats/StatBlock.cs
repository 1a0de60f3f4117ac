namespace TankTyrant.Sim.Stats
{
    /// <summary>
    /// One int per <see cref="StatId"/>, indexed by the id's value; replays and online settings
    /// carry it as an int[Count] in that order.
    /// </summary>
    public sealed class StatBlock
    {
        public const int Count = (int)StatId.ClassMastery + 1;

        private readonly int[] _values = new int[Count];

        public int this[StatId id]
        {
            get => _values[(int)id];
            set => _values[(int)id] = value;
        }

        public void Add(StatId id, int value) => _values[(int)id] += value;

        public void AddAll(StatBlock other)
        {
            for (int i = 0; i < Count; i++)
                _values[i] += other._values[i];
        }
    }
}
