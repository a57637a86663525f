using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Telbevan.Core;

// What gets taught to the model: the user's own words, chosen per request by
// how closely they match whole words of the text.
public static class PersonalDictionary
{
    // Enough for any real vocabulary, small enough that a pasted file cannot
    // bloat the request unboundedly.
    public const int MaxEntries = 1000;

    // The most entries sent with one request.
    public const int PerRequest = 50;

    // The longest entry, counted in Unicode scalars.
    public const int MaxChars = 64;

    public static bool IsValidEntry(string s)
    {
        // The trimmed entry must fit MaxChars scalars and hold at least one
        // letter or digit.
        var letters = 0;
        var hasLetterOrDigit = false;
        // Counting runes, not chars, makes a surrogate-pair emoji count as one towards MaxChars.
        // Whitespace-only input has no letter or digit and fails.
        foreach (var r in s.Trim().EnumerateRunes())
        {
            letters++;
            if (Rune.IsLetterOrDigit(r)) hasLetterOrDigit = true;
        }
        return letters <= MaxChars && hasLetterOrDigit;
    }

    public static bool Add(List<string> entries, string word)
    {
        var w = word.Trim();
        // Ordinal and pre-fold, so "Foo" and "foo" can both be stored. The cap counts entries
        // before this one is added.
        if (!IsValidEntry(w) || entries.Count >= MaxEntries || entries.Contains(w, StringComparer.Ordinal)) return false;
        entries.Add(w);
        return true;
    }

    // The entries worth the request, chosen by whole-word matching after the
    // same folding on both sides (NFC then lower case). Exact matches come
    // first, then near misses within an edit tolerance that grows with the
    // entry's length; ties keep the list's order.
    public static List<string> Select(IEnumerable<string> entries, string text, int limit = PerRequest)
    {
        // The text is tokenized and folded once per call, not once per entry.
        var tokens = Tokens(text).Select(Fold).ToList();
        var scored = new List<(int d, int order, string e)>();
        var order = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Index before the guards: the document-order tiebreak counts the
            // invalid and duplicate entries too.
            var i = order++;
            if (entry == null) continue;
            var e = entry.Trim();
            // Duplicates are detected after trimming but before folding, so entries differing only
            // in case are both scored.
            if (!IsValidEntry(e) || !seen.Add(e)) continue;
            var ew = Tokens(e).Select(Fold).ToList();
            // An entry with more words than the text can fill no window.
            if (ew.Count == 0 || ew.Count > tokens.Count) continue;
            // Short entries match exactly only; longer ones allow one or two
            // edits, so a short entry cannot reach unrelated words.
            var joined = string.Join(' ', ew);
            // Length of the folded entry in UTF-16 units, counting joining spaces. For example,
            // "new york" is 8, giving tolerance 2.
            var n = joined.Length;
            // For example, "teh" (3) gets 0, "word" (4) gets 1, and "spelling" (8) gets 2.
            var tol = n >= 7 ? 2 : n >= 4 ? 1 : 0;
            var best = int.MaxValue;
            for (var start = 0; start <= tokens.Count - ew.Count; start++)
            {
                var window = tokens.GetRange(start, ew.Count);
                if (window.SequenceEqual(ew)) { best = 0; break; }
                if (tol == 0) continue;
                // Passing tol as the cap lets Damerau stop early and return tol + 1 for anything
                // further away.
                var d = Damerau(string.Join(' ', window), joined, tol);
                if (d <= tol) best = Math.Min(best, d);
            }
            if (best != int.MaxValue) scored.Add((best, i, e));
        }
        // (distance, document order): exact matches first, near misses
        // nearest first and capped to what the wire can carry.
        return scored.OrderBy(x => x.d).ThenBy(x => x.order).Take(limit).Select(x => x.e).ToList();
    }

    // A word is letters, digits and non-spacing marks. An apostrophe or hyphen
    // belongs to it only after the word has begun and before a letter or digit.
    internal static List<string> Tokens(string s)
    {
        var tokens = new List<string>();
        var buf = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // For example, "don't" and "well-known" stay one token, while a leading or trailing
            // hyphen or apostrophe splits.
            var joiner = (c == '\'' || c == '\u2019' || c == '-') && buf.Length > 0 && i + 1 < s.Length && char.IsLetterOrDigit(s[i + 1]);
            if (char.IsLetterOrDigit(c) || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark || joiner)
                buf.Append(c);
            else if (buf.Length > 0) { tokens.Add(buf.ToString()); buf.Clear(); }
        }
        if (buf.Length > 0) tokens.Add(buf.ToString());
        return tokens;
    }

    internal static string Fold(string s) => s.Normalize(NormalizationForm.FormC).ToLowerInvariant();

    // Lengths in code units, and a cap that stops early: the only caller asks
    // "is it within tol", so computing the rest of a matrix can never help.
    public static int Damerau(string a, string b, int cap = int.MaxValue)
    {
        // The length gap alone already exceeds the cap, and cap + 1 reports "over" without
        // building the matrix.
        if (Math.Abs(a.Length - b.Length) > cap) return cap == int.MaxValue ? cap : cap + 1;
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            var row = int.MaxValue;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                var v = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                // An adjacent swap counts as one edit, so "teh" to "the" is 1, not 2.
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1]) v = Math.Min(v, d[i - 2, j - 2] + 1);
                d[i, j] = v;
                row = Math.Min(row, v);
            }
            // Once every cell of a row exceeds the cap, no later cell can fall back within it.
            if (cap != int.MaxValue && row > cap) return cap + 1;
        }
        return d[a.Length, b.Length];
    }
}
