/*
 * Looks up translations for the current UI culture in a map from culture to the items of each .lng
 * file. Within a culture, the first item holding the key wins. Missing or untranslated entries are
 * logged as warnings, and the English key is returned as the fallback. LngString values are
 * resolved separately from their own culture entries.
 */
using Framework.Core.Logger;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Framework.Core.Localization;

public class MLocalizerMgr {
    public const string DefaultCulture = "en";
   
 // ctor
    private readonly Dictionary<string, List<MLocalizerItem>>   _mapCulture2Items;
    private readonly bool                                       _bDebug;

 // get
    public string                                               CurCulture => CultureInfo.CurrentCulture  .Name;
    public string                                               CurUICulture => CultureInfo.CurrentUICulture.Name;
    
    public MLocalizerMgr(Dictionary<string, List<MLocalizerItem>> mapCulture2Items, bool bDebug = false) {
        _mapCulture2Items    = mapCulture2Items;
        _bDebug              = bDebug;
    }

    [return: NotNullIfNotNull(nameof(sEngString))]
    public string? Get(string? sEngString, string? sModule) {
        if (sEngString == null)
            return null;

        // "en-US" becomes "en", but other regional cultures such as "de-DE" stay as they are, so
        // they must match a file's culture exactly.
        string sUICulture = CurUICulture.StartsWith("en-") ? CurUICulture.Split('-')[0] : CurUICulture;

        string? str = GetRaw(sEngString, culture: sUICulture, sModule);

        // A hit that equals the key outside "en" counts as untranslated and is logged like a miss.
        if ((str == null) || ((str == sEngString) && (sUICulture != DefaultCulture)))
            LogUtil.WriteWarn($"[Loc] Missing [{sUICulture}]: {sEngString}");

        // In debug mode, every lookup also checks every other loaded culture. The filter compares
        // against the full UI culture name, so under "en-US" the "en" list is checked here as
        // well.
        if (_bDebug) {
            var arNotCurUI  = _mapCulture2Items.Where(x => x.Key != CurUICulture)
                                               .Select(x => x.Key);
        
            foreach (string? sCulture in arNotCurUI)
                if (GetRaw(sEngString, culture: sCulture, sModule) is var r && (r == null || (r == sEngString) && (sCulture != DefaultCulture)))
                    LogUtil.WriteWarn($"[Loc] Missing [{sCulture}]: {sEngString}");
        }

        return str ?? sEngString;
    }
    /// <summary>
    /// Tries the exact UI culture name, then "en". A missing "en" entry gives null.
    /// </summary>
    public string? Get(LngString? lngString) {
        if (lngString == null)
            return null;

        string? str = lngString[CurUICulture];
        if (str == null)
            str = lngString[DefaultCulture];

        return str;
    }

    private string? GetRaw(string sEngString, string culture, string? sModule) {
        if (!_mapCulture2Items.TryGetValue(culture, out List<MLocalizerItem>? arItem))
            return null;

        // A null module searches every item of the culture, in the order the files were listed.
        foreach (MLocalizerItem item in arItem.Where(x => (sModule == null) || (x.Module == sModule))) {
            if (item?.Items.TryGetValue(sEngString, out string? str) == true)
                return str;
        }
        return null;
    }
}
