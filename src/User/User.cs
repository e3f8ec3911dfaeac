/*
 * Database entity for a user, with creation and update times defaulting to the current UTC time
 * and Password holding the hash from UserService.EncryptPassword.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;

using Microsoft.EntityFrameworkCore;

namespace Framework.Core.User
{
    [DebuggerDisplay("{GetType().Name,nq}: {Id}, {Name}")]
    public class User
    {
        public int Id { get; set; }
        public string? Name { get; set; } = null;
        public string? PictureUrl { get; set; } = null;
        public DateTime CreatedTime { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedTime { get; set; } = DateTime.UtcNow;
        public string? Password { get; set; } = null;
        public string? Permissions { get; set; } = null;

        /// <summary>
        /// Copies every field except Password, so a DTO built from an entity never carries the
        /// hash.
        /// </summary>
        public static explicit operator UserDTO(User rhs) => new UserDTO()
        {
            Id = rhs.Id,
            Name = rhs.Name,
            CreatedTime = rhs.CreatedTime,
            UpdatedTime = rhs.UpdatedTime,
            PictureUrl = rhs.PictureUrl,
            Permissions = rhs.Permissions
        };
    }
}
