// Stand-in for cdn.modrinth.com, which serves the files an .mrpack's index lists, and the pack
// files a server publishes: .mrpack and plain zip packs, and a launcher update shaped like an exe.
// Hashes and sizes in an index are computed from the bytes served.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIns;

public sealed class ModrinthCdn
{
    public const string Host = "cdn.modrinth.com";

    /// <summary>Files served by path.</summary>
    public Dictionary<string, byte[]> Files { get; } = [];

    public static ModrinthCdn Serve()
    {
        var cdn = new ModrinthCdn();
        StandInProxy.Register(Host, request => cdn.Files.TryGetValue(request.Path, out var file) ? StandInResponse.Bytes(file) : StandInResponse.NotFound());
        return cdn;
    }

    /// <summary>Publishes a file and returns its URL.</summary>
    public string Add(string path, byte[] content)
    {
        Files[path] = content;
        return $"https://{Host}{path}";
    }
}

public static class Packs
{
    /// <summary>
    /// An .mrpack: each listed file is published on the CDN and indexed with its real size, SHA1
    /// and SHA512; overrides go into the overrides/ folder.
    /// </summary>
    public static byte[] Mrpack(ModrinthCdn cdn, string name, string versionId, string minecraft, string? fabricLoader,
        IEnumerable<(string Path, byte[] Content)> files, IEnumerable<(string Path, byte[] Content)> overrides)
    {
        var entries = new JsonArray();
        foreach (var (path, content) in files)
        {
            entries.Add(new JsonObject
            {
                ["path"] = path,
                ["hashes"] = new JsonObject
                {
                    ["sha1"] = Sha1(content),
                    ["sha512"] = Convert.ToHexString(SHA512.HashData(content)).ToLowerInvariant(),
                },
                ["env"] = new JsonObject { ["client"] = "required", ["server"] = "required" },
                ["downloads"] = new JsonArray(cdn.Add($"/data/{Guid.NewGuid():N}/{System.IO.Path.GetFileName(path)}", content)),
                ["fileSize"] = content.Length,
            });
        }
        var dependencies = new JsonObject { ["minecraft"] = minecraft };
        if (fabricLoader != null)
            dependencies["fabric-loader"] = fabricLoader;
        var index = new JsonObject
        {
            ["formatVersion"] = 1,
            ["game"] = "minecraft",
            ["versionId"] = versionId,
            ["name"] = name,
            ["files"] = entries,
            ["dependencies"] = dependencies,
        };
        return Zip(overrides.Select(o => ("overrides/" + o.Path, o.Content)).Append(("modrinth.index.json", System.Text.Encoding.UTF8.GetBytes(index.ToJsonString()))));
    }

    /// <summary>A zip holding the given entries as they are named.</summary>
    public static byte[] Zip(IEnumerable<(string Name, byte[] Content)> entries)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            foreach (var (name, content) in entries)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(content);
            }
        }
        return buffer.ToArray();
    }

    /// <summary>A launcher update: "MZ" and random bytes, just over 1 MiB.</summary>
    public static byte[] UpdateExe()
    {
        var exe = RandomNumberGenerator.GetBytes(1024 * 1024 + 4096);
        exe[0] = (byte)'M';
        exe[1] = (byte)'Z';
        return exe;
    }

    public static string Sha1(byte[] content) => Convert.ToHexString(SHA1.HashData(content)).ToLowerInvariant();
}
