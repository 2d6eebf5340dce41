/*
 * Keeps kinds whose word set holds every typed word, narrows to a lone exact kind or prefab match,
 * and sorts the result.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValheimNavigator {
// Finds catalogue entries by typed words. Ranking keeps the simple case simple: an exact
// name match wins when it is the only one, then the result is ordered by category and name.
internal static class Search {
    internal static List<KindData> Match(IEnumerable<KindData> kinds, string query) {
        // A null or blank query gives no words, so every kind matches and no exact narrowing
        // happens.
        string[] words = (query ?? "").ToLowerInvariant()
            .Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        List<KindData> matches = kinds.Where(k => words.All(w => k.Words.Contains(w))).ToList();
        string whole = (query ?? "").Trim();
        if (words.Length > 0) {
            List<KindData> exact = matches.Where(k =>
                string.Equals(k.Kind, whole, System.StringComparison.OrdinalIgnoreCase) ||
                k.Prefabs.Contains(whole)).ToList();
            // When two or more kinds match exactly, all word matches are kept.
            if (exact.Count == 1) matches = exact;
        }
        // A category missing from Categories.Order gets index -1 and sorts first.
        return matches
            .OrderBy(k => System.Array.IndexOf(Categories.Order, k.Category))
            .ThenBy(k => k.Kind, System.StringComparer.Ordinal)
            .ToList();
    }
}
}
