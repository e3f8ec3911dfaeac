/*
 * Checks the localizer inside a running app, and then the LngString value type on its own. The
 * endpoint joins four lookups in one response: a key with a German text, a key with none, an
 * inline LngString, and a key containing braces. That single response shows fallback, inline texts
 * and literal braces for each way the culture is chosen.
 */
using System.Globalization;
using Framework.Core.Localization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Framework.Core.Tests;

public class LocalizationTests
{
    [Fact]
    public async Task Localizer_TranslatesForTheRequestCulture_AndEnglishIsTheDefault()
    {
        // Localization/App_de.lng beside the library holds the German texts
        var builder = TestApp.CreateBuilder();
        builder.Services.AddMLocalization();
        await using var app = builder.Build();
        app.UseRequestLocalization();
        app.MapGet("/hello", (IMLocalizer loc) => loc["Hello"] + "|" + loc["Not translated"] + "|" + loc[new LngString("Bye") { ["de"] = "Tschüss" }] + "|" + loc["{braces} stay"]);
        var client = await app.ServeAsync();

        // Adds the optional Accept-Language header and the raw Cookie header, the two culture
        // sources compared below.
        async Task<string> Get(string? sLanguage = null, string? sCookie = null)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, "/hello");
            if (sLanguage != null)
                req.Headers.Add("Accept-Language", sLanguage);
            if (sCookie != null)
                req.Headers.Add("Cookie", sCookie);
            return await (await client.SendAsync(req)).Content.ReadAsStringAsync();
        }
        Assert.Equal("Hello|Not translated|Bye|{braces} stay", await Get());
        Assert.Equal("Hello|Not translated|Bye|{braces} stay", await Get("en"));
        Assert.Equal("Hallo|Not translated|Tschüss|{braces} stay", await Get("de"));
        // URL-decoded, the cookie value is c=de|uic=de, a culture and UI-culture pair.
        Assert.Equal("Hallo|Not translated|Tschüss|{braces} stay", await Get(sCookie: "locale=c%3Dde%7Cuic%3Dde"));
    }

    [Fact]
    public void LngString_ComparesByItsTexts_AndFallsBackToEnglish()
    {
        var a = new LngString("Hello") { ["de"] = "Hallo" };
        var b = new LngString("de", "Hallo") { ["en"] = "Hello" };
        Assert.Equal(a, b);
        Assert.Single(new HashSet<LngString> { a, b });
        Assert.Equal(a, new LngString(a));
        Assert.NotEqual(a, new LngString("Hello"));
        Assert.NotEqual(a, new LngString("Hello") { ["de"] = "Servus" });
        // Setting a culture's text to null drops that culture, leaving only English in Cultures.
        a["de"] = null!;
        Assert.Equal(["en"], a.Cultures);

        var mgr = new MLocalizerMgr(new());
        // French has no text, so Get falls back to the English one; a plain key with no entry
        // comes back unchanged.
        CultureInfo.CurrentUICulture = new CultureInfo("fr");
        Assert.Equal("Hello", mgr.Get(b));
        Assert.Equal("Text", mgr.Get("Text", null));
    }
}
