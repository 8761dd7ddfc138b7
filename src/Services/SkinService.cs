/*
 * Downloads skin and cape textures over HTTPS from a fixed list of host suffixes and caches them
 * as PNG files in the launcher's cache folder. From a skin it renders a head avatar and front and
 * back body views. LoadAsync and LoadCapeAsync normalize the URL, then share one in-flight task
 * per uuid-and-URL key, so repeated calls reuse one download, and a failed load drops its key so a
 * later call retries. DownloadAsync writes through a temporary file, and LoadBitmap decodes the
 * file fully. ReadPixels turns bitmaps into BGRA bytes, which PixelCanvas alpha-blends block by
 * block into new frozen bitmaps. WearCape then paints a cape onto a rendered back view.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace GarvoLor.Services;

public static class SkinService
{
    /// <summary>
    /// The limit is 8 * 1024 * 1024 = 8,388,608 bytes, checked against both the declared
    /// Content-Length and the body actually read.
    /// </summary>
    private const int MaxTextureBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Holds the three renders from one skin: a 64x64 head avatar and 64x128 front and back body
    /// views.
    /// </summary>
    public sealed class SkinSet { public BitmapSource? Avatar { get; init; } public BitmapSource? Front { get; init; } public BitmapSource? Back { get; init; } }
    /// <summary>
    /// One client serves every download, with a 20-second timeout and a fixed User-Agent.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// NormalizeUrl accepts a host equal to an entry or ending in "." plus the entry, so subdomains
    /// match but a host that only shares trailing letters without the dot does not.
    /// </summary>
    private static readonly string[] AllowedTextureHosts = ["minecraft.net", "mojang.com", "skinhost.example"];
    /// <summary>
    /// Maps "uuid|url" to the load task rather than its result, so callers arriving while a
    /// download runs await the same task.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<SkinSet?>> Cache = new();
    private static readonly ConcurrentDictionary<string, Task<BitmapSource?>> CapeCache = new();
    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("GarvoLor/1.0");
        return client;
    }

    /// <summary>
    /// Returns an already completed null task when the URL fails normalization or the uuid is
    /// blank, so nothing is cached for bad input.
    /// </summary>
    public static Task<SkinSet?> LoadAsync(string? skinUrl, string? uuid)
    {
        var url = NormalizeUrl(skinUrl);
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(uuid))
            return Task.FromResult<SkinSet?>(null);
        var cacheKey = uuid + "|" + url;
        return Cache.GetOrAdd(cacheKey, _ => LoadCoreAsync(url, uuid, cacheKey));
    }

    public static Task<BitmapSource?> LoadCapeAsync(string? capeUrl, string? uuid)
    {
        var url = NormalizeUrl(capeUrl);
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(uuid))
            return Task.FromResult<BitmapSource?>(null);
        var cacheKey = uuid + "|" + url;
        return CapeCache.GetOrAdd(cacheKey, _ => LoadCapeCoreAsync(url, uuid, cacheKey));
    }

    /// <summary>
    /// Follows the skin flow with a "cape-" file name. A cape under 32x16 returns null without
    /// removing the key, so that null result stays cached.
    /// </summary>
    private static async Task<BitmapSource?> LoadCapeCoreAsync(string url, string uuid, string cacheKey)
    {
        try
        {
            // Keeps only letters and digits so the uuid is a plain file-name fragment, e.g.
            // "12-ab" becomes "12ab".
            var safeUuid = string.Concat(uuid.Where(char.IsLetterOrDigit));
            var path = Path.Combine(DataPaths.LauncherRoot, "cache", $"cape-{safeUuid}-{Hash(url)}.png");
            // A file under 100 bytes counts as incomplete and is fetched again. A larger existing
            // file is reused with no network call.
            if (!File.Exists(path) || new FileInfo(path).Length < 100)
                await DownloadAsync(url, path);
            var cape = LoadBitmap(path);
            if (cape.PixelWidth < 32 || cape.PixelHeight < 16)
                return null;
            return cape;
        }
        catch
        {
            // Dropping the entry lets the next call retry instead of keeping the failure.
            CapeCache.TryRemove(cacheKey, out _);
            return null;
        }
    }

    /// <summary>
    /// Reuses or downloads the cached PNG, rejects textures under 64x32, and renders all three
    /// views. Any failure clears the cache entry and yields null.
    /// </summary>
    private static async Task<SkinSet?> LoadCoreAsync(string url, string uuid, string cacheKey)
    {
        try
        {
            var path = CachePath(url, uuid);
            if (!File.Exists(path) || new FileInfo(path).Length < 100)
                await DownloadAsync(url, path);
            var skin = LoadBitmap(path);
            // Throwing sends undersized skins to the catch, which removes the cache entry.
            if (skin.PixelWidth < 64 || skin.PixelHeight < 32) throw new InvalidDataException("皮肤纹理尺寸不正确");
            return new SkinSet { Avatar = RenderHead(skin), Front = RenderBody(skin, true), Back = RenderBody(skin, false) };
        }
        catch { Cache.TryRemove(cacheKey, out _); return null; }
    }

    /// <summary>
    /// Creates the cache folder and requires a success status. It enforces the size limit twice,
    /// because Content-Length can be absent. Writing to ".tmp" and then moving over the target
    /// means a failed write leaves the temporary file, not a truncated PNG at path.
    /// </summary>
    private static async Task DownloadAsync(string url, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var resp = await Http.GetAsync(url).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // The property pattern is false when the header is missing (null), so that case falls
        // through to the check on the bytes read.
        if (resp.Content.Headers.ContentLength is > MaxTextureBytes)
            throw new InvalidDataException("皮肤纹理文件过大");
        var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        if (bytes.Length > MaxTextureBytes)
            throw new InvalidDataException("皮肤纹理文件过大");
        var temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, bytes).ConfigureAwait(false);
        File.Move(temp, path, true);
    }

    /// <summary>
    /// OnLoad decodes the whole image during EndInit, so the stream can be disposed on return.
    /// Freeze makes the bitmap read-only and usable from other threads.
    /// </summary>
    private static BitmapSource LoadBitmap(string path)
    {
        using var stream = File.OpenRead(path);
        var image = new BitmapImage();
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
    }

    private static string NormalizeUrl(string? url)
    {
        var value = (url ?? "").Trim();
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            value = "https://" + value[7..];
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return "";
        if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo)) return "";
        // An explicit :443 still passes. Any other explicit port is rejected.
        if (!uri.IsDefaultPort && uri.Port != 443) return "";
        var host = uri.Host.ToLowerInvariant();
        if (!AllowedTextureHosts.Any(suffix => host == suffix || host.EndsWith("." + suffix, StringComparison.Ordinal)))
            return "";
        // The canonical string form feeds both the cache key and the file-name hash, so equivalent
        // spellings of a URL share one entry.
        return uri.ToString();
    }

    private static string CachePath(string url, string uuid)
    {
        var safeUuid = string.Concat(uuid.Where(char.IsLetterOrDigit));
        return Path.Combine(DataPaths.LauncherRoot, "cache", $"skin-{safeUuid}-{Hash(url)}.png");
    }

    /// <summary>
    /// Takes the first 12 hex characters (48 bits) of the SHA-256 of the UTF-8 URL, lowercased, so
    /// different URLs for one uuid get different files.
    /// </summary>
    private static string Hash(string url) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..12].ToLowerInvariant();

    /// <summary>
    /// Each 8x8 source pixel becomes an 8x8 square filling the 64x64 canvas. The face at (8,8) is
    /// drawn first, then the overlay at (40,8); transparent overlay pixels are skipped, so the face
    /// shows through.
    /// </summary>
    private static BitmapSource RenderHead(BitmapSource skin)
    {
        var pixels = ReadPixels(skin); var canvas = new PixelCanvas(64, 64);
        canvas.DrawBlock(pixels, skin.PixelWidth, 8, 8, 8, 8, 0, 0, 8);
        canvas.DrawBlock(pixels, skin.PixelWidth, 40, 8, 8, 8, 0, 0, 8);
        return canvas.ToBitmap();
    }

    private static BitmapSource RenderBody(BitmapSource skin, bool front)
    {
        // sourceWidth is the skin's row width, which DrawBlock needs. A 64x64 skin counts as the
        // newer layout with separate left limbs and overlay layers.
        var pixels = ReadPixels(skin); var sourceWidth = skin.PixelWidth; var newLayout = skin.PixelWidth >= 64 && skin.PixelHeight >= 64;
        // Every Part scales by 4 and multiplies its destination by 4, so the layout is in skin
        // pixels on a 16x32 grid. For example, an arm at (0,8) lands at canvas (0,32).
        var canvas = new PixelCanvas(64, 128);
        void Part(int sx, int sy, int sw, int sh, int dx, int dy) => canvas.DrawBlock(pixels, sourceWidth, sx, sy, sw, sh, dx * 4, dy * 4, 4);
        // Arms go in columns 0 and 12, the body in 4, and legs in 4 and 8 from row 20, with the
        // head at the top. Each base face is drawn before its overlay.
        if (front)
        {
            // In the older layout both arms sample (44,20). The newer layout takes the second arm
            // from (36,52) and adds overlays from (44,36) and (52,52).
            Part(44, 20, 4, 12, 0, 8); Part(newLayout ? 36 : 44, newLayout ? 52 : 20, 4, 12, 12, 8); if (newLayout) { Part(44, 36, 4, 12, 0, 8); Part(52, 52, 4, 12, 12, 8); }
            Part(20, 20, 8, 12, 4, 8); if (newLayout) { Part(20, 36, 8, 12, 4, 8); }
            // Legs follow the arm pattern: (4,20) and, in the newer layout, (20,52), with overlays
            // from (4,36) and (4,52).
            Part(4, 20, 4, 12, 4, 20); Part(newLayout ? 20 : 4, newLayout ? 52 : 20, 4, 12, 8, 20); if (newLayout) { Part(4, 36, 4, 12, 4, 20); Part(4, 52, 4, 12, 8, 20); }
            Part(8, 8, 8, 8, 4, 0); Part(40, 8, 8, 8, 4, 0);
        }
        else
        {
            // Seen from behind, the right limbs stand on the viewer's right, so the sides swap.
            Part(52, 20, 4, 12, 12, 8); Part(newLayout ? 44 : 52, newLayout ? 52 : 20, 4, 12, 0, 8); if (newLayout) { Part(52, 36, 4, 12, 12, 8); Part(60, 52, 4, 12, 0, 8); }
            // Body back at (32,20) with its overlay at (32,36) in the newer layout.
            Part(32, 20, 8, 12, 4, 8); if (newLayout) { Part(32, 36, 8, 12, 4, 8); }
            Part(12, 20, 4, 12, 8, 20); Part(newLayout ? 28 : 12, newLayout ? 52 : 20, 4, 12, 4, 20); if (newLayout) { Part(12, 36, 4, 12, 8, 20); Part(12, 52, 4, 12, 4, 20); }
            // The back faces lie 8 pixels right of the front ones for limbs, 12 for the body and
            // 16 for the head, for example the head back at (24,8) against the front at (8,8).
            Part(24, 8, 8, 8, 4, 0); Part(56, 8, 8, 8, 4, 0);
        }
        return canvas.ToBitmap();
    }

    /// <summary>将披风绘制到背视角皮肤图上，按披风图中哪一块带不透明像素来选取源区域。</summary>
    public static BitmapSource? WearCape(BitmapSource? back, BitmapSource? cape)
    {
        // Returns back unchanged when either image is missing, when scale is zero, or on any
        // exception. The caller gets null only when back was null.
        if (back is null || cape is null) return back;
        try
        {
            var pixels = ReadPixels(back);
            // The canvas starts from a range copy of back's pixels, so the input bitmap is left
            // untouched.
            var canvas = new PixelCanvas(back.PixelWidth, back.PixelHeight, pixels);
            var capePixels = ReadPixels(cape);
            // Scale comes from height: a 128-pixel back view gives 4, matching RenderBody. A
            // height under 32 gives 0 and returns early.
            var scale = back.PixelHeight / 32;
            if (scale <= 0) return back;
            // Uses column 0 when the 10x16 region at (0,0) has any visible pixel. Otherwise it
            // uses 10 if the cape is at least 20 wide and that region has one, falling back to 0.
            var sx = HasOpaque(capePixels, cape.PixelWidth, 0, 0, 10, 16) ? 0 :
                     cape.PixelWidth >= 20 && HasOpaque(capePixels, cape.PixelWidth, 10, 0, 10, 16) ? 10 : 0;
            // The face itself sits one pixel in from the block's corner, inside its edges.
            canvas.DrawBlock(capePixels, cape.PixelWidth, sx + 1, 1, 10, 16, 3 * scale, 8 * scale, scale);
            return canvas.ToBitmap();
        }
        catch { return back; }
    }

    /// <summary>
    /// Returns true at the first pixel with alpha above 0. Indexes past the array end are skipped
    /// rather than thrown on.
    /// </summary>
    private static bool HasOpaque(byte[] pixels, int width, int sx, int sy, int w, int h)
    {
        for (var y = 0; y < h; y++) for (var x = 0; x < w; x++)
        {
            var i = ((sy + y) * width + sx + x) * 4;
            if (i + 3 < pixels.Length && pixels[i + 3] > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Converting to Bgra32 with stride width*4 gives each pixel the index (y*width+x)*4, with
    /// alpha at +3. DrawBlock, HasOpaque and Blend all rely on this layout.
    /// </summary>
    private static byte[] ReadPixels(BitmapSource bitmap)
    {
        var bgra = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0); bgra.Freeze();
        var data = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
        bgra.CopyPixels(new System.Windows.Int32Rect(0, 0, bgra.PixelWidth, bgra.PixelHeight), data, bgra.PixelWidth * 4, 0);
        return data;
    }

    /// <summary>
    /// A fixed-size BGRA buffer that DrawBlock paints into and ToBitmap turns into a frozen 96-DPI
    /// bitmap.
    /// </summary>
    private sealed class PixelCanvas
    {
        private readonly int _width; private readonly int _height; private readonly byte[] _pixels;
        /// <summary>
        /// initial is used only when it holds at least width*height*4 bytes, and only its first
        /// length bytes are copied. Otherwise the canvas starts fully transparent.
        /// </summary>
        public PixelCanvas(int width, int height, byte[]? initial = null)
        { _width = width; _height = height; var length = width * height * 4; _pixels = initial is { Length: > 0 } && initial.Length >= length ? initial[..length] : new byte[length]; }
        /// <summary>
        /// Each source pixel becomes a scale-by-scale square at (dx + x*scale, dy + y*scale).
        /// Source pixels past the array end or with zero alpha are skipped, and output beyond the
        /// canvas edges is clipped.
        /// </summary>
        public void DrawBlock(byte[] source, int sourceWidth, int sx, int sy, int w, int h, int dx, int dy, int scale)
        {
            for (var y = 0; y < h; y++) for (var x = 0; x < w; x++)
            {
                var sourceIndex = ((sy + y) * sourceWidth + sx + x) * 4; if (sourceIndex + 3 >= source.Length) continue; if (source[sourceIndex + 3] == 0) continue;
                for (var py = 0; py < scale; py++)
                {
                    var outY = dy + y * scale + py;
                    if (outY < 0 || outY >= _height) continue;
                    for (var px = 0; px < scale; px++)
                    {
                        var outX = dx + x * scale + px;
                        if (outX < 0 || outX >= _width) continue;
                        var destIndex = (outY * _width + outX) * 4;
                        Blend(destIndex, source, sourceIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Composites source over destination with straight alpha. An opaque source overwrites, and
        /// a transparent destination takes the source as it is.
        /// </summary>
        private void Blend(int destinationIndex, byte[] source, int sourceIndex)
        {
            var sa = source[sourceIndex + 3];
            if (sa == 0) return;
            if (sa == 255)
            {
                _pixels[destinationIndex] = source[sourceIndex];
                _pixels[destinationIndex + 1] = source[sourceIndex + 1];
                _pixels[destinationIndex + 2] = source[sourceIndex + 2];
                _pixels[destinationIndex + 3] = 255;
                return;
            }
            var da = _pixels[destinationIndex + 3];
            if (da == 0)
            {
                _pixels[destinationIndex] = source[sourceIndex];
                _pixels[destinationIndex + 1] = source[sourceIndex + 1];
                _pixels[destinationIndex + 2] = source[sourceIndex + 2];
                _pixels[destinationIndex + 3] = sa;
                return;
            }
            // Example: sa 128 over da 255 gives 128 + 255*127/255 = 255. Each channel then becomes
            // (src*128 + dst*127)/255. sa is above 0 here, so outAlpha is never 0.
            var outAlpha = sa + da * (255 - sa) / 255;
            for (var i = 0; i < 3; i++)
                _pixels[destinationIndex + i] = (byte)((source[sourceIndex + i] * sa + _pixels[destinationIndex + i] * da * (255 - sa) / 255) / outAlpha);
            _pixels[destinationIndex + 3] = (byte)outAlpha;
        }
        public BitmapSource ToBitmap() { var bmp = BitmapSource.Create(_width, _height, 96, 96, PixelFormats.Bgra32, null, _pixels, _width * 4); bmp.Freeze(); return bmp; }
    }
}
