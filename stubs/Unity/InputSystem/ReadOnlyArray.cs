// Stands in for Unity's Input System package: a read-only view over an array.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<T> : IReadOnlyList<T>
    {
        private readonly T[] _items;

        public ReadOnlyArray(T[] items)
        {
            _items = items;
        }

        public int Count => _items?.Length ?? 0;

        public T this[int index] => _items[index];

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)(_items ?? new T[0])).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
