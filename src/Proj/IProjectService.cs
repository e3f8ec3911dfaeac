namespace Framework.Core.Proj;

public interface IProjectServiceBase
{
    ProjectDTO? CurrentProj { get; }
}

public interface IProjectService<T> : IProjectServiceBase
{
    event Action<T>? OnChanged;

    T? Current { get; }
    Task<T> CreateAsync(T req);
    Task DeleteAsync(int nId, bool bUpdtCurrent = true);
    Task EditAsync(T req);
    Task<T[]> GetProjectsAsync();
    Task<T[]> GetProjectsAsync(Acc.UserDTO user);
    Task<T> GetProjectAsync(int nId);
    Task SetCurrentAsync(int nId);

    //INTERN
    int OnGetProjForAuth(string sUrl, string sCookieProj);
}
