/*
 * Adds a middleware branch for paths containing "~/P:port/". It fetches the rest of the path over
 * HTTP from localhost on that port and copies the bytes into the response. A request takes this
 * branch only when the port parses and matches one of the server's listening addresses; otherwise
 * it continues down the normal pipeline. Responses get a content type from the file extension and
 * a public cache header. A failed fetch sets the upstream status code, or 502 when there is none.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;

namespace Framework.Core.Utils
{
    public static class ImageMap
    {
        private const string StaticFileRedirector = "~/P:";
        /// <summary>
        /// Seconds, sent as the Cache-Control max-age.
        /// </summary>
        private const int CacheMaxAge = 600;
        private static readonly FileExtensionContentTypeProvider ContentTypes = new();

        /// <summary>
        /// *** CALL AFTER UseStaticFiles just in case ***
        /// </summary>
        public static void UseStaticImageRedirector(this IApplicationBuilder app)
        {
            app.MapWhen(
            (ctx) =>
            {
                if (!ctx.Request.Path.HasValue)
                    return false;

                var res = ExtractPort(ctx.Request.Path.Value);
                if (res.port == null)
                    return false;

                // only the ports this app listens on are fetched from
                var arAddresses = ctx.RequestServices.GetService<IServer>()?.Features.Get<IServerAddressesFeature>()?.Addresses;
                // Without the server-addresses feature the check yields null, which is not true,
                // so the request is declined; int.Parse cannot fail here because ExtractPort
                // already checked the port.
                if (arAddresses?.Any(x => BindingAddress.Parse(x).Port == int.Parse(res.port)) != true)
                    return false;

                return true;
            },
            (o) =>
            {
                o.Run(async ctx =>
                {
                    var res = ExtractPort(ctx.Request.Path.Value!);
                    using (HttpClient client = new())
                    {
                        try
                        {
                            // The fetch always uses plain http on localhost, and the file part
                            // keeps its leading '/'.
                            string url = $"http://localhost:{res.port}" + res.file;
                            byte[] strm = await client.GetByteArrayAsync(url);

                            // Extensions the provider does not know are served as PNG.
                            ctx.Response.ContentType = ContentTypes.TryGetContentType(res.file!, out var sType) ? sType : "image/png";
                            ctx.Response.Headers.Append("Cache-Control", $"public, max-age={CacheMaxAge}");
                            await ctx.Response.BodyWriter.WriteAsync(strm);
                        }
                        catch (Exception e)
                        {
                            // An HttpRequestException carries the upstream status, for example
                            // 404; any other failure, or one without a status, becomes 502.
                            ctx.Response.StatusCode = (int)((e as HttpRequestException)?.StatusCode ?? System.Net.HttpStatusCode.BadGateway);
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Traced on the example: the port is the text between the marker and the next '/', "5100",
        /// and the file is "/file-path.jpg".
        /// </summary>
        private static (string? port, string? file) ExtractPort(string sPath) // e.g. /was/be/~/P:5100/file-path.jpg
        {
            if (string.IsNullOrEmpty(sPath))
                return (null, null);

            int iPref = sPath.IndexOf(StaticFileRedirector);
            if (iPref < 0)
                return (null, null);

            int iPortEnd = sPath.IndexOf('/', iPref + StaticFileRedirector.Length);
            if (iPortEnd < 0)
                return (null, null);

            string sPort = sPath.Substring(iPref + StaticFileRedirector.Length, iPortEnd - iPref - StaticFileRedirector.Length);
            string sFile = sPath.Substring(iPortEnd);

            // NumberStyles.None rejects signs and whitespace, so only plain digits from 0 to 65535
            // count as a port.
            if (!ushort.TryParse(sPort, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                return (null, null);

            return (sPort, sFile);
        }
    }
}
