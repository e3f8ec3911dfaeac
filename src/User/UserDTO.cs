/*
 * Carries user data between the entity, JWT claims and callers. GetClaims turns a DTO into claims
 * for a new token, and Create rebuilds a DTO from a validated token's claims; id, name, picture
 * URL and roles survive that round trip, while times and password do not. Permissions is a
 * comma-separated role list: GetClaims splits it into role claims and Create joins them back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Security.Claims;
using Framework.Core.Utils;

namespace Framework.Core.User
{
    [DebuggerDisplay("{GetType().Name,nq}: {Id}, {Name}")]
    public class UserDTO
    {
        public string? Name { get; set; } = null;
        public int Id { get; set; }
        public string? PictureUrl { get; set; }
        public DateTime CreatedTime { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedTime { get; set; } = DateTime.UtcNow;
        public string? Password { get; set; }
        public string? Permissions { get; set; }

        public static explicit operator User(UserDTO rhs) => new User()
        {
            Id = rhs.Id,
            Name = rhs.Name,
            CreatedTime = rhs.CreatedTime,
            UpdatedTime = rhs.UpdatedTime,
            PictureUrl = rhs.PictureUrl,
            Password = rhs.Password,
            Permissions = rhs.Permissions
        };

        /// <summary>
        /// Ignores times and password, so UpdtCurrent does not count a change to only those as a
        /// change.
        /// </summary>
        public static bool IsEqualWeak(UserDTO lhs, UserDTO rhs)
        {
            if (lhs is null && rhs is null) return true;
            if (lhs is null || rhs is null) return false;

            return ((lhs.Id == rhs.Id) &&
                (lhs.Name == rhs.Name) &&
                (lhs.PictureUrl == rhs.PictureUrl) &&
                (lhs.Permissions == rhs.Permissions));
        }

        /// <summary>
        /// Returns null without an integer NameIdentifier claim. Example: role claims "admin" and
        /// "edit" give Permissions "admin,edit"; no role claims give an empty string, not null.
        /// </summary>
        public static UserDTO? Create(IEnumerable<Claim> claims)
        {
            var sUsrId = claims.FirstOrDefault(x => x.Type == ClaimTypes.NameIdentifier)?.Value;
            if (sUsrId is null || !int.TryParse(sUsrId, out var nId))
                return null;

            var usr = new UserDTO()
            {
                Id = nId,
                Name = claims.FirstOrDefault(x => x.Type == ClaimTypes.Name)?.Value,
                Permissions = string.Join(",", claims.Where(x => x.Type == ClaimTypes.Role).Select(x=>x.Value)),
                PictureUrl = claims.FirstOrDefault(x => x.Type == "picurl")?.Value,
            };

            return usr;
        }

        public IEnumerable<Claim> GetClaims(IHttpUrlResolverService httpUrl)
        {
            // A Claim cannot take a null value, so Name must be set; times are stored as tick
            // counts.
            var lClaims = new List<Claim>()
            {
                new Claim(ClaimTypes.NameIdentifier, Id.ToString()),
                new Claim(ClaimTypes.Name, Name!),
                new Claim("createdtime", CreatedTime.Ticks.ToString()),
                new Claim("updatedtime", UpdatedTime.Ticks.ToString())
            };

            if (!string.IsNullOrEmpty(PictureUrl))
            {
                var sUrl = httpUrl.GetFullUrl(PictureUrl);
                lClaims.Add(new Claim("picurl", sUrl));
            }

            // A user without a password gets an Anonymous claim with an empty value.
            if (string.IsNullOrEmpty(Password))
                lClaims.Add(new Claim(ClaimTypes.Anonymous, string.Empty));

            if (Permissions is not null)
            {
                // Example: " admin, ,edit" yields role claims "admin" and "edit".
                lClaims.AddRange(Permissions.Split(',',
                    StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => new Claim(ClaimTypes.Role, x)));
            }

            return lClaims;
        }
    }
}
