/*
 * Declares account service contracts. The base exposes the current user as a UserDTO with a change
 * event. The generic service is typed by a user model and its DTO, and adds login, logout,
 * registration, editing, deletion and lookups by id.
 */
#region using

using System.Threading.Tasks;

#endregion

namespace Framework.Core.Acc;

public interface IUserServiceBase{
  event System.Action<UserDTO>? OnUserChanged;
  UserDTO?                      CurrentUser { get; }

  Task UpdtCurrent();

  Task<User?> GetUserBaseModelAsync(int nId);
}

public interface IUserService<T, TDTO> : IUserServiceBase
  where T : User, new()
  where TDTO : UserDTO, new(){

  event System.Action<TDTO>? OnChanged;
  TDTO?                      Current { get; }

  Task InitializeAsync(string sUser, string sPsw);

  Task LoginAsync(string sName, string sPassword);
  Task LogoutAsync();

  Task<TDTO> RegisterAsync(string sName, string sPassword, bool bActivate = true);
  Task DeleteAsync(int nId, bool bUpdtCurrent = true);
  Task EditAsync(TDTO req);

  Task<T?>     GetUserModelAsync(int nId);
  Task<TDTO?>  GetUserAsync(int nId);
  Task<TDTO[]> GetUsersAsync();
}
