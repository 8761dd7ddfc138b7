/*
 * Checks that UpdateService.DownloadAsync refuses an update in three cases: its SHA-256 differs
 * from the manifest, its signature was made with a key other than the server's, or its URL is
 * plain HTTP. The signed message is the version, the URL and the lowercase hex hash, joined by
 * newlines.
 */
using System.Security.Cryptography;
using System.Text;
using GarvoLor.Services;
using StandIns;

namespace GarvoLor.Tests;

/// <summary>The launcher update's download checks; no update passes the signature check here.</summary>
public class UpdateTests
{
    private readonly Backend _backend = Backend.Serve();
    private readonly byte[] _exe = Packs.UpdateExe();
    private const string Url = $"https://{Backend.Host}/files/GarvoLor-1.5.0.exe";

    private Task<string> DownloadAsync(string url, string sha256, string signature) =>
        UpdateService.DownloadAsync(url, "1.5.0", sha256, signature, new Progress<UpdateProgress>(), default);

    [Fact]
    public async Task DownloadAsync_RefusesWrongHashForeignSignatureAndPlainHttp()
    {
        _backend.Files["/files/GarvoLor-1.5.0.exe"] = _exe;
        // DownloadAsync expects the hash as lowercase hex, so it is written that way here.
        var sha256 = Convert.ToHexString(SHA256.HashData(_exe)).ToLowerInvariant();
        // A well-formed signature, made with a key that is not the server's.
        using var foreign = RSA.Create(3072);
        var signature = Convert.ToBase64String(foreign.SignData(Encoding.UTF8.GetBytes($"1.5.0\n{Url}\n{sha256}"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        // The hash is checked before the signature, so this call fails on the hash alone.
        var wrongHash = await Assert.ThrowsAsync<InvalidOperationException>(() => DownloadAsync(Url, new string('0', 64), signature));
        Assert.Contains("SHA256 与清单不一致", wrongHash.Message);

        var unsigned = await Assert.ThrowsAsync<InvalidOperationException>(() => DownloadAsync(Url, sha256, signature));
        Assert.Contains("签名校验失败", unsigned.Message);
        // A download that fails the signature check leaves no file in the updates cache.
        Assert.Empty(Directory.GetFiles(Path.Combine(DataPaths.LauncherRoot, "cache", "updates")));

        var plain = await Assert.ThrowsAsync<InvalidOperationException>(() => DownloadAsync(Url.Replace("https:", "http:"), sha256, signature));
        Assert.Contains("不是 HTTPS", plain.Message);
        // The HTTP URL is refused before any request is made, so only the first two attempts
        // reached the backend.
        Assert.Equal(2, _backend.Requests.Count);
    }
}
