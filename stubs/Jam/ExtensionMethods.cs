// Stand-in for the maker's shared library (Jam.ExtensionMethods): the two extension methods the
// loader calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Jam.ExtensionMethods
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// True when the collection holds no item.
        /// </summary>
        public static bool IsEmpty(this ICollection pCollection)
        {
            return pCollection.Count == 0;
        }

        /// <summary>
        /// Runs the action for each item.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> pItems, Action<T> pAction)
        {
            foreach (T item in pItems)
            {
                pAction(item);
            }
        }
    }
}
