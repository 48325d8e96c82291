/*
 * Turns roles into display tags and text into roles; Parse trims and ignores case, and anything
 * unknown maps to Member.
 */
namespace LateCraft.Core;

public static class Roles
{
    public static string Tag(Role r) => r switch { Role.Owner => "OWNER", Role.Admin => "ADMIN", Role.Moderator => "MOD", Role.Staff => "STAFF", _ => "MEMBER" };
    public static Role Parse(string s) => s.Trim().ToLowerInvariant() switch { "admin" => Role.Admin, "moderator" or "mod" => Role.Moderator, "staff" => Role.Staff, "owner" => Role.Owner, _ => Role.Member };
}
