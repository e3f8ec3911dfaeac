/*
 * Declares project service contracts. The base exposes the current project and gets a project id
 * for authorization from a URL and a cookie value. The generic service adds create, edit, delete,
 * selection and lookups, either for all projects or for one user.
 */
using Framework.Core.Acc;
using System.Threading.Tasks;

namespace Framework.Core.Proj;

#region Interfaces
public interface IProjectServiceBase{
  ProjectDTO? CurrentProj      { get; }

  int OnGetProjForAuth(string sUrl, string sCookieProj);
}

public interface IProjectService<TDTO> : IProjectServiceBase where TDTO: ProjectDTO, new(){
  event System.Action<TDTO>? OnChanged;
  TDTO? Current{ get; }

  Task SetCurrentAsync(int nId);
  Task<TDTO> CreateAsync(TDTO req);
  Task EditAsync(TDTO req);
  Task DeleteAsync(int nId, bool bUpdtCurrent = true);
  Task<TDTO?>      GetProjectAsync(int nId);
  Task<TDTO[]>     GetProjectsAsync(UserDTO user);
  Task<TDTO[]>     GetProjectsAsync();
}
#endregion
