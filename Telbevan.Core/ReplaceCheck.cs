/*
 * Confirms a replacement landed by comparing the document with before + replacement + after,
 * treating CRLF, CR and LF alike.
 */
namespace Telbevan.Core;

public static class ReplaceCheck
{
    public static string Norm(string s) => s.Replace("\r\n", "\n").Replace('\r', '\n');

    public static bool Landed(string before, string replacement, string after, string documentNow)
        => Norm(documentNow) == Norm(before + replacement + after);
}
