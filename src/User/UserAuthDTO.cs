/*
 * Holds a user name and password, both null by default.
 */
using System.ComponentModel.DataAnnotations;

namespace Framework.Core.User
{
    public class UserAuthDTO
    {
        public string? Name { get; set; } = null;
        public string? Password { get; set; } = null;
    }
}
