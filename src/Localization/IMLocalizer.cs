/*
 * Declares the localizer contract. Texts are looked up by their English string or by an LngString,
 * through the indexers or through GetS and GetM with format arguments. GetM returns a
 * MarkupString, and GetS is non-null whenever its input is non-null.
 */
#region using


using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;

#endregion

namespace Framework.Core.Localization;

#region Interfaces
public interface IMLocalizer{
  MLocalizerMgr LocMgr    { get; }
  string        CurCulture{ get; }
  string this[string sEngString]    { get; }
  string this[LngString lngString] { get; }

  [return: NotNullIfNotNull("sEngString")] string     GetS(string sEngString, params object[] args);
  MarkupString GetM(string sEngString, params object[] args);
}
#endregion
