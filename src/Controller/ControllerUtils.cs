/*
 * Works out the caller's IP address and the host's local address from an HttpContext or
 * controller, and sets or reads HttpOnly cookies on the controller's response and request. For the
 * client address, the proxy header counts only when the direct peer is a loopback address;
 * otherwise the connection's own address is used, given as IPv4 when it is IPv4 or IPv4-mapped.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Framework.Core.Controller
{
    public static class ControllerUtils
    {
        private const string XFwdFor = "X-Forwarded-For";

        public static string GetRemoteIPAddress(this ControllerBase controller) => GetRemoteIPAddress(controller.HttpContext);
        public static string GetRemoteIPAddress(this HttpContext ctx)
        {
            string sRetVal = null;
            var remoteIp = ctx.Connection.RemoteIpAddress;
            // The header is read only for loopback peers, and its last comma-separated entry is
            // taken after trimming and dropping empty parts: for "a, b" the result is "b".
            if (remoteIp != null && IPAddress.IsLoopback(remoteIp) && ctx.Request.Headers.ContainsKey(XFwdFor))
                sRetVal = ((string)ctx.Request.Headers[XFwdFor])?
                          .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                          .LastOrDefault();
            // IPv4 and IPv4-mapped addresses are given as IPv4; other IPv6 addresses as they are.
            if (remoteIp?.AddressFamily == AddressFamily.InterNetwork || remoteIp?.IsIPv4MappedToIPv6 == true)
                sRetVal = sRetVal ?? remoteIp.MapToIPv4().ToString();
            // Reached for plain IPv6 peers when no header value was taken; a null remote address
            // leaves the result null.
            sRetVal = sRetVal ?? ctx.Connection.RemoteIpAddress?.MapToIPv6().ToString();
            return sRetVal;
        }
        
        /// <summary>
        /// Returns null when the connection has no local address.
        /// </summary>
        public static string GetHostIPAddress(this HttpContext ctx) => ctx.Connection.LocalIpAddress?.MapToIPv4().ToString();

        public static void SetCookie(this ControllerBase controller, string sKey, string sValue, double dExpMin = 0)
        {
            var opts = new CookieOptions()
                       {
                           HttpOnly = true,
                       };
            // A zero or negative lifetime sets no Expires value, so the cookie is a session
            // cookie; a value of 30 expires it 30 minutes after the current UTC time.
            if (dExpMin > 0)
                opts.Expires = new DateTimeOffset(System.DateTime.UtcNow.AddMinutes(dExpMin));
            controller.Response.Cookies.Append(sKey, sValue, opts);
        }
        public static string GetCookie(this ControllerBase controller, string sKey)
            => controller.Request.Cookies[sKey];
    }
}
