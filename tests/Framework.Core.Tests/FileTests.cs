/*
 * Tests the file storage service in its public container under the web root and its private one
 * under StorageFolder. It also tests the URL resolver inside and outside a request on a running
 * app, and ImageUtil on data URLs and plain paths.
 */
using Framework.Core.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Framework.Core.Tests;

public class FileTests
{
    [Fact]
    public async Task FileStorage_SavesReadsReplacesAndDeletes_InPublicAndPrivateContainers()
    {
        var app = TestApp.CreateBuilder().Build();
        var files = app.Services.GetRequiredService<IFileStorageService>();

        foreach (var (bPublic, sRoot) in new[] { (true, app.Environment.WebRootPath), (false, app.Configuration["StorageFolder"]!) })
        {
            // The name returned is relative to the root: the folder, a GUID of 36 characters (32
            // hex digits and four hyphens), and the extension.
            string sName = await files.SaveNewFileAsync("a\nb"u8.ToArray(), ".txt", "docs", bPublic);
            Assert.Matches(@"^docs/[0-9a-f-]{36}\.txt$", sName);
            Assert.True(File.Exists(Path.Combine(sRoot, sName)));
            Assert.True(await files.HasFile(sName, "docs", bPublic));
            // ReadFileAsync returns the content split into lines, so "a\nb" gives ["a", "b"].
            Assert.Equal(["a", "b"], await files.ReadFileAsync(sName, "docs", bPublic));

            // Editing writes the bytes under a new name and removes the old file.
            string sNew = await files.EditFileAsync([1, 2], sName, "docs", bPublic);
            Assert.False(await files.HasFile(sName, "docs", bPublic));
            Assert.Equal([1, 2], await files.ReadBinFileAsync(sNew, "docs", bPublic));

            await files.DeleteFile(sNew, "docs", bPublic);
            Assert.False(File.Exists(Path.Combine(sRoot, sNew)));
            // Reading a file that no longer exists gives an empty array, not an exception.
            Assert.Empty(await files.ReadBinFileAsync(sNew, "docs", bPublic));
        }
        // Saving empty content gives null.
        Assert.Null(await files.SaveFileAsync([], "empty.bin", "docs"));
    }

    [Fact]
    public async Task Urls_RoundTrip_AndAreServedFromTheirPort()
    {
        await using var app = TestApp.CreateBuilder().Build();
        app.UseStaticFiles();
        app.UseStaticImageRedirector();
        app.MapGet("/url", (IHttpUrlResolverService urls, string path) => urls.GetFullUrl(path) + "|" + urls.GetLocalPath(urls.GetFullUrl(path)));
        var client = await app.ServeAsync();
        byte[] png = TestApp.Png(3, 3);
        Directory.CreateDirectory(Path.Combine(app.Environment.WebRootPath, "usr"));
        File.WriteAllBytes(Path.Combine(app.Environment.WebRootPath, "usr", "pic.png"), png);

        string[] arUrls = (await client.GetStringAsync("/url?path=usr/pic.png")).Split('|');
        // GetFullUrl prefixes the path with ~/P: and the serving port, and GetLocalPath strips
        // that prefix again. Fetching the full URL returns the file, so the image redirector maps
        // it back to the static file.
        Assert.Equal([$"~/P:{client.BaseAddress!.Port}/usr/pic.png", "usr/pic.png"], arUrls);
        Assert.Equal(png, await client.GetByteArrayAsync("/" + arUrls[0]));

        // outside a request the path stays relative; a URL resolved below a page gives its path back
        await using var scope = app.Services.CreateAsyncScope();
        var urls = scope.ServiceProvider.GetRequiredService<IHttpUrlResolverService>();
        Assert.Equal("usr/pic.png", urls.GetFullUrl("usr/pic.png"));
        Assert.Equal("usr/pic.png", urls.GetLocalPath("/page/" + arUrls[0]));
    }

    [Fact]
    public async Task ImageUtil_DecodesDataUrls_AndReadsTheBitmapAndItsAspectRatio()
    {
        byte[] png = TestApp.Png(40, 20);
        string sUrl = "data:image/png;base64," + Convert.ToBase64String(png);

        Assert.Equal(png, ImageUtil.GetStream(sUrl));
        // A plain path is not a data URL, so both the stream and the image come back null.
        Assert.Null(ImageUtil.GetStream("usr/pic.png"));
        using var bmp = await ImageUtil.GetImageAsync(sUrl);
        Assert.Equal((40, 20), (bmp!.Width, bmp.Height));
        Assert.Null(await ImageUtil.GetImageAsync("usr/pic.png"));
        // 40 by 20 pixels gives an aspect ratio of 40 / 20 = 2.0, width over height.
        Assert.Equal(2.0, await ImageUtil.GetImageAspectRatioAsync(png));
    }
}
