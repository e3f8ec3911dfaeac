/*
 * Client-side user data that converts to and from JWT claims. GetClaims builds the claim set used
 * for a token, and Create reads a claim set back into a DTO. IsEqualWeak compares only fields that
 * survive that round trip. Subclasses extend both directions by overriding OnCreate and GetClaims.
 */
using Framework.Core.Utils;
using System.Diagnostics;
using System.Security.Claims;

namespace Framework.Core.Acc;

[DebuggerDisplay("{GetType().Name,nq}: {Id}, {Name}")]
public class UserDTO {
    public int Id { get; set; }
    public string? Name { get; set; } = null;
    public DateTime CreatedTime { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedTime { get; set; } = DateTime.UtcNow;
    public string? PictureUrl { get; set; }
    public string? Password { get; set; }
    public string? Permissions { get; set; }
    public string? Email { get; set; }

    public static bool IsEqualWeak(UserDTO? lhs, UserDTO? rhs) {
        if (lhs == null && rhs == null) return true;
        else if (lhs == null || rhs == null) return false;
        else return lhs.IsEqualWeak(rhs);
    }
    /// <summary>
    /// CreatedTime, UpdatedTime and Password are not compared, and Create does not restore them
    /// from claims either.
    /// </summary>
    protected virtual bool IsEqualWeak(UserDTO rhs) {
        return Id == rhs.Id &&
            Name == rhs.Name &&
            PictureUrl == rhs.PictureUrl &&
            Permissions == rhs.Permissions &&
            Email == rhs.Email;
    }

    public static T? Create<T>(IEnumerable<Claim> claims) where T : UserDTO, new() {
        var sId = claims.FirstOrDefault(x => x.Type == ClaimTypes.NameIdentifier)?.Value;
        // A missing or non-numeric identifier claim yields null instead of a user; for example,
        // "abc" fails TryParse.
        if (sId == null || !int.TryParse(sId, out var iId)) return default;
        var c = new T {
            Id = iId,
            Name = claims.FirstOrDefault(x => x.Type == ClaimTypes.Name)?.Value,
            Permissions = string.Join(",", claims.Where(x => x.Type == ClaimTypes.Role).Select(x => x.Value)),
            Email = claims.FirstOrDefault(x => x.Type == ClaimTypes.Email)?.Value,
            PictureUrl = claims.FirstOrDefault(x => x.Type == "picurl")?.Value
        };
        // Runs after the base fields are set, so subclasses can read extra claims into their own
        // fields.
        c.OnCreate(claims);
        return c;
    }
    protected virtual void OnCreate(IEnumerable<Claim> claims) {
    }

    public virtual IEnumerable<Claim> GetClaims(IHttpUrlResolverService httpUrl) {
        var lst = new List<Claim> {
            new (ClaimTypes.NameIdentifier, Id.ToString()),
            new (ClaimTypes.Name, Name!),
            new ("createdtime", CreatedTime.Ticks.ToString()),
            new ("updatedtime", UpdatedTime.Ticks.ToString())
        };
        if (!string.IsNullOrEmpty(PictureUrl)) {
            // The stored picture path goes through the resolver's GetFullUrl before it is put in
            // the claim.
            var sPictureUrl = httpUrl.GetFullUrl(PictureUrl, true, true);
            lst.Add(new("picurl", sPictureUrl));
        }
        // A user without a password gets an Anonymous claim with an empty value.
        if (string.IsNullOrEmpty(Password))
            lst.Add(new(ClaimTypes.Anonymous, string.Empty));
        if (Permissions != null) {
            // Entries are trimmed and blanks are dropped, so " admin, ,edit" yields two Role
            // claims.
            lst.AddRange(Permissions.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => new Claim(ClaimTypes.Role, x)));
        }
        if (Email != null)
            lst.Add(new(ClaimTypes.Email, Email));
        return lst;
    }
}
