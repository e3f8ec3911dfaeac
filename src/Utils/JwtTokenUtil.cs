using System.Security.Claims;

namespace Framework.Utils;

public static class JwtTokenUtil
{
    /// <summary>
    /// A claim type matches by its full URI or by its short name, the part after the last '/',
    /// e.g. ClaimTypes.Role matches "role".
    /// </summary>
    public static bool MatchClaim(this Claim claim, string sType)
        => claim.Type == sType || ShortName(claim.Type) == ShortName(sType);

    private static string ShortName(string sType) => sType[(sType.LastIndexOf('/') + 1)..];
}
