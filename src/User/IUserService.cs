/*
 * Declares looking up a user as a DTO by integer id, possibly null.
 */
namespace Framework.Core.User
{
    public interface IUserService
    {
        Task<UserDTO?> GetUserAsync(int nId);
    }
}
