/*
 * Merges one dictionary into another, keeping src's values on key clashes and ignoring a null on
 * either side.
 */
using System.Collections.Generic;
using System.Linq;

namespace Jose {
    public class Dictionaries {
        public static void Append<K, V>(IDictionary<K, V> src, IDictionary<K, V> other) {
            if (src == null || other == null) {
                return;
            }
            foreach (var pair in other.Where(pair => !src.ContainsKey(pair.Key))) {
                src.Add(pair);
            }
        }
    }
}
