/*
 * Declares URL resolution: turning relative paths into full URLs with optional port forcing,
 * including for localhost, and mapping a URL back to a local path. GetFullUrl is non-null for
 * non-null input.
 */
#region using
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;

using Framework.Core.Proj;
#endregion

namespace Framework.Core.Utils;

#region interface
public interface IHttpUrlResolverService{
  string ServerUrl{ get; }
  [return: NotNullIfNotNull("sRelPath")]
  string              GetFullUrl(string sRelPath, bool bForcePort = true, bool bForcePortForLocalhost = true);
  string              GetLocalPath(string sUrl);
}
#endregion
