/*
 * Maps a map entry to a small symbol number, first by words in its kind and then by its category,
 * returning 0 when nothing matches.
 */
namespace ValheimNavigator
{
    internal static class TypeSymbols
    {
        internal static int Code(Entry entry)
        {
            // Checks run in order and the first match wins, so a kind containing both "frost" and
            // "troll" gets 3.
            string kind = entry.Kind.ToLowerInvariant();
            if (kind.Contains("burial"))     return 1;
            if (kind.Contains("sunken"))     return 2;
            if (kind.Contains("frost"))      return 3;
            if (kind.Contains("infested"))   return 4;
            if (kind.Contains("troll"))      return 5;
            if (kind.Contains("bear"))       return 6;
            if (kind.Contains("morgen"))     return 7;
            if (kind.Contains("tower"))      return 8;
            if (kind.Contains("fortress"))   return 9;
            // Category is compared only when no kind word matched.
            if (entry.Category == "traders") return 10;
            if (entry.Category == "bosses")  return 11;
            if (entry.Category == "runestones") return 12;
            return 0;
        }
    }
}
