/*
 * Declares browser cookie access. Values are written by key with an optional expiry in minutes, or
 * as a Cookie. They are read as strings or typed values, listed as key-value pairs, and removed.
 */
#region using

using System.Net;
using System.Threading.Tasks;
using Microsoft.JSInterop;

#endregion

namespace Framework.Core.Utils;

#region Interface
public interface IBrowserCookie{
  Task SetValueAsync(string sKey, object? value, double? dExpMins = null);
  Task SetValueAsync(Cookie       cookie);
  Task<bool> HasValueAsync(string sKey);

  Task<(string key, string value)[]> GetAllAsync();

  Task<string?> GetStringAsync(string sKey);
  Task<T?>      GetValueAsync<T>(string sKey);

  Task RemoveAsync(string sKey);
}
#endregion
