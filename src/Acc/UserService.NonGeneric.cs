/*
 * Manages the signed-in user and the User table. Login, registration and edits go through locked
 * database contexts, compare hashed passwords and, on success, write a JWT access token and a
 * refresh token into the "PT" and "RT" cookies. Every change of the current user passes through
 * UserChangedAsync, which sets Current, makes AuthStateProvider reload or clear its token caches,
 * and then raises OnChanged. The cookies are written before that call, so the provider reads the
 * new tokens. InitializeAsync restores a session from the token cookie, from supplied credentials,
 * or by refreshing an expired token.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Framework.Core.Controller;
using Framework.Core.DB;
using Framework.Core.Logger;
using Framework.Core.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Framework.Core.Auth;
using System.Security.Claims;
using System;

namespace Framework.Core.Acc;

///<Summary>
/// The DAO of the backend service.
///<Summary>
public class UserService : IUserService {
    public const string JwtExpTimeId = "jwt:expire";
    private const string FileContainer = "usr";
    readonly AuthStateProvider _auth;
    readonly IDbRepository<DynamicDbContext> _dbRepo;
    readonly IFileStorageService _fileStorage;
    readonly IHttpUrlResolverService _httpUrl;
    readonly IKeyFactory _keyFactory;
    readonly IBrowserCookie _browserCookie;
    readonly IHttpContextAccessor _httpCtx;
    readonly IServiceProvider _sp;

    public event Action<UserDTO?>? OnChanged;

    /// <summary>
    /// Only UserChangedAsync assigns this field.
    /// </summary>
    private UserDTO? _current = null;
    public UserDTO? Current { get => _current; }

    readonly float _fwtExpTime = 1f;
    readonly string _sIssuer;

    public UserService(
            IConfiguration config,
            AuthenticationStateProvider auth,
            IDbRepository<DynamicDbContext> dbRepo,
            IFileStorageService fileStorage,
            IHttpUrlResolverService httpUrl,
            IKeyFactory keyFactory,
            IBrowserCookie browserCookie,
            IHttpContextAccessor httpCtx,
            IServiceProvider sp) {
        // The cast requires the registered AuthenticationStateProvider to be an AuthStateProvider;
        // any other type throws InvalidCastException here.
        _auth = (AuthStateProvider)auth;
        _dbRepo = dbRepo;
        _fileStorage = fileStorage;
        _httpUrl = httpUrl;
        _keyFactory = keyFactory;
        _browserCookie = browserCookie;
        _httpCtx = httpCtx;
        _sp = sp;
        _sIssuer = config["jwt:issuer"];
        // TryParse writes 0 to the field when it fails, so a missing or unparsable "jwt:expire"
        // value is reset to 1 here.
        if (!float.TryParse(config[JwtExpTimeId], out _fwtExpTime))
            _fwtExpTime = 1;
    }

    /// <summary>
    /// Order matters: Current is set first, then the provider reloads or clears its tokens, so
    /// OnChanged handlers see both already updated.
    /// </summary>
    private async Task UserChangedAsync(UserDTO? usr) {
        _current = usr;
        await _auth.OnLoginChange(usr);
        OnChanged?.Invoke(_current);
    }

    /// <summary>
    /// Tries, in order, the principal behind the current "PT" token, then a login with the given
    /// credentials when both are non-empty, and finally a token refresh when only a refresh token
    /// exists. A failed login throws out of this method.
    /// </summary>
    public async Task InitializeAsync(string? sUser, string? sPsw) {
        LogUtil.WriteInfo("[User] Initialize");
        var usr = await _auth.GetUser();
        if (usr == null) {
            if (!string.IsNullOrEmpty(sUser) && !string.IsNullOrEmpty(sPsw)) {
                // A successful login already sets Current, so the block below is skipped
                // afterward.
                await LoginAsync(sUser, sPsw);
                usr = await _auth.GetUser();
            }
        }
        // Runs only while no user is current, so repeated calls reload nothing. A user found
        // through the token is reloaded from the database, so Current holds stored data rather
        // than token claims.
        if (_current == null) {
            if (usr != null) {
                usr = await GetUserAsync(usr.Id);
                await UserChangedAsync(usr);
            } else if ((await _auth.GetToken(false)) != null) {
                try {
                    await RefreshTokenAsync();
                } catch { }
            }
        }
    }

    public async Task UpdtCurrent() {
        if (Current == null)
            return;
        var usr = await GetUserAsync(Current.Id);
        // Tokens are reissued and listeners notified only when UserDTO.IsEqualWeak reports a
        // difference. A user missing from the database gives null here, so no token is built and
        // UserChangedAsync(null) clears the login.
        bool bChanged = !UserDTO.IsEqualWeak(usr, Current);
        if (bChanged) {
            if (usr != null)
                await SetTokenAsync(usr);
            await UserChangedAsync(usr);
        }
    }

    /// <summary>
    /// Looks the user up by exact name, checks the password, stamps UpdatedTime, then issues tokens
    /// and makes the user current. Each failure throws a RestException that names the field at
    /// fault.
    /// </summary>
    public async Task LoginAsync(string? sName, string? sPassword) {
        LogUtil.WriteInfo("[User] Login: " + sName);
        if (string.IsNullOrEmpty(sName))
            throw new RestException(nameof(User.Name), "No usr name specified");

        User? usr;
        using (DbCtxLocker<DynamicDbContext> ctx = await _dbRepo.GetCtx()) {
            await SimulatedLatency.Wait();
            usr = await ctx.DB.GetTbl<User>().FirstOrDefaultAsync(x => x.Name == sName);
            if (usr == null)
                throw new RestException(nameof(User.Name), "User " + sName + " not found");
            if (string.IsNullOrEmpty(sPassword)) {
                if (!string.IsNullOrEmpty(usr.Password))
                    throw new RestException(nameof(User.Password), "Invalid password");
            } else {
                if (string.IsNullOrEmpty(usr.Password))
                    throw new RestException(nameof(User.Password), "Invalid password");
                // Hashes are compared, not plain text, because stored passwords hold
                // EncryptPassword output, as written by RegisterAsync and EditAsync.
                string sEncPsw = EncryptPassword(sPassword);
                if (!string.Equals(usr.Password, sEncPsw))
                    throw new RestException(nameof(User.Password), "Invalid password");
            }
            usr.UpdatedTime = DateTime.UtcNow;
            ctx.DB.Update(usr);
            await ctx.DB.SaveChangesAsync();
        }

        DTOConverter conv = new DTOConverter();
        var usrDTO = conv.Convert<UserDTO>(usr);
        // Cookies are written before UserChangedAsync so that OnLoginChange re-reads the fresh
        // tokens.
        await SetTokenAsync(usrDTO);
        await UserChangedAsync(usrDTO);
    }

    /// <summary>
    /// Passing null makes AuthStateProvider clear its caches and remove both cookies, and makes
    /// OnChanged report null.
    /// </summary>
    public Task LogoutAsync() => UserChangedAsync(null);

    /// <summary>
    /// Signs the new user in after saving, exactly as LoginAsync does.
    /// </summary>
    public async Task RegisterAsync(string sName, string sPassword) {
        LogUtil.WriteInfo("[User] Register: " + sName);
        if (string.IsNullOrEmpty(sName))
            throw new RestException(nameof(User.Name), "No usr name specified");

        User? usr;
        using (DbCtxLocker<DynamicDbContext> ctx = await _dbRepo.GetCtx()) {
            await SimulatedLatency.Wait();
            usr = await ctx.DB.GetTbl<User>().FirstOrDefaultAsync(x => x.Name == sName);
        }

        if (usr != null)
            throw new RestException(nameof(User.Name), "User " + sName + " already registered");

        // An empty or null sPassword is stored as a null Password, because EncryptPassword returns
        // null for it.
        usr = new User() {
            Name = sName,
            Password = EncryptPassword(sPassword),
            CreatedTime = DateTime.UtcNow,
            UpdatedTime = DateTime.UtcNow
        };
        using (DbCtxLocker<DynamicDbContext> ctx = await _dbRepo.GetCtx()) {
            ctx.DB.Add(usr);
            await ctx.DB.SaveChangesAsync();
        }

        DTOConverter conv = new DTOConverter();
        var usrDTO = conv.Convert<UserDTO>(usr);
        await SetTokenAsync(usrDTO);
        await UserChangedAsync(usrDTO);
    }

    public async Task EditAsync(UserDTO req) {
        LogUtil.WriteInfo("[User] Edit: " + req.Name);
        if (string.IsNullOrEmpty(req.Name))
            throw new RestException(nameof(req.Name), "Name must be set");
        User? usr;
        using (DbCtxLocker<DynamicDbContext> ctx = await _dbRepo.GetCtx()) {
            usr = await ctx.DB.GetTbl<User>().FirstOrDefaultAsync(x => x.Id == req.Id);
        }
        if (usr == null)
            throw new RestException(nameof(User.Name), "User not found");

        // When GetStream yields no stream for the URL, it is mapped through GetLocalPath before
        // being compared with the stored one.
        var picStrm = ImageUtil.GetStream(req.PictureUrl);
        if (picStrm == null)
            req.PictureUrl = _httpUrl.GetLocalPath(req.PictureUrl);
        // Storage is touched only when the URL differs. A non-empty new URL creates a file for a
        // user without one or edits the existing file, and the URL that storage returns replaces
        // the request's; an empty new URL deletes the old file.
        if (!string.Equals(usr.PictureUrl, req.PictureUrl)) {
            if (!string.IsNullOrEmpty(req.PictureUrl)) {
                if (string.IsNullOrEmpty(usr.PictureUrl)) {
                    req.PictureUrl = await _fileStorage.SaveNewFileAsync(picStrm, "jpg", FileContainer, true);
                } else {
                    req.PictureUrl = await _fileStorage.EditFileAsync(picStrm, usr.PictureUrl, FileContainer, true);
                }                
            } else if (!string.IsNullOrEmpty(usr.PictureUrl))
                await _fileStorage.DeleteFile(usr.PictureUrl, FileContainer, true);
        }

        // The user is loaded again in a fresh context after the storage calls and checked again,
        // since the first context is already disposed.
        using (DbCtxLocker<DynamicDbContext> ctx = await _dbRepo.GetCtx()) {
            await SimulatedLatency.Wait();
            usr = await ctx.DB.GetTbl<User>().FirstOrDefaultAsync(x => x.Id == req.Id);
            if (usr == null)
                throw new RestException(nameof(User.Name), "User not found");
            bool bChanged = false;
            if (usr.Name != req.Name) {
                bChanged = true;
                usr.Name = req.Name;
            }
            // A null or empty request password hashes to null, which leaves the stored password
            // unchanged.
            string sReqPsw = EncryptPassword(req.Password);
            if (sReqPsw != null && !string.Equals(usr.Password, sReqPsw)) {
                bChanged = true;
                usr.Password = sReqPsw;
            }
            if (!string.Equals(usr.PictureUrl, req.PictureUrl)) {
                bChanged = true;
                usr.PictureUrl = req.PictureUrl;
            }
            // When name, password and picture all match, nothing is saved and no token or event is
            // issued.
            if (!bChanged)
                return;
            usr.UpdatedTime = DateTime.UtcNow;
            ctx.DB.Update(usr);
            await ctx.DB.SaveChangesAsync();
        }

        // Only an edit of the signed-in user reissues tokens and raises OnChanged; edits to other
        // users are only persisted.
        if (Current != null && usr.Id == Current.Id) {
            DTOConverter conv = new DTOConverter();
            var usrDTO = conv.Convert<UserDTO>(usr);
            await SetTokenAsync(usrDTO);
            await UserChangedAsync(usrDTO);
        }
    }

    /// <summary>
    /// Returns null when no row has the id.
    /// </summary>
    public async Task<User?> GetUserModelAsync(int nId) {
        using (DbCtxLocker<DynamicDbContext> ctx = await _dbRepo.GetCtx()) {
            await SimulatedLatency.Wait();
            return await ctx.DB.GetTbl<User>().FirstOrDefaultAsync(x => x.Id == nId);
        }
    }

    public async Task<UserDTO?> GetUserAsync(int nId) {
        var usr = await GetUserModelAsync(nId);
        DTOConverter conv = new DTOConverter();
        return conv.Convert<UserDTO>(usr);
    }

    public async Task<UserDTO?[]> GetUsersAsync() {
        using (DbCtxLocker<DynamicDbContext> ctx = await _dbRepo.GetCtx()) {
            await SimulatedLatency.Wait();
            var conv = new DTOConverter();
            // Loads the whole table and converts each row with a single converter.
            User?[] retVal = await ctx.DB.GetTbl<User>().ToArrayAsync();
            return retVal.Select(x => conv.Convert<UserDTO>(x)).ToArray();
        }
    }

    /// <summary>
    /// Returns false without refreshing while the current access token still validates as
    /// unexpired. With no access token or an expired one, it trades the refresh token and client IP
    /// for a new pair and makes the user current again.
    /// </summary>
    public async Task<bool> RefreshTokenAsync() {
        LogUtil.WriteInfo("[User] Refresh Token");
        var sToken = await _auth.GetToken(true);
        if (sToken is not null) {
            // The validator comes from its own scope and is disposed once the check ends.
            using (var validator = _sp.GetScopeService<IJwtTokenValidator>()) {
                var (_, bExpired) = await validator.Service.ValidateToken(sToken);
                if (!bExpired)
                    return false;
            }
        }

        // Without an HttpContext the client IP is an empty string.
        string sReqIP = _httpCtx.HttpContext?.GetRemoteIPAddress() ?? string.Empty;
        string? sRefresh = await _auth.GetToken(false);
        var(sNewToken, sNewRefresh) = await _keyFactory.RefreshTokenAsync(sRefresh, sReqIP);
        if (sNewToken is null)
            return false;
        await _browserCookie.SetValueAsync("PT", sNewToken, 60 * _fwtExpTime);
        if (sRefresh is not null) {
            await _browserCookie.SetValueAsync("RT", sNewRefresh, 1440 * _keyFactory.RefreshTTLDays);
        }
        // The id comes from the principal that AuthStateProvider validates and is then reloaded
        // from the database. UserChangedAsync runs even for null, and true is returned only when a
        // user was resolved.
        UserDTO? acc = await _auth.GetUser();
        if (acc is not null)
            acc = await GetUserAsync(acc.Id);
        await UserChangedAsync(acc);
        return acc is not null;
    }

    /// <summary>
    /// Hashes the UTF-16 bytes of the password with SHA-256 and returns the 32-byte digest as a
    /// 44-character Base64 string; null or empty input gives null. Equal inputs give equal strings,
    /// which is how LoginAsync and EditAsync match passwords.
    /// </summary>
    public static string? EncryptPassword(string? sPassword) {
        if (string.IsNullOrEmpty(sPassword))
            return null;
        var bytes = System.Text.Encoding.Unicode.GetBytes(sPassword);
        var hash = System.Security.Cryptography.SHA256.Create().ComputeHash(bytes);
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Does nothing for a null user or when GetClaims yields null. Otherwise it builds an access
    /// token that lasts _fwtExpTime and a refresh token tied to the client IP.
    /// </summary>
    async Task SetTokenAsync(UserDTO? user) {
        if (user != null) {
            List<Claim>? claims = user.GetClaims(_httpUrl)?.ToList();
            if (claims != null) {
                string? sReqIP = _httpCtx.HttpContext?.GetRemoteIPAddress() ?? string.Empty;
                // A missing "jwt:issuer" setting surfaces here as ArgumentNullException, before
                // any token is built.
                ArgumentNullException.ThrowIfNull(_sIssuer, nameof(_sIssuer));
                string sToken = await _keyFactory.BuildTokenAsync(_sIssuer, claims, _fwtExpTime);
                string sRefreshToken = await _keyFactory.BuildRefreshTokenAsync(_sIssuer, claims, sReqIP, _fwtExpTime);
                // With jwt:expire at 1.5 the "PT" cookie gets 60 * 1.5 = 90; the "RT" cookie gets
                // 1440 per refresh-TTL day, for example 10080 for 7 days, and is written only when
                // a refresh token came back.
                await _browserCookie.SetValueAsync("PT", sToken, 60 * _fwtExpTime);
                if (sRefreshToken != null) {
                    await _browserCookie.SetValueAsync("RT", sRefreshToken, 1440 * _keyFactory.RefreshTTLDays);
                }
            }
        }
    }
}
