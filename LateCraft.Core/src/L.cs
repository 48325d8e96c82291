/*
 * Picks the Danish, English or German string by the global index I; Set turns an unknown code's -1
 * into 0, Danish.
 */
namespace LateCraft.Core;

/// <summary>Sprog (DA/EN/DE).</summary>
public static class L
{
    public static int I;
    public static readonly string[] Codes = { "da", "en", "de" }, Names = { "Dansk", "English", "Deutsch" };
    public static string T(string da, string en, string de) => I == 1 ? en : I == 2 ? de : da;
    public static void Set(string code) => I = Math.Max(0, Array.IndexOf(Codes, code));
}
