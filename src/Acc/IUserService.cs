/*
 * Contract for a user account service that exposes the current user and an OnChanged event
 * carrying it, along with login, logout, registration, editing and lookups of users by id or all
 * at once.
 */
using System;
using System.Threading.Tasks;

namespace Framework.Core.Acc;

public interface IUserService {
    event Action<UserDTO?>? OnChanged;

    public UserDTO? Current { get; }

    public Task InitializeAsync(string? sUser, string? sPsw);

    public Task UpdtCurrent();

    public Task LoginAsync(string? sName, string? sPassword);

    public Task LogoutAsync();

    public Task RegisterAsync(string sName, string sPassword);

    public Task EditAsync(UserDTO req);

    public Task<User?> GetUserModelAsync(int nId);

    public Task<UserDTO?> GetUserAsync(int nId);

    public Task<UserDTO?[]> GetUsersAsync();
}
