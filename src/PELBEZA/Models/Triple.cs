/*
 * An immutable holder for three values of any types: the readonly fields are set once by the
 * constructor and read back through methods rather than properties.
 */
namespace PELBEZA.Models
{
    /// <summary>Three values kept together, read back in the order given.</summary>
    public sealed class Triple<T1, T2, T3>
    {
        private readonly T1 _first;
        private readonly T2 _second;
        private readonly T3 _third;

        public Triple(T1 first, T2 second, T3 third)
        {
            _first = first;
            _second = second;
            _third = third;
        }

        public T1 First() { return _first; }
        public T2 Second() { return _second; }
        public T3 Third() { return _third; }
    }
}
