// Stand-in for the internet: an HTTP proxy on 127.0.0.1 that ends TLS itself with certificates
// signed by the stand-in CA (standin-ca.crt / standin-ca.key beside this file) and hands each request to the
// stand-in registered for its host. Hosts without a stand-in get 502.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns;

/// <summary>
/// Describes HTTP requests and responses for a loopback proxy that reads request heads byte by
/// byte, handles CONNECT tunnels by ending TLS with a per-host certificate signed by a CA loaded
/// from files beside the assembly, and also takes plain absolute-URL requests. Start must run
/// before any client connects; each connection is then served on its own task. Each parsed
/// StandInRequest goes to the handler registered for its host, and the returned StandInResponse is
/// written back with a Content-Length. Unknown hosts get 502, and a handler that throws gets 500.
/// </summary>
public sealed class StandInRequest
{
    public string Method { get; init; } = "";
    public string Host { get; init; } = "";
    /// <summary>Path without the query.</summary>
    public string Path { get; init; } = "";
    public Dictionary<string, string> Query { get; init; } = new();
    public Dictionary<string, string> Headers { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public byte[] Body { get; init; } = [];

    public string BodyText => Encoding.UTF8.GetString(Body);
    public JsonNode? Json => Body.Length == 0 ? null : JsonNode.Parse(Body);

    /// <summary>Fields of an application/x-www-form-urlencoded body.</summary>
    public Dictionary<string, string> Form => ParsePairs(BodyText);

    /// <summary>The token of an "Authorization: Bearer" header, or "".</summary>
    public string Bearer => Headers.TryGetValue("Authorization", out var value) && value.StartsWith("Bearer ")
        ? value["Bearer ".Length..].Trim() : "";

    internal static Dictionary<string, string> ParsePairs(string text)
    {
        var pairs = new Dictionary<string, string>();
        foreach (var pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var cut = pair.IndexOf('=');
            var key = Uri.UnescapeDataString((cut < 0 ? pair : pair[..cut]).Replace('+', ' '));
            pairs[key] = cut < 0 ? "" : Uri.UnescapeDataString(pair[(cut + 1)..].Replace('+', ' '));
        }
        return pairs;
    }
}

public sealed class StandInResponse
{
    public int Status { get; init; } = 200;
    public string ContentType { get; init; } = "application/octet-stream";
    public byte[] Body { get; init; } = [];

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public static StandInResponse Json(object body, int status = 200) => new()
    {
        Status = status,
        ContentType = "application/json; charset=utf-8",
        Body = body is JsonNode node
            ? Encoding.UTF8.GetBytes(node.ToJsonString())
            : JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Web),
    };

    public static StandInResponse Bytes(byte[] body) => new() { Body = body };

    public static StandInResponse NotFound() => Json(new JsonObject { ["error"] = "not found" }, 404);
}

/// <summary>The proxy that every HttpClient of the program under test is pointed at.</summary>
public static class StandInProxy
{
    private static readonly ConcurrentDictionary<string, Func<StandInRequest, StandInResponse>> Hosts = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, X509Certificate2> Certificates = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Lazy<X509Certificate2> Authority = new(LoadAuthority);
    private static TcpListener? _listener;

    /// <summary>The proxy's address, once started.</summary>
    public static Uri Address { get; private set; } = new("http://127.0.0.1:0");

    /// <summary>Path of the CA certificate the tests trust (SSL_CERT_FILE).</summary>
    public static string CaCertificatePath => System.IO.Path.Combine(AppContext.BaseDirectory, "standin-ca.crt");

    public static void Register(string host, Func<StandInRequest, StandInResponse> handler) => Hosts[host] = handler;

    public static void Start()
    {
        if (_listener != null)
            return;
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start(256);
        Address = new Uri($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}");
        _ = Task.Run(AcceptLoopAsync);
    }

    private static async Task AcceptLoopAsync()
    {
        while (true)
        {
            var client = await _listener!.AcceptTcpClientAsync();
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private static async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                Stream stream = client.GetStream();
                var head = await ReadHeadAsync(stream);
                if (head is null)
                    return;
                var parts = head[0].Split(' ');
                if (parts[0] == "CONNECT")
                {
                    // The tunnel's port is dropped, so the handler is picked by host name alone,
                    // whatever port the client asked for.
                    var host = parts[1].Split(':')[0];
                    await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                    var tls = new SslStream(stream);
                    await tls.AuthenticateAsServerAsync(CertificateFor(host));
                    stream = tls;
                    head = await ReadHeadAsync(stream);
                    while (head is not null && await HandleAsync(stream, head, host))
                        head = await ReadHeadAsync(stream);
                    return;
                }
                // A plain proxy request names an absolute http:// URL.
                while (head is not null && await HandleAsync(stream, head, null))
                    head = await ReadHeadAsync(stream);
            }
            catch
            {
                // The client went away, refused the certificate or sent something unreadable;
                // there is nobody left to answer.
            }
        }
    }

    /// <summary>Reads one request and answers it; false when the connection should close.</summary>
    private static async Task<bool> HandleAsync(Stream stream, List<string> head, string? tunnelHost)
    {
        var parts = head[0].Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in head.Skip(1))
        {
            var cut = line.IndexOf(':');
            if (cut > 0)
                headers[line[..cut].Trim()] = line[(cut + 1)..].Trim();
        }
        var target = parts[1];
        var host = tunnelHost ?? "";
        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            var uri = new Uri(target);
            host = uri.Host;
            target = uri.PathAndQuery;
        }
        // Only a Content-Length body is read. A chunked request body, which an HTTP/1.1 server has
        // to accept, is not decoded here.
        var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
        await stream.ReadExactlyAsync(body);

        var queryCut = target.IndexOf('?');
        var request = new StandInRequest
        {
            Method = parts[0],
            Host = host,
            Path = Uri.UnescapeDataString(queryCut < 0 ? target : target[..queryCut]),
            Query = queryCut < 0 ? new() : StandInRequest.ParsePairs(target[(queryCut + 1)..]),
            Headers = headers,
            Body = body,
        };
        StandInResponse response;
        try
        {
            response = Hosts.TryGetValue(host, out var handler)
                ? handler(request)
                : StandInResponse.Json(new JsonObject { ["error"] = "no stand-in for " + host }, 502);
        }
        catch (Exception error)
        {
            response = StandInResponse.Json(new JsonObject { ["error"] = error.Message }, 500);
        }

        // The reason phrase is only ever OK or Error, not the standard phrase for the status.
        var headText = $"HTTP/1.1 {response.Status} {(response.Status < 400 ? "OK" : "Error")}\r\n" +
                       $"Content-Type: {response.ContentType}\r\nContent-Length: {response.Body.Length}\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(headText));
        await stream.WriteAsync(response.Body);
        await stream.FlushAsync();
        return !(headers.TryGetValue("Connection", out var connection) && connection.Equals("close", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Reads the request line and headers; null at the end of the stream.</summary>
    private static async Task<List<string>?> ReadHeadAsync(Stream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (!(bytes.Count >= 4 && bytes[^4] == '\r' && bytes[^3] == '\n' && bytes[^2] == '\r' && bytes[^1] == '\n'))
        {
            if (await stream.ReadAsync(one) == 0)
                return null;
            bytes.Add(one[0]);
        }
        return Encoding.ASCII.GetString(bytes.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    private static X509Certificate2 CertificateFor(string host) => Certificates.GetOrAdd(host, name =>
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(name);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var serial = RandomNumberGenerator.GetBytes(12);
        serial[0] &= 0x7F;
        using var signed = request.Create(Authority.Value, Authority.Value.NotBefore, DateTimeOffset.UtcNow.AddDays(30), serial);
        using var withKey = signed.CopyWithPrivateKey(key);
        // A PFX round trip gives a certificate whose key SslStream can use on every platform.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    });

    private static X509Certificate2 LoadAuthority()
    {
        var directory = AppContext.BaseDirectory;
        return X509Certificate2.CreateFromPemFile(System.IO.Path.Combine(directory, "standin-ca.crt"), System.IO.Path.Combine(directory, "standin-ca.key"));
    }
}
