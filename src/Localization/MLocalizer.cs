/*
 * Per-scope localizer that uses the English source text as its lookup key and forwards lookups to
 * the shared MLocalizerMgr. Optional format arguments are applied to the translation. A module
 * name from GetModule can narrow the lookup, and the base returns none.
 */
using Framework.Core.Logger;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Primitives;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Framework.Core.Localization;

/// <summary>Implementation provides localization support.</summary>
internal class MLocalizer : IMLocalizer {
    // ctor
    private readonly MLocalizerMgr _locMgr;

    // get
    public MLocalizerMgr LocMgr      => _locMgr;
    public string        CurCulture  => _locMgr.CurUICulture;

    /// <summary>
    /// Never null: when no translation exists, the manager hands back the English text itself.
    /// </summary>
    public string        this[string sEngString]
        => GetS(sEngString) ?? string.Empty;
    public string        this[LngString lngString] => Get(lngString);

    public MLocalizer(MLocalizerMgr locMgr) {
        _locMgr = locMgr;
    }

    /// <summary>
    /// MarkupString makes Blazor render the text as raw HTML, without escaping.
    /// </summary>
    public MarkupString GetM(string sEngString, params object[] args) => new MarkupString(GetS(sEngString, args));
    [return: NotNullIfNotNull(nameof(sEngString))]
    public string? GetS(string sEngString, params object[] args) {
        string? sText = GetRaw(sEngString);
        if (sText == null) { return null; }
        // Without args the text is taken as it is; Format throws if the translation has more
        // placeholders than args given.
        return args.Length == 0 ? sText : string.Format(sText, args);
    }
    [return: NotNullIfNotNull(nameof(lngString))]
    public string? Get(LngString? lngString) => _locMgr.Get(lngString!);

    /// <summary>
    /// Returning null lets the manager search items of every module; an override can limit lookups
    /// to one module.
    /// </summary>
    protected virtual string? GetModule() => null;

    [return: NotNullIfNotNull("sEngString")]
    private string? GetRaw(string? sEngString) {
        string? sModule = GetModule();
        return _locMgr.Get(sEngString!, sModule);
    }
}
