// Stands in for ModestTree (Zenject's helper library): the IsEmpty sequence test XRTwin's SparseSet uses.
using System.Collections.Generic;
using System.Linq;

namespace ModestTree
{
    public static class LinqExtensions
    {
        public static bool IsEmpty<T>(this IEnumerable<T> p_sequence) => !p_sequence.Any();
    }
}
