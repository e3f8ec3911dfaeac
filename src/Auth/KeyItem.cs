/*
 * In-memory records used by KeyFactory for signing key pairs and refresh tokens; refresh items
 * chain through ReplacedBy and PreviousKey.
 */
using System.Security.Claims;

namespace Framework.Core.Auth;

internal class KeyItem
{
    public string Id { get; set; } = null!;

    /// <summary>
    /// Null means the key never expires.
    /// </summary>
    public DateTime? ExpTime { get; set; }

    public byte[] PrivateKey { get; set; } = null!;
    public byte[]? PublicKey { get; set; } = null!;
}

internal class RefreshKeyItem
{
    public string Token { get; set; } = null!;

    public string? Issuer { get; set; }
    public float TokenExpHour { get; set; }
    public List<Claim>? Claims { get; set; }

    public DateTime CreatedTime { get; set; }
    public DateTime ExpTime { get; set; }
    public RefreshKeyItem? ReplacedBy { get; set; }
    public RefreshKeyItem? PreviousKey { get; set; }
    public string CreatedByIP { get; set; } = null!;

    public bool IsExpired => DateTime.UtcNow > ExpTime;
    public bool IsRevoked => ReplacedBy != null;
    public bool IsActive => !IsRevoked && !IsExpired;

    /// <summary>
    /// Active items are never disposed; an inactive one goes once CreatedTime plus nTTLDays has
    /// passed, e.g. TTL 7 and created 8 days ago.
    /// </summary>
    public bool CanDispose(int nTTLDays)
    {
        if (IsActive)
            return false;

        return CreatedTime.AddDays(nTTLDays) < DateTime.UtcNow;
    }
}
