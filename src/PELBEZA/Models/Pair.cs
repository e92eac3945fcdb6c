namespace PELBEZA.Models
{
    /// <summary>Two values kept together, read back in the order given.</summary>
    public sealed class Pair<T1, T2>
    {
        private readonly T1 _first;
        private readonly T2 _second;

        public Pair(T1 first, T2 second)
        {
            _first = first;
            _second = second;
        }

        public T1 First() { return _first; }
        public T2 Second() { return _second; }
    }
}
