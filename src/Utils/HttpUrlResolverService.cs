/*
 * Turns stored file paths into URLs and back for the current request. GetFullUrl strips the
 * web-root folder or the server URL from a path and, by default, prefixes it with the "~/P:port/"
 * marker that the ImageMap redirector serves. GetLocalPath reverses this by dropping the marker or
 * the server URL, and returns null for inline base64 data.
 */
using Microsoft.AspNetCore.Http;

using System.Diagnostics.CodeAnalysis;

namespace Framework.Core.Utils
{
    public class HttpUrlResolverService : IHttpUrlResolverService
    {
        private readonly IFileStorageService _fileStorage;
        private readonly IHttpContextAccessor _httpCtx;

        public string StorageRoot => _fileStorage.WebFolder;
        public string ServerUrl
        {
            get
            {
                if (_httpCtx.HttpContext == null)
                    return string.Empty;

                var http = _httpCtx.HttpContext;
                var request = http.Request;

                return request.Scheme + "://" + request.Host;
            }
        }
        public HttpUrlResolverService(
            IFileStorageService fileStorage,
            IHttpContextAccessor httpCtx)
        {
            _fileStorage = fileStorage;
            _httpCtx = httpCtx;
        }

        [return: NotNullIfNotNull(nameof(sRelPath))]
        public string? GetFullUrl(string? sRelPath, bool bForcePort = true, bool bForcePortForLocalhost = true)
        {
            if (string.IsNullOrEmpty(sRelPath))
                return null;

            string res = sRelPath;
            // Reading StorageRoot throws when the web root folder is missing.
            if (sRelPath.Contains(StorageRoot))
                res = sRelPath.Replace(StorageRoot, string.Empty);
            else if (!string.IsNullOrEmpty(ServerUrl) && sRelPath.Contains(ServerUrl))
                res = sRelPath.Replace(ServerUrl, string.Empty);

            res = res.TrimStart('/');
            res = res.TrimStart('\\');
            // without a request there is no server to name: the path stays relative
            if (string.IsNullOrEmpty(ServerUrl))
                return res.Replace("\\", "/");

            Uri uri = new Uri(ServerUrl);
            if (bForcePort || (bForcePortForLocalhost && uri.IsLoopback))
                res = $"~/P:{uri.Port}/" + res; // since static file cannot have port
            else
                res = Path.Combine(ServerUrl, res);

            res = res.Replace("\\", "/");
            return res;
        }

        public string? GetLocalPath(string? sUrl)
        {
            if (string.IsNullOrEmpty(sUrl))
                return null;

            if (sUrl.Contains("~/P:"))
            {
                // Example: "~/P:5001/images/a.jpg" finds the '/' after the port and returns
                // "images/a.jpg"; any text before the marker is dropped too.
                int prefLen = sUrl.IndexOf('/', sUrl.IndexOf("~/P:") + 3);
                return sUrl.Substring(prefLen + 1);
            }
            else if (!string.IsNullOrEmpty(ServerUrl) && sUrl.Contains(ServerUrl))
            {
                return
                    sUrl.Replace(ServerUrl, string.Empty)
                    .TrimStart('/')
                    .TrimStart('\\');
            }
            else if (ImageUtil.IsStream(sUrl))
                return null;
            else
                return sUrl;
        }
    }
}
