/*
 * Helpers for images held as data URLs. Any string containing "base64" counts as inline data, and
 * its bytes are the base64 text after the first comma. SkiaSharp decodes those bytes into a bitmap
 * or an aspect ratio.
 */
using System.Diagnostics.CodeAnalysis;
using SkiaSharp;

namespace Framework.Core.Utils
{
    public static class ImageUtil
    {
        private const string ImageStrm = "base64";

        public static bool IsStream([NotNullWhen(true)] string? sUrl) => sUrl?.Contains(ImageStrm) == true;

        public static byte[]? GetStream(string sUrl)
        {
            if (!IsStream(sUrl))
                return null;

            // Without a comma, IndexOf returns -1, so the whole string is base64-decoded.
            int iIdx = sUrl.IndexOf(",");
            return
                Convert.FromBase64String(sUrl.Substring(iIdx + 1));
        }

        public static Task<SKBitmap?> GetImageAsync(string sUrl)
        {
            byte[]? strm = GetStream(sUrl);
            if (strm == null)
                return Task.FromResult((SKBitmap?)null);

            // SKBitmap.Decode returns null for bytes it cannot decode, so the result can be null
            // even when the bytes were read.
            return Task.FromResult<SKBitmap?>(
                SKBitmap.Decode(strm));
        }

        public static Task<double> GetImageAspectRatioAsync(byte[] strm)
        {
            using (var map = SKBitmap.Decode(strm) ?? throw new ArgumentException("No decodable image", nameof(strm)))
            {
                // Example: 1920 by 1080 gives about 1.78; the task is already complete when
                // returned.
                return Task.FromResult((double)map.Width / map.Height);
            }
        }
    }
}
