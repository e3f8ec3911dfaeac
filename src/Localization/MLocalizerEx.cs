/*
 * Registers localization services. The folder overload reads every *.lng file in a "Localization"
 * folder beside this assembly. Each file is a JSON object mapping English text to a translation,
 * and its culture comes from the file name. Items are grouped by culture into a singleton
 * MLocalizerMgr, and IMLocalizer is registered as scoped. That overload then derives the supported
 * cultures and calls the list overload, which configures request localization.
 */
using Microsoft.AspNetCore.Localization;
using Newtonsoft.Json.Linq;
using Framework.Core.Logger;
using System.Globalization;
using System.Reflection;

namespace Framework.Core.Localization;

public static class MLocalizerEx {
    public const string DefaultCookieName  = "locale";
    public const string LocalizationFolder = "Localization";

    /// <summary>
    /// An empty list returns at once, leaving request localization and AddLocalization
    /// unregistered.
    /// </summary>
    public static void AddMLocalization(this IServiceCollection services, IEnumerable<string> arSupportedCultures, string sCookieName = DefaultCookieName) {
        if (!arSupportedCultures.Any())
            return;

        // An unknown culture name throws CultureNotFoundException here.
        CultureInfo[] arCultures = arSupportedCultures.Select(y => new CultureInfo(y))
                                                      .ToArray();

        services.Configure<RequestLocalizationOptions>(x => {
            // The first listed culture is the default. From the folder overload this is always
            // "en".
            x.DefaultRequestCulture = new RequestCulture(arCultures[0]);
            x.SupportedCultures     = arCultures;
            x.SupportedUICultures   = arCultures;
            // First() throws if no cookie provider is in the list. The default
            // RequestLocalizationOptions include one.
            x.RequestCultureProviders.OfType<Microsoft.AspNetCore.Localization.CookieRequestCultureProvider>(). First().CookieName = sCookieName;
            // Up to 10 Accept-Language entries are tried in order before falling back to the
            // default culture.
            x.RequestCultureProviders.OfType<AcceptLanguageHeaderRequestCultureProvider>().First().MaximumAcceptLanguageHeaderValuesToTry = 10;
        });

        // For WebApp just supply the list of supported cultures
        services
            .AddLocalization();
    }
    public static void AddMLocalization(this IServiceCollection services, string sCookieName = DefaultCookieName) {
        // Uses the location of the assembly that holds this code, which need not be the
        // application's entry assembly.
        string sDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, LocalizationFolder);
        if (!Directory.Exists(sDir)) {
            LogUtil.WriteWarn($"[Loc] Missing Localization");
            return;
        }

        List<MLocalizerItem> arItems = GetLocsOfDir(sDir);
        // The grouping runs only when the singleton is first resolved. Debug checks are on only in
        // the Development environment, and off when no host environment is registered.
        services.AddSingleton(x => {
            Dictionary<string, List<MLocalizerItem>> mapItems = arItems.GroupBy(x => x.Culture)
                                                                       .ToDictionary(by => by.Key, db => db.ToList());
            IWebHostEnvironment? env = x.GetService<IWebHostEnvironment>();
            return new MLocalizerMgr(mapItems, bDebug: env?.IsDevelopment() == true);
        });

        services.AddScoped<IMLocalizer, MLocalizer>();

        // Automatically set UICultures: the texts' own language first, as the default, then the
        // cultures of the .lng files in file-listing order.
        string[] arSupportedCultures = arItems.Select(x => x.Culture).Prepend(MLocalizerMgr.DefaultCulture).Distinct().ToArray();
        AddMLocalization(services, arSupportedCultures: arSupportedCultures, sCookieName: sCookieName);
    }

    private static List<MLocalizerItem> GetLocsOfDir(string sDir) {
        List<MLocalizerItem> arItems = new List<MLocalizerItem>();
        if (!Directory.Exists(sDir))
            return arItems;

        // Only the folder's top level is searched, not subfolders.
        foreach (string sFile in Directory.GetFiles(sDir, "*.lng")) {
            MLocalizerItem? item = GetLocOfFile(sFile);
            if (item != null)
                arItems.Add(item);
        }
        return arItems;
    }
    private static MLocalizerItem? GetLocOfFile(string sFile) {
        if (!File.Exists(sFile))
            return null;

        // Module is left unset here, so these items match only lookups made without a module
        // filter.
        var x = new MLocalizerItem { File = sFile };
        string sText = File.ReadAllText(sFile);

        // The file must be a JSON object with string values; otherwise parsing throws and the
        // whole registration fails.
        JObject jo = JObject.Parse(sText);
        x.Items = jo.ToObject<Dictionary<string, string>>()!;

        // Getting Culture from Filename end e.g. "Filename_de-DE.lng"
        x.Culture = Path.GetFileNameWithoutExtension(sFile);
        // Culture is the part after the last underscore, e.g. "App_de-DE.lng" gives "de-DE";
        // without one the whole name is used.
        int n = x.Culture.LastIndexOf('_');
        x.Culture = (n >= 0) ? x.Culture.Substring(n + 1) : x.Culture;

        return x;
    }
}
