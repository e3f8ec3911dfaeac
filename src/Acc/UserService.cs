/*
 * Manages the signed-in user of a session. It looks up, registers, edits and deletes user rows
 * through short-lived database contexts, and keeps the current user DTO, the auth state provider
 * and the "PT"/"RT" browser cookies in step. Login, registration, editing the current user and
 * token refresh each end in UserChangedAsync, which runs the subclass hook, replaces the current
 * user, tells the auth provider and raises both change events. Subclasses customise the service
 * through the virtual On* hooks. The OnGetUser filter is applied to every row lookup except the
 * duplicate-name check in registration.
 */
using Framework.Core.Auth;
using Framework.Core.Controller;
using Framework.Core.DB;
using Framework.Core.Logger;
using Framework.Core.Utils;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using static Framework.Core.Logger.LogUtil;

namespace Framework.Core.Acc;
public class UserService<T, TDTO> : IUserService<T, TDTO>, IUserServiceBase where T : User, new() where TDTO : UserDTO, new()
{
	/// <summary>
	/// Configuration key for the token lifetime factor. The constructor parses it as a float, and
	/// cookie lifetimes use it multiplied by 60.
	/// </summary>
	public const string JwtExpTimeId = "jwt:expire";

	protected const string FileContainer = "usr";

	/// <summary>
	/// Cast from the injected AuthenticationStateProvider, so construction throws
	/// InvalidCastException unless the registered provider is an AuthStateProvider&lt;TDTO&gt;.
	/// </summary>
	protected readonly AuthStateProvider<TDTO> _auth;
	protected readonly IDbRepository<DynamicDbContext> _dbRepo;
	protected readonly IFileStorageService _fileStorage;
	protected readonly IHttpUrlResolverService _httpUrl;
	protected readonly IKeyFactory _keyFactory;
	protected readonly IBrowserCookie _browserCookie;
	protected readonly IHttpContextAccessor _httpCtx;
	protected readonly IServiceProvider _sp;

	/// <summary>
	/// Written only by UserChangedAsync, so the events, the auth provider and Current always see
	/// the same user.
	/// </summary>
	protected TDTO? _current;
	public event Action<UserDTO>? OnUserChanged;
	public event Action<TDTO?>? OnChanged;
	public TDTO? Current => _current;
	public UserDTO? CurrentUser => Current;

	protected readonly float _fwtExpTime = 1f;
	protected readonly string? _sIssuer;

	public UserService(
		Microsoft.Extensions.Configuration.IConfiguration config,
		AuthenticationStateProvider auth,
		IDbRepository<DynamicDbContext> dbRepo,
		IFileStorageService fileStorage,
		IHttpUrlResolverService httpUrl,
		IKeyFactory keyFactory,
		IBrowserCookie browserCookie,
		IHttpContextAccessor httpCtx,
		IServiceProvider sp)
	{
		_auth = (AuthStateProvider<TDTO>)auth;
		_dbRepo = dbRepo;
		_fileStorage = fileStorage;
		_httpUrl = httpUrl;
		_keyFactory = keyFactory;
		_browserCookie = browserCookie;
		_httpCtx = httpCtx;
		_sp = sp;

		_sIssuer = config["jwt:issuer"];
		// TryParse writes 0 to the field when it fails, so the value is reset to 1. A value of "2"
		// gives 2, and "abc" or a missing key gives 1.
		if (!float.TryParse(config[JwtExpTimeId], out _fwtExpTime))
			_fwtExpTime = 1;
	}

	/// <summary>
	/// The hook runs first so it can compare the new user with the previous _current before that is
	/// overwritten. The auth provider is updated before the events fire, so handlers see a
	/// consistent login state.
	/// </summary>
	protected async Task UserChangedAsync(TDTO? usr)
	{
		await OnUserChangedAsync(usr, _current);
		_current = usr;
		await _auth.OnLoginChange(usr);

		OnUserChanged?.Invoke(_current);
		OnChanged?.Invoke(_current);
	}

	/// <summary>
	/// Signs in with the given credentials only when the auth provider has no user. If a user is
	/// then known, it is reloaded from the database. Otherwise a stored token leads to a refresh
	/// attempt. Nothing happens when a current user is already set.
	/// </summary>
	public virtual async Task InitializeAsync(string sUser, string sPsw)
	{
		var sReqIP = _httpCtx.HttpContext?.GetRemoteIPAddress() ?? string.Empty;
		WriteInfo($"[User] Initialize {sUser} - IP: {sReqIP}");
		var usr = await _auth.GetUser();
		if (usr == null && (!string.IsNullOrEmpty(sUser) && !string.IsNullOrEmpty(sPsw)))
		{
			await LoginAsync(sUser, sPsw);
			usr = await _auth.GetUser();
		}

		if (_current == null)
		{
			if (usr != null)
			{
				usr = await GetUserAsync(usr.Id);
				await UserChangedAsync(usr);
			}
			else if (await _auth.GetToken(false) != null)
			{
				// Refresh failures are swallowed, so initialisation never fails because of a stale
				// or invalid token. The session simply stays signed out.
				try
				{
					await RefreshTokenAsync();
				}
				catch { }
			}
		}
	}

	/// <summary>
	/// Reloads the current user and publishes it only when IsEqualWeak reports a difference. If the
	/// row is gone, the reload yields null and the session is signed out without new tokens.
	/// </summary>
	public virtual async Task UpdtCurrent()
	{
		if (_current == null)
			return;

		var usr = await GetUserAsync(_current.Id);
		var bChanged = !UserDTO.IsEqualWeak(usr, _current);
		if (bChanged)
		{
			if (usr != null)
				await SetTokenAsync(usr);
			await UserChangedAsync(usr);
		}
	}

	/// <summary>
	/// An empty password is accepted only when the stored password is also empty. A non-empty
	/// password must match the stored value after UserEx.EncryptPassword. Every failure logs a
	/// warning and throws a RestException naming the field.
	/// </summary>
	public virtual async Task LoginAsync(string sName, string sPassword)
	{
		var sReqIP = _httpCtx.HttpContext?.GetRemoteIPAddress() ?? string.Empty;
		if (string.IsNullOrEmpty(sName))
		{
			WriteWarn($"[User] Login: {sName} - IP: {sReqIP} - No user name specified");
			throw new RestException("Name", "No user name specified");
		}

		T? usr;
		using (var ctx = await _dbRepo.GetCtx())
		{
			await SimulatedLatency.Wait();
			var qry = ctx.DB.GetTbl<T>()
				.Where(x => x.Name == sName);
			qry = OnGetUser(qry);
			usr = await qry.FirstOrDefaultAsync();
			if (usr == null)
			{
				WriteWarn($"[User] Login: {sName} - IP: {sReqIP} - User not found");
				throw new RestException("Name", $"User {sName} not found");
			}

			if (string.IsNullOrEmpty(sPassword))
			{
				if (!string.IsNullOrEmpty(usr.Password))
				{
					WriteWarn($"[User] Login: {sName} - IP: {sReqIP} - Invalid password");
					throw new RestException("Password", "Invalid password");
				}
			}
			else
			{
				if (string.IsNullOrEmpty(usr.Password))
				{
					WriteWarn($"[User] Login: {sName} - IP: {sReqIP} - Invalid password");
					throw new RestException("Password", "Invalid password");
				}

				var sPassEncode = UserEx.EncryptPassword(sPassword);
				if (!string.Equals(usr.Password, sPassEncode))
				{
					WriteWarn($"[User] Login: {sName} - IP: {sReqIP} - Invalid password");
					throw new RestException("Password", "Invalid password");
				}
			}

			WriteInfo($"[User] Login: {sName} - IP: {sReqIP}");
			// Each successful login stamps UpdatedTime and saves it before tokens are issued.
			usr.UpdatedTime = DateTime.UtcNow;
			ctx.DB.Update(usr);

			await ctx.DB.SaveChangesAsync();
		}

		var conv = new DTOConverter();
		// The null-forgiving operator holds because usr was checked for null above.
		var dto = conv.Convert<TDTO>(usr)!;
		await SetTokenAsync(dto);
		await UserChangedAsync(dto);
	}

	public virtual Task LogoutAsync()
		=> UserChangedAsync(default);

	/// <summary>
	/// When bActivate is false, the user is created and returned without tokens and without
	/// changing the current user.
	/// </summary>
	public virtual async Task<TDTO?> RegisterAsync(string sName, string sPassword, bool bActivate = true)
	{
		var sReqIP = _httpCtx.HttpContext?.GetRemoteIPAddress() ?? string.Empty;
		WriteInfo($"[User] Register: {sName} - IP: {sReqIP}");
		if (string.IsNullOrEmpty(sName))
			throw new RestException("Name", "No usr name specified");
		T? user;
		using (var ctx = await _dbRepo.GetCtx())
		{
			await SimulatedLatency.Wait();
			user = await ctx.DB.GetTbl<T>().FirstOrDefaultAsync(x => x.Name == sName);
		}
		// This duplicate check skips OnGetUser, so a row hidden by that filter still blocks the
		// name.
		if (user != null)
			throw new RestException("Name", $"User {sName} already registered");

		user = new T()
		{
			Name = sName,
			Password = UserEx.EncryptPassword(sPassword),
			CreatedTime = DateTime.UtcNow,
			UpdatedTime = DateTime.UtcNow,
		};

		using (var ctx = await _dbRepo.GetCtx())
		{
			await OnCreateAsync(user, ctx.DB);
			ctx.DB.Add(user);
			await ctx.DB.SaveChangesAsync();
		}

		var conv = new DTOConverter();
		var dto = conv.Convert<TDTO>(user)!;
		if (bActivate)
		{
			await SetTokenAsync(dto);
			await UserChangedAsync(dto);
		}
		return dto;
	}

	/// <summary>
	/// An unknown id is a silent no-op. OnDeleteAsync runs in the same context before the removal
	/// is saved. The session is signed out only when the deleted row is the current user and
	/// bUpdtCurrent is true.
	/// </summary>
	public virtual async Task DeleteAsync(int nId, bool bUpdtCurrent = true)
	{
		T? usr;
		using (var ctx = await _dbRepo.GetCtx())
		{
			await SimulatedLatency.Wait();
			var qry = ctx.DB.GetTbl<T>()
				.Where(x => x.Id == nId);
			qry = OnGetUser(qry);
			usr = await qry.FirstOrDefaultAsync();
			if (usr == null)
				return;

			WriteInfo($"[User] Delete: {usr.Name} by {CurrentUser?.Name}");
			await OnDeleteAsync(usr, ctx.DB);
			ctx.DB.Remove(usr);
			await ctx.DB.SaveChangesAsync();
		}

		if (bUpdtCurrent && Current != null && Current.Id == nId)
			await UserChangedAsync(default);
	}

	public virtual async Task EditAsync(TDTO req)
	{
		WriteInfo($"[User] Edit: {req.Name}");
		if (string.IsNullOrEmpty(req.Name))
			throw new RestException("Name", "Name must be set");

		T? usr;
		using (var ctx = await _dbRepo.GetCtx())
		{
			var qry = ctx.DB.GetTbl<T>()
				.Where(x => x.Id == req.Id);
			qry = OnGetUser(qry);
			usr = await qry.FirstOrDefaultAsync();
		}
		if (usr == null)
			throw new RestException("Name", $"User not found");

		// A PictureUrl that ImageUtil can turn into a stream is a new upload. Any other value is
		// mapped to a local path so it compares equal to the stored path when unchanged.
		var streamImg = ImageUtil.GetStream(req.PictureUrl);
		if (streamImg == null)
			req.PictureUrl = _httpUrl.GetLocalPath(req.PictureUrl);
		if (!string.Equals(usr.PictureUrl, req.PictureUrl))
		{
			if (string.IsNullOrEmpty(req.PictureUrl))
			{
				if (!string.IsNullOrEmpty(usr.PictureUrl))
					await _fileStorage.DeleteFile(usr.PictureUrl, FileContainer, true);
			}
			else
			{
				// The first picture is saved as a new jpg file. Later pictures replace the stored
				// file through EditFileAsync.
				if (string.IsNullOrEmpty(usr.PictureUrl))
					req.PictureUrl = await _fileStorage.SaveNewFileAsync(streamImg!, "jpg", FileContainer, true);
				else
					req.PictureUrl = await _fileStorage.EditFileAsync(streamImg!, usr.PictureUrl, FileContainer, true);
			}
		}

		// The row is read again in a fresh context because the first one was disposed before the
		// file operations.
		using (var ctx = await _dbRepo.GetCtx())
		{
			await SimulatedLatency.Wait();
			var qry = ctx.DB.GetTbl<T>()
				.Where(x => x.Id == req.Id);
			qry = OnGetUser(qry);
			usr = await qry.FirstOrDefaultAsync();
			if (usr == null)
				throw new RestException("Name", $"User not found");

			var bChanged = false;
			if (usr.Name != req.Name)
			{
				bChanged = true;
				usr.Name = req.Name;
			}

			// a request without a password keeps the stored one
			var sPassEncode = UserEx.EncryptPassword(req.Password);
			if (sPassEncode != null && !string.Equals(usr.Password, sPassEncode))
			{
				bChanged = true;
				usr.Password = sPassEncode;
			}

			if (!string.Equals(usr.Email, req.Email))
			{
				bChanged = true;
				usr.Email = req.Email;
			}

			if (!string.Equals(usr.PictureUrl, req.PictureUrl))
			{
				bChanged = true;
				usr.PictureUrl = req.PictureUrl;
			}

			// The hook's result alone can force a save, for example for role changes, even when no
			// field on the row differed.
			var bRolesChanged = await OnEditAsync(usr, req, ctx.DB);

			if (bChanged || bRolesChanged)
			{
				usr.UpdatedTime = DateTime.UtcNow;
				ctx.DB.Update(usr);
				await ctx.DB.SaveChangesAsync();
			}
		}

		// Editing the current user reissues tokens so the cookies carry the edited claims.
		if (Current != null && usr.Id == Current.Id)
		{
			var conv = new DTOConverter();
			var dto = conv.Convert<TDTO>(usr)!;
			await SetTokenAsync(dto);
			await UserChangedAsync(dto);
		}
	}

	public async Task<T?> GetUserModelAsync(int nId)
	{
		using var ctx = await _dbRepo.GetCtx();
		await SimulatedLatency.Wait();
		var qry = ctx.DB.GetTbl<T>()
			.Where(x => x.Id == nId);
		qry = OnGetUser(qry);
		return await qry.FirstOrDefaultAsync();
	}

	public async Task<User?> GetUserBaseModelAsync(int nId)
		=> await GetUserModelAsync(nId);

	public async Task<TDTO?> GetUserAsync(int nId)
	{
		var usr = await GetUserModelAsync(nId);
		var conv = new DTOConverter();
		return conv.Convert<TDTO>(usr);
	}

	/// <summary>
	/// All rows the OnGetUser filter allows are loaded first, then converted to DTOs in memory.
	/// </summary>
	public async Task<TDTO[]> GetUsersAsync()
	{
		using var ctx = await _dbRepo.GetCtx();
		await SimulatedLatency.Wait();
		var conv = new DTOConverter();
		var qry = ctx.DB.GetTbl<T>()
			.AsQueryable();
		qry = OnGetUser(qry);
		var retVal = await qry
			.ToArrayAsync();
		return retVal
			.Select(x => conv.Convert<TDTO>(x)!)
			.ToArray();
	}

	/// <summary>
	/// Returns false without refreshing when an access token exists but the second item of the
	/// validator's result is false. Otherwise it exchanges the refresh token together with the
	/// caller IP, rewrites the cookies, reloads the user and publishes it, even when that user is
	/// null.
	/// </summary>
	public async Task<bool> RefreshTokenAsync()
	{
		var sReqIP = _httpCtx.HttpContext?.GetRemoteIPAddress() ?? string.Empty;
		var sToken = await _auth.GetToken(true);
		if (sToken != null)
		{
			// The validator is resolved in its own scope, which is disposed when the method
			// returns.
			using var validator = _sp.GetScopeService<IJwtTokenValidator>();
			var res = await validator.Service.ValidateToken(sToken);
			if (!res.Item2)
			{
				WriteInfo($"[User] Refresh Token - IP: {sReqIP} - Expired");
				return false;
			}
		}

		var sRefresh = await _auth.GetToken(false);
		var tokens = await _keyFactory.RefreshTokenAsync(sRefresh, sReqIP);
		if (tokens.sToken == null)
			return false;
		await _browserCookie.SetValueAsync("PT", tokens.sToken, 60D * _fwtExpTime);
		// The "RT" cookie is rewritten only when a refresh token was read at the start of this
		// method.
		if (sRefresh != null)
			await _browserCookie.SetValueAsync("RT", tokens.sRefreshToken, 60D * 24 * _keyFactory.RefreshTTLDays);

		var acc = await _auth.GetUser();
		if (acc != null)
			acc = await GetUserAsync(acc.Id);
		WriteInfo($"[User] Refresh Token {acc?.Name} - IP: {sReqIP}");
		await UserChangedAsync(acc);
		return acc != null;
	}

	/// <summary>
	/// Does nothing when the user has no claims. It throws ArgumentNullException when "jwt:issuer"
	/// is not configured. With a lifetime factor of 2, the "PT" cookie gets 120; the "RT" cookie
	/// gets 1440 per refresh TTL day.
	/// </summary>
	protected async Task SetTokenAsync(TDTO user)
	{
		var claims = user?.GetClaims(_httpUrl).ToList();
		if (user == null || claims == null)
			return;

		var sReqIP = _httpCtx.HttpContext?.GetRemoteIPAddress() ?? string.Empty;
		ArgumentNullException.ThrowIfNull(_sIssuer, nameof(_sIssuer));
		var sToken = await _keyFactory.BuildTokenAsync(_sIssuer, claims, _fwtExpTime);
		var sRefresh = await _keyFactory.BuildRefreshTokenAsync(_sIssuer, claims, sReqIP, _fwtExpTime);

		await _browserCookie.SetValueAsync("PT", sToken, 60D * _fwtExpTime);
		if (sRefresh != null)
			await _browserCookie.SetValueAsync("RT", sRefresh, 60D * 24 * _keyFactory.RefreshTTLDays);
	}

	protected virtual Task OnUserChangedAsync(TDTO? newUsr, TDTO? oldUsr)
		=> Task.CompletedTask;

	protected virtual Task OnCreateAsync(T usr, DynamicDbContext db)
		=> Task.CompletedTask;

	protected virtual Task OnDeleteAsync(T usr, DynamicDbContext db)
		=> Task.CompletedTask;

	protected virtual Task<bool> OnEditAsync(T usr, TDTO req, DynamicDbContext db)
		=> Task.FromResult(false);

	/// <summary>
	/// Filter applied to user queries, for example to add includes or restrict rows. It must return
	/// a query over the same table.
	/// </summary>
	protected virtual IQueryable<T> OnGetUser(IQueryable<T> qry)
		=> qry;
}
