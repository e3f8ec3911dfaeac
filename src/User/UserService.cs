/*
 * Manages the signed-in user for one scope: login, registration and editing read and write User
 * rows through the repository, and each success builds a fresh access and refresh token, writes
 * them to the "PT" and "RT" cookies, and only then calls UserChangedAsync. That order matters
 * because AuthStateProvider.OnLoginChange re-reads both cookies into its caches before notifying,
 * after which OnChanged fires. InitializeAsync restores the user from a valid token, supplied
 * credentials or a refresh. Bad input surfaces as RestException.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Framework.Core.Auth;
using Framework.Core.Controller;
using Framework.Core.Utils;
using Framework.Core.Logger;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;

namespace Framework.Core.User
{
    public class UserService : IUserService
    {
        /// <summary>
        /// Configuration key for the token lifetime; a missing or unparsable value falls back to 1.
        /// Example: 2 gives a "PT" cookie lifetime of 120, on the same scale where RefreshTTLDays 7
        /// gives 10080 for "RT".
        /// </summary>
        public const string JwtExpTimeId = "jwt:expire";
        /// <summary>
        /// Storage container for user pictures.
        /// </summary>
        private const string FileContainer = "usr";

        private readonly AuthStateProvider _auth;

        private readonly DB.IDbRepository<DB.DynamicDbContext> _dbRepo;
        private readonly IFileStorageService _fileStorage;
        private readonly IHttpUrlResolverService _httpUrl;

        private readonly IKeyFactory _keyFactory;
        private readonly IBrowserCookie _browserCookie;
        private readonly IHttpContextAccessor _httpCtx;
        private readonly IServiceProvider _sp;
        /// <summary>
        /// Changed only through UserChangedAsync.
        /// </summary>
        private UserDTO? _current;
        private readonly string _sIssuer;

        private readonly float _fwtExpTime = 1.0f;

        public event Action<UserDTO?>? OnChanged;
        public UserDTO? Current => _current;

        public UserService(
            IConfiguration config,
            AuthenticationStateProvider auth,
            DB.IDbRepository<DB.DynamicDbContext> dbRepo,
            IFileStorageService fileStorage,
            IHttpUrlResolverService httpUrl,
            IKeyFactory keyFactory,
            IBrowserCookie browserCookie,
            IHttpContextAccessor httpCtx,
            IServiceProvider sp)
        {
            // Throws InvalidCastException unless AuthStateProvider is the registered provider, as
            // UserEx sets up.
            _auth = (AuthStateProvider)auth;
            _dbRepo = dbRepo;
            _fileStorage = fileStorage;
            _httpUrl = httpUrl;
            _keyFactory = keyFactory;
            _browserCookie = browserCookie;
            _httpCtx = httpCtx;
            _sp = sp;
            _sIssuer = config["jwt:issuer"];
            // TryParse writes 0 on failure, so the default must be restored.
            if (!float.TryParse(config[JwtExpTimeId], out _fwtExpTime)) _fwtExpTime = 1.0f;
        }

        /// <summary>
        /// Sets the field first, then the provider's caches and state notification, then OnChanged
        /// handlers, so all three agree.
        /// </summary>
        private async Task UserChangedAsync(UserDTO? usr)
        {
            _current = usr;
            await _auth.OnLoginChange(usr);
            OnChanged?.Invoke(_current);
        }

        public async Task InitializeAsync(string sUser, string sPsw)
        {
            LogUtil.WriteInfo("[User] Initialize");

            // A valid "PT" token restores the user without credentials; credentials are tried only
            // when none is found, and a failed login throws out of this method.
            UserDTO? usr = await _auth.GetUser();
            if (usr is null)
            {
                if (!string.IsNullOrEmpty(sUser) && !string.IsNullOrEmpty(sPsw))
                {
                    await LoginAsync(sUser, sPsw);
                    usr = await _auth.GetUser();
                }
            }

            // Nothing more happens when a user is already set in this scope.
            if (_current is null)
            {
                if (usr is not null)
                {
                    // Reloads from the database so Current reflects stored data rather than token
                    // claims; a deleted user yields null and signs out.
                    usr = await GetUserAsync(usr.Id);
                    await UserChangedAsync(usr);
                }
                else if (await _auth.GetToken(false) is not null)
                {
                    //try to refresh
                    try
                    {
                        // With no valid token but a refresh token present, a refresh is attempted;
                        // any failure is swallowed and the scope stays anonymous.
                        await RefreshTokenAsync();
                    }
                    catch (Exception)
                    { }
                }
            }
        }

        /// <summary>
        /// Re-reads the current user and issues a new token when a compared field differs; a user
        /// gone from the database is signed out.
        /// </summary>
        public async Task UpdtCurrent()
        {
            if (_current is null) return;

            UserDTO? usr = await GetUserAsync(_current.Id);
            bool bChanged = (!UserDTO.IsEqualWeak(usr, _current));
            if (bChanged)
            {
                if (usr is not null)
                    await SetTokenAsync(usr);
                await UserChangedAsync(usr);
            }
        }


        public async Task LoginAsync(string sName, string sPassword)
        {
            LogUtil.WriteInfo("[User] Login: " + sName);

            if (string.IsNullOrEmpty(sName))
                throw new RestException("Name", "No usr name specified");

            User usr;
            using (var ctx = await _dbRepo.GetCtx())
            {
                await SimulatedLatency.Wait();
                usr = await ctx.DB.GetTbl<User>().FirstOrDefaultAsync(x => x.Name == sName);
                if (usr is null) throw new RestException("Name", $"User {sName} not found");

                // An empty password passes only if none is stored; otherwise the hash of the given
                // password must equal the stored one. Example: stored null with "" passes, stored
                // hash with "" throws.
                if (string.IsNullOrEmpty(sPassword))
                {
                    if (!string.IsNullOrEmpty(usr.Password)) throw new RestException("Password", $"Invalid password");
                }
                else
                {
                    if (string.IsNullOrEmpty(usr.Password)) throw new RestException("Password", $"Invalid password");

                    var sEncPsw = EncryptPassword(sPassword);
                    if (!string.Equals(usr.Password, sEncPsw))
                        throw new RestException("Password", $"Invalid password");
                }

                // Each successful login stamps and saves UpdatedTime.
                usr.UpdatedTime = DateTime.UtcNow;
                ctx.DB.Update(usr);
                await ctx.DB.SaveChangesAsync();
            }

            UserDTO usrDTO = (UserDTO)usr;

            // Cookies are written before UserChangedAsync so the provider reloads the new tokens.
            await SetTokenAsync(usrDTO);
            await UserChangedAsync(usrDTO);
        }

        public Task LogoutAsync() => UserChangedAsync(null);

        public async Task RegisterAsync(string sName, string sPassword)
        {
            LogUtil.WriteInfo("[User] Register: " + sName);

            if (string.IsNullOrEmpty(sName))
                throw new RestException("Name", "No usr name specified");

            User? usr;
            using (var ctx = await _dbRepo.GetCtx())
            {
                await SimulatedLatency.Wait();
                usr = await ctx.DB.GetTbl<User>().FirstOrDefaultAsync(x => x.Name == sName);
            }

            if (usr is not null)
                throw new RestException("Name", $"User {sName} already registered");

            // An empty password hashes to null and is stored as null, which LoginAsync then
            // accepts with an empty password.
            usr = new User()
            {
                Name = sName,
                Password = EncryptPassword(sPassword),
                CreatedTime = DateTime.UtcNow,
                UpdatedTime = DateTime.UtcNow
            };

            using (var ctx = await _dbRepo.GetCtx())
            {
                ctx.DB.Add(usr);
                // SaveChangesAsync fills in the generated Id used for the token claims.
                await ctx.DB.SaveChangesAsync();
            }

            UserDTO usrDTO = (UserDTO)usr;

            await SetTokenAsync(usrDTO);
            await UserChangedAsync(usrDTO);
        }

        /// <summary>
        /// Works in three steps: load the stored row to learn its picture, update picture storage,
        /// then reload under a new context and apply name, password and picture.
        /// </summary>
        public async Task EditAsync(UserDTO req)
        {
            LogUtil.WriteInfo("[User] Edit: " + req.Name);

            if (string.IsNullOrEmpty(req.Name))
                throw new RestException(nameof(req.Name), "Name must be set");

            User? usr;
            using (var ctx = await _dbRepo.GetCtx())
            {
                usr = await ctx.DB.GetTbl<User>().FirstOrDefaultAsync(x => x.Id == req.Id);
            }

            if (usr is null)
                throw new RestException("Name", "User not found");


            //save image
            var picStrm = ImageUtil.GetStream(req.PictureUrl);
            // Without a stream, the URL is taken as an existing address and turned into a local
            // path before comparing with the stored one.
            if (picStrm == null) req.PictureUrl = _httpUrl.GetLocalPath(req.PictureUrl);

            // A new picture with none stored is saved as a new file, one replacing a stored
            // picture edits that file, and an emptied URL deletes the stored file; saved paths
            // replace req.PictureUrl.
            if (!string.Equals(usr.PictureUrl, req.PictureUrl))
            {
                if (!string.IsNullOrEmpty(req.PictureUrl))
                {
                    if (string.IsNullOrEmpty(usr.PictureUrl))
                    {
                        req.PictureUrl = await _fileStorage.SaveNewFileAsync(picStrm!, "jpg", FileContainer, true);
                    }
                    else
                    {
                        req.PictureUrl = await _fileStorage.EditFileAsync(picStrm!, usr.PictureUrl, FileContainer, true);
                    }
                }
                else if (!string.IsNullOrEmpty(usr.PictureUrl))
                    await _fileStorage.DeleteFile(usr.PictureUrl, FileContainer, true);
            }


            using (var ctx = await _dbRepo.GetCtx())
            {
                await SimulatedLatency.Wait();
                usr = await ctx.DB.GetTbl<User>().FirstOrDefaultAsync(x => x.Id == req.Id);
                if (usr is null)
                    throw new RestException("Name", "User not found");

                var bChanged = false;

                if (usr.Name != req.Name)
                {
                    bChanged = true;
                    usr.Name = req.Name;
                }

                //generate a hash; a request without a password keeps the stored one
                var sReqPsw = EncryptPassword(req.Password);
                // Comparing hashes means resending the current password is not a change.
                if (sReqPsw != null && !string.Equals(usr.Password, sReqPsw))
                {
                    bChanged = true;
                    usr.Password = sReqPsw;
                }

                if (!string.Equals(usr.PictureUrl, req.PictureUrl))
                {
                    bChanged = true;
                    usr.PictureUrl = req.PictureUrl;
                }

                // With nothing changed no token is issued; picture files were already handled
                // above.
                if (!bChanged) return;

                usr.UpdatedTime = DateTime.UtcNow;
                ctx.DB.Update(usr);
                await ctx.DB.SaveChangesAsync();
            }


            // Tokens and Current change only when the edited user is the signed-in one.
            if ((Current is not null) && (usr.Id == Current.Id))
            {
                UserDTO usrDTO = (UserDTO)usr;
                await SetTokenAsync(usrDTO);
                await UserChangedAsync(usrDTO);
            }
        }

        /// <summary>
        /// Each lookup opens and disposes its own context.
        /// </summary>
        public async Task<User?> GetUserModelAsync(int nId)
        {
            using var ctx = await _dbRepo.GetCtx();
            await SimulatedLatency.Wait();
            return await ctx.DB.GetTbl<User>().FirstOrDefaultAsync(x => x.Id == nId);
        }

        public async Task<UserDTO?> GetUserAsync(int nId)
        {
            User? usr = await GetUserModelAsync(nId);
            return (usr is not null) ? (UserDTO)usr : null;
        }

        public async Task<UserDTO[]> GetUsersAsync()
        {
            using var ctx = await _dbRepo.GetCtx();
            await SimulatedLatency.Wait();
            var retVal = await ctx.DB.GetTbl<User>().ToArrayAsync();
            return retVal.Select(x => (UserDTO)x).ToArray();
        }

        public async Task<bool> RefreshTokenAsync()
        {
            LogUtil.WriteInfo("[User] Refresh Token");

            // A present access token must still validate or the refresh stops with false; with no
            // access token the refresh proceeds on the refresh token alone.
            var sToken = await _auth.GetToken(true);
            if (sToken is not null)
            {
                using var validator = _sp.GetScopeService<IJwtTokenValidator>();
                var (_, bIsValid) = await validator.Service.ValidateToken(sToken);
                if (!bIsValid) return false;
            }

            // The caller's IP, or an empty string without an HTTP context, goes to the key factory
            // with the refresh token.
            var sReqIP = _httpCtx.HttpContext?.GetRemoteIPAddress() ?? string.Empty;
            var sRefresh = await _auth.GetToken(false);
            var (sTknResp, sRefreshResp) = await _keyFactory.RefreshTokenAsync(sRefresh!, sReqIP);
            // A null token response returns false and leaves the cookies unchanged.
            if (sTknResp is null) return false;
            //write token to jwt and send it back again to store
            await _browserCookie.SetValueAsync("PT", sTknResp, 60f * _fwtExpTime);
            if (sRefresh is not null)
            {
                await _browserCookie.SetValueAsync("RT", sRefreshResp!, 60.0 * 24.0 * _keyFactory.RefreshTTLDays);
            }

            // The provider re-reads the cookie when its cached token fails validation; the user is
            // then reloaded from the database and passed to UserChangedAsync, which also reloads
            // the caches.
            var acc = await _auth.GetUser();
            if (acc is not null) acc = await GetUserAsync(acc.Id);
            await UserChangedAsync(acc);
            return (acc is not null);
        }

        /// <summary>
        /// SHA-256 over the UTF-16 bytes, Base64-encoded into 44 characters; the same input always
        /// gives the same string, which login comparison relies on. Null or empty input returns
        /// null, meaning no password.
        /// </summary>
        public static string? EncryptPassword(string? sPassword)
        {
            if (string.IsNullOrEmpty(sPassword)) return null;
            var bytes = Encoding.Unicode.GetBytes(sPassword);
            var hash = System.Security.Cryptography.SHA256.Create().ComputeHash(bytes);
            return System.Convert.ToBase64String(hash);
        }


        /// <summary>
        /// Builds claims, then access and refresh tokens with the issuer and lifetime; a null
        /// issuer throws before any cookie is written, and "RT" is written only when a refresh
        /// token was built.
        /// </summary>
        private async Task SetTokenAsync(UserDTO user)
        {
            var lClaims = user?.GetClaims(_httpUrl)?.ToList();
            if ((user is not null) && (lClaims is not null))
            {
                var sReqIP = _httpCtx.HttpContext?.GetRemoteIPAddress() ?? string.Empty;
                ArgumentNullException.ThrowIfNull(_sIssuer, nameof(_sIssuer));
                var sToken = await _keyFactory.BuildTokenAsync(_sIssuer, lClaims, _fwtExpTime);
                var sRefreshToken = await _keyFactory.BuildRefreshTokenAsync(_sIssuer, lClaims, sReqIP, _fwtExpTime);
                //write token to jwt and send it back again to store
                await _browserCookie.SetValueAsync("PT", sToken, 60f * _fwtExpTime);
                if (sRefreshToken is not null)
                {
                    await _browserCookie.SetValueAsync("RT", sRefreshToken, 60.0 * 24.0 * _keyFactory.RefreshTTLDays);
                }
            }
        }

    }
}
