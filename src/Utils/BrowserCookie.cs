/*
 * Reads and writes browser cookies by evaluating document.cookie through JS interop, and reads the
 * current HTTP request's cookies instead when that JS call throws. The first read parses every
 * cookie into a dictionary cache, and later reads are served from it. A write updates the cache
 * first and then assigns document.cookie, skipping both when the value is unchanged.
 * AddBrowserCookie registers the class as scoped, so each scope holds its own cache.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.Text.Json;

namespace Framework.Core.Utils
{
    internal class BrowserCookie : IBrowserCookie
    {
        private readonly IJSRuntime _js;
        private readonly IHttpContextAccessor _httpCtx;
        /// <summary>
        /// Null means not loaded yet; it stays null after loading only when no cookies were found.
        /// </summary>
        private Dictionary<string, string?>? _cache;

        public BrowserCookie(IJSRuntime js, IHttpContextAccessor httpCtx)
        {
            _js = js;
            _httpCtx = httpCtx;
        }

        public async Task SetValueAsync(string sKey, object? value, double? dExpMins = default)
        {
            if (_cache == null)
            {
                // Existing cookies are loaded first so the unchanged-value check compares against
                // what the browser already holds; with no cookies GetAllAsync leaves the cache
                // null, hence the new empty dictionary.
                await GetAllAsync();
                if (_cache == null)
                    _cache = new();
            }

            // A null value is cached and written as an empty string.
            string? sValue = value?.ToString();
            if (sValue == null)
                sValue = string.Empty;

            // Only a new key or a changed value goes on to the write; an identical value returns
            // here, so its expiry is not refreshed either.
            if (!_cache.TryGetValue(sKey, out string? sCurValue))
                _cache.Add(sKey, sValue);
            else if (sValue != sCurValue)
                _cache[sKey] = sValue;
            else
                return;

            if (dExpMins.HasValue)
            {
                // Example: 30 minutes gives local now plus 30 minutes, converted to UTC and
                // formatted in RFC1123 style; 0 gives an expiry of now, which is how RemoveAsync
                // deletes a cookie.
                DateTime dt = DateTime.Now;
                dt = dt.AddMinutes(dExpMins.Value);
                dt = dt.ToUniversalTime();

                string sExp = dt.ToString("R");
                await SetCookieAsync($"{sKey}={sValue}; expires={sExp}; path=/");
            }
            else
                await SetCookieAsync(sKey + "=" + sValue + "; path=/");
        }

        public async Task SetValueAsync(System.Net.Cookie cookie)
        {
            // A default or past Expires gives a non-positive number of minutes, so the cookie is
            // written without an expiry.
            double dExpMins = (cookie.Expires.ToUniversalTime() - DateTime.UtcNow).TotalMinutes;

            await SetValueAsync(
                cookie.Name,
                cookie.Value,
                dExpMins > 0d ? dExpMins : default(double?));
        }

        public async Task<bool> HasValueAsync(string sKey)
        {
            string? str = await GetStringAsync(sKey);
            // Values come back as empty strings, never null, so a cookie with an empty value still
            // counts as present.
            return str != null;
        }

        public async Task<(string key, string value)[]> GetAllAsync()
        {
            var res = _cache;
            if (_cache == null)
            {
                string? sCookies = await GetCookieAsync();
                if (!string.IsNullOrEmpty(sCookies))
                {
                    // Each piece is trimmed and split at its first '=' by ExtractCookie.
                    string[] arCookies = sCookies.Split(';', StringSplitOptions.RemoveEmptyEntries);

                    // a name given twice (other paths) keeps its first, most specific value
                    _cache = arCookies.Select(x => ExtractCookie(x))
                        .DistinctBy(x => x.key)
                        .ToDictionary(x => x.key, x => x.value);

                    res = _cache;
                }
                else
                    res = new();
            }

            return res
                .Select(x => (x.Key, x.Value ?? string.Empty))
                .ToArray();
        }

        public async Task<string?> GetStringAsync(string sKey)
        {
            (string key, string value)[] arCookies = await GetAllAsync();
            // With no match, FirstOrDefault yields a default tuple whose value is null, so a
            // missing cookie returns null.
            return arCookies.FirstOrDefault(x => x.key == sKey).value;
        }

        public async Task<T> GetValueAsync<T>(string sKey)
        {
            string? str = await GetStringAsync(sKey);
            // Missing and empty both give default(T), for example 0 for int.
            if (string.IsNullOrEmpty(str))
                return default(T);

            try
            {
                // Example: "42" as int gives 42, while "abc" throws inside ChangeType and falls
                // through to default(T).
                object change = Convert.ChangeType(str, typeof(T));
                return (T)change;
            }
            catch
            {
                return default(T);
            }
        }

        public async Task RemoveAsync(string? sKey)
        {
            // A key that is not set causes no write.
            if (!(await HasValueAsync(sKey)))
                return;

            // Removing the entry first makes SetValueAsync take the add path, so the expiring
            // write is not skipped as unchanged.
            _cache?.Remove(sKey);
            await SetValueAsync(sKey, string.Empty, 0);
            // Drops the empty entry that SetValueAsync just cached.
            _cache?.Remove(sKey);
        }

        private async Task SetCookieAsync(string sValue)
        {
            try
            {
                // Serializing the cookie text gives an escaped, quoted JavaScript string literal,
                // so the evaluated code is a single assignment; any failure is ignored after the
                // cache is already updated.
                await _js.InvokeVoidAsync("eval", "document.cookie = " + JsonSerializer.Serialize(sValue));
            }
            catch { }
        }

        private async Task<string?> GetCookieAsync()
        {
            try
            {
                return await _js.InvokeAsync<string>("eval", "document.cookie");
            }
            catch
            {
                // Outside an HTTP request there is nothing to read, and the caller sees no
                // cookies.
                if (_httpCtx.HttpContext == null)
                    return null;

                // Rebuilt in the same "name=value;" form as document.cookie so GetAllAsync parses
                // both sources alike.
                return string.Join(
                    ';',
                    _httpCtx.HttpContext.Request.Cookies
                    .Select(x => x.Key + "=" + x.Value));
            }
        }

        private (string key, string value) ExtractCookie(string sCookie)
        {
            sCookie = sCookie.Trim();
            int eqSign = sCookie.IndexOf('=');
            // Example: "flag" gives ("", "flag"), and "a=b=c" gives ("a", "b=c"), since only the
            // first '=' splits.
            if (eqSign == -1)
                return (string.Empty, sCookie);

            return (sCookie.Substring(0, eqSign), sCookie.Substring(eqSign + 1));
        }
    }

    public static class BrowserCookieEx
    {
        public static void AddBrowserCookie(this IServiceCollection services)
        {
            // BrowserCookie needs IHttpContextAccessor for its fallback read.
            services.AddHttpContextAccessor();
            services.AddScoped<IBrowserCookie, BrowserCookie>();
        }
    }
}
