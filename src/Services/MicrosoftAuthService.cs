/*
 * Signs a user in to Minecraft Java through a device code and keeps the resulting session on disk,
 * encrypted with the current user's data protection key. RequestDeviceCodeAsync gets a code, and
 * WaitForLoginAsync polls the token endpoint until the user approves it. The approved access token
 * then runs through CompleteMsaAsync: Xbox user token, XSTS token, Minecraft login, profile, then
 * an ownership check. Save, LoadSaved and EnsureValidAsync persist the session, and
 * EnsureValidAsync renews it through the refresh token when it is near expiry. Every HTTP call
 * goes through SendJsonAsync on one shared client, which turns error bodies into TokenError (OAuth
 * `error` field) or AuthException (readable message).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace GarvoLor.Services;

/// <summary>
/// 原版微软/Minecraft 正版登录认证（设备码 → Xbox Live → XSTS → Minecraft 令牌）。
/// 使用独立的 Http 客户端，交给运行时管理，不手动释放。
/// 失败的请求写进独立的 auth.log，只记方法/路径/状态码。
/// </summary>
public static class MicrosoftAuthService
{
    // 微软应用的客户端 ID；可通过环境变量覆盖
    private static readonly string ClientId =
        string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRAVELIO_MS_CLIENT_ID"))
            ? "YOUR_CLIENT_ID"
            : Environment.GetEnvironmentVariable("BRAVELIO_MS_CLIENT_ID")!.Trim();

    /// <summary>
    /// offline_access is the standard OAuth scope that makes the token endpoint also return a
    /// refresh token, which RefreshAsync later depends on.
    /// </summary>
    private const string Scope = "XboxLive.signin offline_access";
    private const string DeviceCodeUrl = "https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode";
    private const string TokenUrl = "https://login.microsoftonline.com/consumers/oauth2/v2.0/token";
    private const string XboxUserUrl = "https://user.auth.xboxlive.com/user/authenticate";
    private const string XstsUrl = "https://xsts.auth.xboxlive.com/xsts/authorize";
    private const string MinecraftLoginUrl = "https://api.minecraftservices.com/authentication/login_with_xbox";
    private const string MinecraftProfileUrl = "https://api.minecraftservices.com/minecraft/profile";
    private const string CapeActiveUrl = "https://api.minecraftservices.com/minecraft/profile/capes/active";
    private const string EntitlementsUrl = "https://api.minecraftservices.com/entitlements/mcstore";

    /// <summary>认证专用客户端：独立的短超时客户端，交给 .NET 托管，不手动释放。</summary>
    private static HttpClient CreateHttpClient()
    {
        // Redirects are off, so any 3xx reaches SendJsonAsync as a non-success status and becomes
        // the generic HTTP-status AuthException. Pooled connections are dropped after three
        // minutes, so the long-lived static client reconnects and resolves hosts again.
        HttpClient client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(20),
            PooledConnectionLifetime = TimeSpan.FromMinutes(3),
        });
        // When this 90-second limit runs out, the client throws TaskCanceledException, which
        // IsTransient treats as retryable. The 20-second connect timeout can end a request sooner.
        client.Timeout = TimeSpan.FromSeconds(90);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("GarvoLor/1.0");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    /// <summary>
    /// Appends one line stamped with local time (HH:mm:ss). Any I/O failure is swallowed, so
    /// logging can never break a sign-in.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(DataPaths.Logs);
            File.AppendAllText(Path.Combine(DataPaths.Logs, "auth.log"),
                $"{DateTime.Now:HH:mm:ss} {message}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Holds the parsed device-code response; the defaults apply only when the object is built
    /// without those fields.
    /// </summary>
    public sealed class DeviceCodePrompt
    {
        public string UserCode { get; set; } = "";
        public string DeviceCode { get; set; } = "";
        public string VerificationUri { get; set; } = "https://www.microsoft.com/link";
        public int ExpiresIn { get; set; } = 900;
        public int Interval { get; set; } = 5;
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Serialized as-is into the auth file; LoadSaved restores null string fields to these defaults
    /// after deserializing.
    /// </summary>
    public sealed class AuthSession
    {
        public string Name { get; set; } = "";
        public string Uuid { get; set; } = "";
        public string Xuid { get; set; } = "0";
        public string McAccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        /// <summary>
        /// Unix seconds (UTC). A save that lacks this field reads as 0, which EnsureValidAsync
        /// treats as long expired and so refreshes.
        /// </summary>
        public long McTokenExpiresAtUtc { get; set; }
        public string SkinUrl { get; set; } = "";
        public List<CapeInfo> Capes { get; set; } = new();
        public string SavedAtUtc { get; set; } = "";
    }

    /// <summary>Minecraft 档案里的披风：ACTIVE 的是当前穿戴中的那一件。</summary>
    public sealed class CapeInfo
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
        public bool Active { get; set; }
    }

    /// <summary>
    /// Carries a message meant for the user; the catch blocks let it pass through unchanged.
    /// </summary>
    public sealed class AuthException : Exception
    {
        public AuthException(string message) : base(message) { }
    }

    /// <summary>
    /// Holds the OAuth `error` code separately, so callers can branch on values such as
    /// authorization_pending without parsing the message.
    /// </summary>
    private sealed class TokenError : Exception
    {
        public string Code { get; }
        public TokenError(string code, string description) : base(description) => Code = code;
    }

    /// <summary>
    /// Posts straight through PostFormAsync rather than RequestTokenAsync. An error on a
    /// non-success status therefore arrives as TokenError from SendJsonAsync, and ThrowIfError only
    /// catches an `error` field on a 2xx body.
    /// </summary>
    public static async Task<DeviceCodePrompt> RequestDeviceCodeAsync(CancellationToken ct = default)
    {
        JsonNode root = await PostFormAsync(DeviceCodeUrl, new Dictionary<string, string>
        {
            ["client_id"] = ClientId,
            ["scope"] = Scope,
        }, ct);
        ThrowIfError(root, "获取微软登录代码失败");

        string deviceCode = Str(root["device_code"]);
        if (string.IsNullOrWhiteSpace(deviceCode))
        {
            throw new AuthException("微软返回的设备代码为空，请稍后重试");
        }
        // The poll interval has a floor of 3 seconds: a server value of 1 becomes 3, and a missing
        // value becomes 5. expires_in defaults to 900 seconds (15 minutes).
        return new DeviceCodePrompt
        {
            UserCode = Str(root["user_code"]),
            DeviceCode = deviceCode,
            VerificationUri = Str(root["verification_uri"], "https://www.microsoft.com/link"),
            ExpiresIn = (int)Num(root["expires_in"], 900),
            Interval = Math.Max(3, (int)Num(root["interval"], 5)),
            Message = Str(root["message"]),
        };
    }

    /// <summary>
    /// 按设备码轮询令牌端点，直到用户在微软页面完成登录，再走 Xbox → XSTS → Minecraft 链路。
    /// status 可能在非 UI 线程上被调用。
    /// </summary>
    public static async Task<AuthSession> WaitForLoginAsync(DeviceCodePrompt prompt, Action<string> status, CancellationToken ct)
    {
        // A local copy, so the slow_down back-off grows here without touching the prompt. Starting
        // from 5, two slow_down replies give 15.
        int interval = Math.Max(1, prompt.Interval);
        // The deadline is fixed once, from the moment waiting begins, not from when the code was
        // issued.
        DateTime deadline = DateTime.UtcNow.AddSeconds(prompt.ExpiresIn);
        while (true)
        {
            // The wait comes before each poll, so the first request goes out one interval after
            // the call. Cancellation here is outside the try and propagates at once.
            await Task.Delay(TimeSpan.FromSeconds(interval), ct);
            if (DateTime.UtcNow >= deadline)
            {
                throw new AuthException("登录代码已过期，请重新获取代码");
            }
            JsonNode root;
            try
            {
                // While the user has not finished, the endpoint answers with a non-success status
                // and an `error` field, so SendJsonAsync throws TokenError and one of the filtered
                // catches below handles it.
                root = await RequestTokenAsync(new Dictionary<string, string>
                {
                    ["client_id"] = ClientId,
                    ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                    ["device_code"] = prompt.DeviceCode,
                }, ct);
            }
            catch (TokenError te) when (te.Code == "authorization_pending")
            {
                // The user has not approved yet; poll again after the same interval.
                continue;
            }
            catch (TokenError te) when (te.Code == "slow_down")
            {
                // The service asks for a longer gap; RFC 8628 adds five seconds each time.
                interval += 5;
                continue;
            }
            catch (TokenError te)
            {
                // Any other OAuth error ends the wait, with a message chosen from the code; only
                // the code is logged.
                Log($"device code poll error {te.Code}");
                throw new AuthException(te.Code switch
                {
                    "expired_token" => "登录代码已过期，请重新获取代码",
                    "authorization_declined" or "access_denied" => "你在微软页面拒绝了授权，登录已取消",
                    _ => "微软登录失败，请重新获取代码后再试",
                });
            }
            catch (Exception ex) when (IsTransient(ex) && !ct.IsCancellationRequested)
            {
                // A network blip while the user is still typing the code keeps the wait going.
                status?.Invoke("网络不稳定，正在重试…");
                continue;
            }

            // A 2xx body without an access token cannot continue the chain.
            string msAccess = Str(root["access_token"]);
            if (string.IsNullOrWhiteSpace(msAccess))
            {
                throw new AuthException("微软没有返回访问令牌，请重新登录");
            }
            status?.Invoke("已授权，正在验证 Xbox 与 Minecraft 账户…");
            // A missing refresh token becomes an empty string and is stored that way, which later
            // makes EnsureValidAsync demand a new login once the Minecraft token expires.
            return await CompleteMsaWithRetryAsync(msAccess, Str(root["refresh_token"]), status, ct);
        }
    }

    /// <summary>
    /// Xbox 链路的传输阶段偶发失败（服务抖动、本机 TLS 握手失败等）时重试；
    /// 拿到结构化响应（无效令牌 / TokenError / 链路错误）的不重试。
    /// </summary>
    private static async Task<AuthSession> CompleteMsaWithRetryAsync(
        string msAccess, string refresh, Action<string>? status, CancellationToken ct)
    {
        // Only transport failures are retried. With 3 attempts the delays are 1500 ms after the
        // first failure and 3000 ms after the second; the third failure falls through to the
        // exhausted error.
        const int maxAttempts = 3;
        Exception? last = null;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                return await CompleteMsaAsync(msAccess, refresh, ct);
            }
            catch (AuthException)
            {
                // Structured failures (missing Xbox token, XSTS error, missing profile or
                // entitlement) already carry a user message and are never retried.
                throw;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // This must come before the transient filter, because TaskCanceledException also
                // matches IsTransient and would otherwise be retried after the caller cancelled.
                throw;
            }
            catch (TokenError te)
            {
                // TokenError here comes from an `error` field on a Minecraft or Xbox response; it
                // is logged and replaced with a fixed message.
                Log($"minecraft auth token error {te.Code}: {te.Message}");
                throw new AuthException("Minecraft 登录被拒绝，请确认账户已拥有 Java 版");
            }
            catch (Exception ex) when (IsTransient(ex))
            {
                last = ex;
                Log($"minecraft auth transient {ex.GetType().Name}: {ex.Message}");
                if (attempt < maxAttempts - 1)
                {
                    status?.Invoke("Xbox 服务连接失败，正在重试…");
                    // The delay honours the token, so cancelling during back-off ends the retry
                    // loop at once.
                    await Task.Delay(1500 * (attempt + 1), ct);
                }
            }
            catch (Exception ex)
            {
                Log($"minecraft auth failed {ex.GetType().Name}: {ex.Message}");
                throw new AuthException("正版登录失败，请稍后重试");
            }
        }
        // Reached only after every attempt failed transiently; `last` then holds the third
        // failure.
        Log($"minecraft auth exhausted {last?.GetType().Name}: {last?.Message}");
        throw new AuthException("无法连接 Xbox 服务，请检查网络或代理后重试");
    }

    /// <summary>
    /// TaskCanceledException covers both HttpClient timeouts and cancellation, so callers check the
    /// token themselves where that matters.
    /// </summary>
    private static bool IsTransient(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or IOException;

    public static AuthSession? LoadSaved()
    {
        try
        {
            if (!File.Exists(AuthFile))
            {
                return null;
            }
            // Decode handles all three file formats. An unreadable file, bad Base64 or a failed
            // decrypt all land in the catch and yield null, as if no one had signed in.
            AuthSession? session = JsonSerializer.Deserialize<AuthSession>(Decode(File.ReadAllText(AuthFile)));
            if (session == null)
            {
                return null;
            }
            // The deserializer writes null when the JSON holds an explicit null, so each field is
            // reset to its default.
            session.Name ??= "";
            session.Uuid ??= "";
            session.Xuid ??= "0";
            session.McAccessToken ??= "";
            session.RefreshToken ??= "";
            session.SkinUrl ??= "";
            session.Capes ??= new List<CapeInfo>();
            // xuid 在 Minecraft 访问令牌（JWT）的载荷里，这样老存档也能离线补出来
            // A save without the field holds the default "0", which is recovered the same way.
            if (string.IsNullOrWhiteSpace(session.Xuid) || session.Xuid == "0")
            {
                session.Xuid = ReadXuidFromJwt(session.McAccessToken) is { Length: > 0 } xuid ? xuid : "0";
            }
            return session;
        }
        catch
        {
            // Any load failure is reported as no saved session rather than as an error.
            return null;
        }
    }

    public static void Save(AuthSession session)
    {
        try
        {
            // Sortable format without an offset, taken from UTC time.
            session.SavedAtUtc = DateTime.UtcNow.ToString("s");
            string json = JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true });
            Directory.CreateDirectory(DataPaths.LauncherRoot);
            // Writing to a side file first and then moving it over auth.json means an interrupted
            // write leaves the previous file intact.
            string tmp = AuthFile + ".tmp";
            File.WriteAllText(tmp, Encode(json));
            // If Encode throws because data protection is unavailable, the outer catch swallows it
            // and nothing is written, so the session lasts only in memory.
            File.Move(tmp, AuthFile, true);
        }
        catch { }
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(AuthFile))
            {
                File.Delete(AuthFile);
            }
        }
        catch { }
    }

    /// <summary>返回一份可直接用于启动的会话；Minecraft 令牌过期时自动用刷新令牌续上。</summary>
    public static async Task<AuthSession> EnsureValidAsync(CancellationToken ct = default)
    {
        AuthSession? session = LoadSaved();
        // A file that exists but has no Minecraft token counts as signed out.
        if (session == null || string.IsNullOrWhiteSpace(session.McAccessToken))
        {
            throw new AuthException("正版登录状态已失效，请到个人主页重新登录");
        }
        // The token is reused only while more than 5 minutes remain. A token expiring in 4 minutes
        // is refreshed now, so it cannot run out during launch.
        if (DateTimeOffset.FromUnixTimeSeconds(session.McTokenExpiresAtUtc) > DateTimeOffset.UtcNow.AddMinutes(5))
        {
            return session;
        }
        if (string.IsNullOrWhiteSpace(session.RefreshToken))
        {
            throw new AuthException("正版登录令牌已过期，请重新登录");
        }
        try
        {
            // The refreshed session replaces the file only after the whole chain succeeds; if it
            // fails, the old file stays.
            AuthSession fresh = await RefreshAsync(session.RefreshToken, ct);
            Save(fresh);
            return fresh;
        }
        // 取消必须原样往上传，否则调用方的超时判定会把用户主动发起的任务当成"连接失败"
        catch (OperationCanceledException)
        {
            throw;
        }
        // 已是带明文消息的正版登录错误，原样上浮
        catch (AuthException)
        {
            throw;
        }
        catch (TokenError)
        {
            // TokenError here means the refresh token was rejected, for example revoked or
            // expired, so the user has to sign in again.
            throw new AuthException("正版登录已过期，请到个人主页重新登录");
        }
        catch (Exception)
        {
            // Network and other failures are not retried here, unlike the interactive path through
            // CompleteMsaWithRetryAsync.
            throw new AuthException("无法连接 Xbox 服务，请检查网络后重试");
        }
    }

    private static async Task<AuthSession> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        JsonNode root = await RequestTokenAsync(new Dictionary<string, string>
        {
            ["client_id"] = ClientId,
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["scope"] = Scope,
        }, ct);
        // A missing access token ends the refresh with a re-login message.
        string msAccess = Str(root["access_token"]);
        string newRefresh = Str(root["refresh_token"]);
        if (string.IsNullOrWhiteSpace(msAccess))
        {
            throw new AuthException("正版登录已过期，请重新登录");
        }
        // If the server does not rotate the refresh token, the old one is kept.
        return await CompleteMsaAsync(msAccess, newRefresh.Length > 0 ? newRefresh : refreshToken, ct);
    }

    /// <summary>
    /// 认证文件的包络：BRAVELIO1:Base64(DPAPI) / BRAVELIO0:Base64(明文，兼容旧存档) / 裸 JSON（更老的版本）。
    /// 绝不把令牌明文写进账户文件。
    /// </summary>
    private static string Decode(string raw)
    {
        // Both prefixes are 10 characters, so raw[10..] is the Base64 payload. A
        // plaintext-envelope file is read here and rewritten encrypted by the next Save.
        if (raw.StartsWith("BRAVELIO0:", StringComparison.Ordinal))
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(raw[10..]));
        }
        if (raw.StartsWith("BRAVELIO1:", StringComparison.Ordinal))
        {
            // Unprotect uses the CurrentUser scope, so a file written under another Windows
            // account fails here, and LoadSaved returns null.
            byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(raw[10..]), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        // Text without either prefix is taken as bare JSON.
        return raw;
    }

    private static string Encode(string json)
    {
        try
        {
            // Only the encrypted envelope is ever produced; the plaintext prefix is read but never
            // written.
            byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return "BRAVELIO1:" + Convert.ToBase64String(protectedBytes);
        }
        catch
        {
            // 非 Windows 等环境 DPAPI 不可用 → 拒绝明文落盘
            throw new InvalidOperationException("系统加密不可用，已拒绝明文保存登录凭据");
        }
    }

    private static async Task<AuthSession> CompleteMsaAsync(string msAccessToken, string refreshToken, CancellationToken ct)
    {
        // The Xbox user token's own uhs is discarded; the one paired with the XSTS token is used
        // below.
        var (xblToken, _, xuidFromXbl) = await XboxUserAuthAsync(msAccessToken, ct);
        var (xstsToken, uhs, xuidFromXsts) = await XstsAsync(xblToken, ct);

        // The identity token combines the XSTS user hash and the XSTS token in the form "XBL3.0
        // x={uhs};{token}".
        JsonNode mcLogin = await PostJsonAsync(MinecraftLoginUrl, new JsonObject
        {
            ["identityToken"] = $"XBL3.0 x={uhs};{xstsToken}",
        }, ct);
        ThrowIfError(mcLogin, "登录 Minecraft 服务失败");

        string mcAccess = Str(mcLogin["access_token"]);
        if (string.IsNullOrWhiteSpace(mcAccess))
        {
            throw new AuthException("Minecraft 服务没有返回访问令牌，请重新登录");
        }
        // If expires_in is missing or not numeric, 86400 seconds (24 hours) is assumed.
        double expiresIn = Num(mcLogin["expires_in"], 86400);

        // The profile is fetched before the ownership check, so an account without a Java profile
        // fails with the profile message first.
        JsonNode profile = await GetMinecraftProfileAsync(mcAccess, ct);
        await EnsureOwnsJavaAsync(mcAccess, ct);

        // xuid 优先取自 Minecraft 访问令牌自身（JWT 载荷里的 xuid 声明），否则回退到 XSTS / Xbox 的声明
        string xuid = ReadXuidFromJwt(mcAccess);
        // The Uuid has its hyphens removed. The xuid comes from the Minecraft token claim first,
        // then from XSTS, then from the Xbox user token, and the first non-empty one wins.
        return new AuthSession
        {
            Name = Str(profile["name"]),
            Uuid = Str(profile["id"]).Replace("-", ""),
            Xuid = xuid.Length > 0 ? xuid : xuidFromXsts.Length > 0 ? xuidFromXsts : xuidFromXbl,
            McAccessToken = mcAccess,
            RefreshToken = refreshToken,
            McTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(expiresIn).ToUnixTimeSeconds(),
            SkinUrl = ReadSkinUrl(profile),
            Capes = ReadCapes(profile),
        };
    }

    /// <summary>从 Minecraft 访问令牌（JWT）的载荷里读 xuid 声明。</summary>
    private static string ReadXuidFromJwt(string token)
    {
        try
        {
            // A JWT is header.payload.signature; with fewer than two parts there is no payload,
            // and the result is "".
            string[] parts = (token ?? "").Split('.');
            if (parts.Length < 2)
            {
                return "";
            }
            // Turns the base64url alphabet into standard Base64 so Convert can read it.
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of 4: a 22-character payload has remainder 2 and gets "==". A
            // non-JSON payload or a non-string xuid throws, and the catch returns "".
            while (payload.Length % 4 != 0)
            {
                payload += "=";
            }
            using JsonDocument doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            return doc.RootElement.TryGetProperty("xuid", out JsonElement xuid) ? (xuid.GetString() ?? "") : "";
        }
        catch
        {
            return "";
        }
    }

    private static async Task<(string token, string uhs, string xuid)> XboxUserAuthAsync(string msa, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, XboxUserUrl);
        req.Headers.TryAddWithoutValidation("x-xbl-contract-version", "1");
        // The Microsoft access token is sent as an RPS ticket with the "d=" prefix, in exchange
        // for an Xbox user token.
        req.Content = JsonContent(new JsonObject
        {
            ["Properties"] = new JsonObject
            {
                ["AuthMethod"] = "RPS",
                ["SiteName"] = "user.auth.xboxlive.com",
                ["RpsTicket"] = "d=" + msa,
            },
            ["RelyingParty"] = "http://auth.xboxlive.com",
            ["TokenType"] = "JWT",
        });
        JsonNode root = await SendJsonAsync(req, ct);
        string token = Str(root["Token"]);
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new AuthException("Xbox Live 未返回令牌，请确认该微软账户已创建 Xbox 档案");
        }
        // uhs and xid are read from DisplayClaims.xui[0]; each is "" when missing.
        return (token, Xui(root, "uhs"), Xui(root, "xid"));
    }

    private static async Task<(string token, string uhs, string xuid)> XstsAsync(string xblToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, XstsUrl);
        req.Headers.TryAddWithoutValidation("x-xbl-contract-version", "1");
        req.Content = JsonContent(new JsonObject
        {
            ["Properties"] = new JsonObject
            {
                ["UserTokens"] = new JsonArray(xblToken),
                ["SandboxId"] = "RETAIL",
            },
            ["RelyingParty"] = "rp://api.minecraftservices.com/",
            ["TokenType"] = "JWT",
        });
        JsonNode root = await SendJsonAsync(req, ct);
        string token = Str(root["Token"]);
        if (string.IsNullOrWhiteSpace(token))
        {
            // A 2xx reply without a token is mapped through its XErr code; a missing XErr gives 0
            // and the generic message.
            throw new AuthException(XstsMessage((long)Num(root["XErr"])));
        }
        return (token, Xui(root, "uhs"), Xui(root, "xid"));
    }

    /// <summary>GET /minecraft/profile —— 名称、UUID、皮肤、披风。</summary>
    private static async Task<JsonNode> GetMinecraftProfileAsync(string accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, MinecraftProfileUrl);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        JsonNode profile = await SendJsonAsync(req, ct);
        // A profile without both id and name is treated as having no Java edition. An account
        // without one can also fail earlier in SendJsonAsync if the endpoint answers with an error
        // status.
        if (string.IsNullOrWhiteSpace(Str(profile["id"])) || string.IsNullOrWhiteSpace(Str(profile["name"])))
        {
            throw new AuthException("该微软账户没有可用的 Minecraft: Java Edition 档案");
        }
        return profile;
    }

    /// <summary>刷新一份会话的皮肤与披风（返回同一会话）。</summary>
    public static async Task<AuthSession> RefreshProfileAsync(AuthSession session, CancellationToken ct = default)
    {
        // Mutates and returns the passed session without saving it; persisting is up to the
        // caller.
        JsonNode profile = await GetMinecraftProfileAsync(session.McAccessToken, ct);
        session.SkinUrl = ReadSkinUrl(profile);
        session.Capes = ReadCapes(profile);
        return session;
    }

    /// <summary>PUT capeId 穿戴披风；DELETE =（capeId 为空）摘下披风。成功后返回刷新过 capes 列表的会话。</summary>
    public static async Task<AuthSession> SetCapeAsync(AuthSession session, string capeId, CancellationToken ct = default)
    {
        // An empty or whitespace capeId selects DELETE with no body, which removes the active
        // cape.
        var method = string.IsNullOrWhiteSpace(capeId) ? HttpMethod.Delete : HttpMethod.Put;
        using var req = new HttpRequestMessage(method, CapeActiveUrl);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.McAccessToken);
        if (!string.IsNullOrWhiteSpace(capeId))
        {
            req.Content = JsonContent(new JsonObject { ["capeId"] = capeId });
        }
        JsonNode root = await SendJsonAsync(req, ct);
        // 响应带披风列表时以它为准，否则在本地归一化
        if (root["capes"] is JsonArray)
        {
            // When the response lists capes, the skin URL is also re-read from it, since it is
            // shaped like a profile.
            session.SkinUrl = ReadSkinUrl(root);
            session.Capes = ReadCapes(root);
        }
        else
        {
            // Local fallback: after a DELETE no cape matches the empty id, because ReadCapes keeps
            // only non-empty ids, so every cape ends up inactive.
            foreach (CapeInfo cape in session.Capes)
            {
                cape.Active = cape.Id == capeId;
            }
        }
        return session;
    }

    /// <summary>
    /// 通过 entitlements 确认账户拥有 Minecraft: Java Edition；探测本身失败时放行。
    /// </summary>
    private static async Task EnsureOwnsJavaAsync(string accessToken, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, EntitlementsUrl);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            JsonNode root = await SendJsonAsync(req, ct);
            // The check blocks only when it finds a non-empty items list with no matching entry; a
            // missing or empty list lets the login through.
            if (root["items"] is not JsonArray items)
            {
                // 没有 items 字段时当作有权限
                return;
            }
            if (items.Count == 0)
            {
                // 没有任何权限条目时同样放行
                return;
            }
            // A case-insensitive substring match, so any entry whose name contains either marker
            // counts as owning the game.
            bool ownsGame = items.Any(i =>
            {
                string name = Str(i?["name"]);
                return name.Contains("product_minecraft", StringComparison.OrdinalIgnoreCase)
                       || name.Contains("game_minecraft", StringComparison.OrdinalIgnoreCase);
            });
            if (!ownsGame)
            {
                throw new AuthException("该微软账户未拥有 Minecraft: Java Edition，无法使用正版启动");
            }
        }
        catch (AuthException)
        {
            // This also rethrows AuthException raised by SendJsonAsync for an error status that
            // carries a message, so not every probe failure is let through; only other exception
            // types are swallowed.
            throw;
        }
        catch
        {
            // entitlements 自身有问题时宁可放行启动，也不因探测失败把老账户锁在门外
        }
    }

    private static string ReadSkinUrl(JsonNode profile)
    {
        if (profile["skins"] is not JsonArray skins)
        {
            return "";
        }
        // Prefers the skin whose state is ACTIVE, in any case; otherwise it takes the first skin.
        // An empty array gives "".
        JsonNode? skin = skins.FirstOrDefault(s => Str(s?["state"]).Equals("ACTIVE", StringComparison.OrdinalIgnoreCase))
                         ?? skins.FirstOrDefault();
        return Str(skin?["url"]);
    }

    private static List<CapeInfo> ReadCapes(JsonNode profile)
    {
        var capes = new List<CapeInfo>();
        if (profile["capes"] is not JsonArray list)
        {
            return capes;
        }
        foreach (JsonNode? c in list)
        {
            // Entries without an id are skipped, so SetCapeAsync always has an id to send back.
            string id = Str(c?["id"]);
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }
            // A missing alias falls back to a generic display name.
            string alias = Str(c?["alias"]);
            capes.Add(new CapeInfo
            {
                Id = id,
                Name = string.IsNullOrWhiteSpace(alias) ? "Minecraft 披风" : alias,
                Url = Str(c?["url"]),
                Active = Str(c?["state"]).Equals("ACTIVE", StringComparison.OrdinalIgnoreCase),
            });
        }
        return capes;
    }

    private static async Task<JsonNode> RequestTokenAsync(
        Dictionary<string, string> form, CancellationToken ct)
    {
        // This covers a 2xx body that still holds an `error` field; non-success statuses with one
        // have already become TokenError inside SendJsonAsync.
        JsonNode root = await PostFormAsync(TokenUrl, form, ct);
        string error = Str(root["error"]);
        if (error.Length > 0)
        {
            throw new TokenError(error, Str(root["error_description"]));
        }
        return root;
    }

    private static async Task<JsonNode> PostFormAsync(string url, Dictionary<string, string> form, CancellationToken ct)
    {
        // The form dictionary is URL-encoded as the body; the request is disposed once the
        // response is read.
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new FormUrlEncodedContent(form),
        };
        return await SendJsonAsync(req, ct);
    }

    private static async Task<JsonNode> PostJsonAsync(string url, JsonObject body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent(body) };
        return await SendJsonAsync(req, ct);
    }

    /// <summary>
    /// Serializes the node to compact JSON with a UTF-8 application/json content type.
    /// </summary>
    private static HttpContent JsonContent(JsonObject body) =>
        new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

    private static async Task<JsonNode> SendJsonAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // 只记方法 + 路径 + 状态码；请求/响应体里含访问令牌，绝不能进日志
        string path = req.RequestUri?.AbsolutePath ?? "";
        try
        {
            using HttpResponseMessage resp = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
            // The whole body is read before the status is checked, so error details stay
            // available.
            string text = await resp.Content.ReadAsStringAsync(ct);
            // Only the method, path and numeric status are logged. A failed request is logged a
            // second time in the catch below, with the exception type.
            Log($"{req.Method} {path} -> {(int)resp.StatusCode}");
            JsonNode? node = null;
            try
            {
                // A body that is blank or not JSON leaves node null, which on a non-success status
                // leads to the generic HTTP message.
                node = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            }
            catch { }

            // Error fields are checked in a fixed order: an OAuth `error` gives TokenError, then
            // errorMessage, then message, then a positive XErr. For example, a 400 with
            // {"error":"authorization_pending"} becomes TokenError("authorization_pending", ...).
            if (!resp.IsSuccessStatusCode)
            {
                // 这些错误消息不含令牌，可以回给调用方展示
                if (node != null)
                {
                    string error = Str(node["error"]);
                    string errorDesc = Str(node["error_description"]);
                    string message = Str(node["message"]);
                    string errorMessage = Str(node["errorMessage"]); // Minecraft 端点用这个字段，别把它丢掉
                    if (error.Length > 0)
                    {
                        throw new TokenError(error, errorDesc.Length > 0 ? errorDesc : message);
                    }
                    if (errorMessage.Length > 0)
                    {
                        throw new AuthException(errorMessage);
                    }
                    if (message.Length > 0)
                    {
                        throw new AuthException(message);
                    }
                    long xerr = (long)Num(node["XErr"]);
                    if (xerr > 0)
                    {
                        throw new AuthException(XstsMessage(xerr));
                    }
                }
                // Reached when the error body is missing, unparsable or has none of the known
                // fields.
                throw new AuthException($"认证服务返回 HTTP {(int)resp.StatusCode}，请稍后重试");
            }
            // An empty 2xx body becomes an empty object, so callers index it safely and get null
            // fields.
            return node ?? new JsonObject();
        }
        catch (Exception ex)
        {
            // Rethrows the original exception unchanged after logging, so catch filters higher up
            // still see its real type.
            Log($"{req.Method} {path} failed {ex.GetType().Name}: {ex.Message}");
            throw;
        }
    }

    private static string Xui(JsonNode root, string key)
    {
        try
        {
            // Any level may be missing, which null-conditionals turn into "". The catch covers
            // shapes that throw on indexing, such as xui not being an array.
            return Str(root["DisplayClaims"]?["xui"]?[0]?[key]);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Codes without an entry get the generic Xbox failure message.
    /// </summary>
    private static string XstsMessage(long xerr) => xerr switch
    {
        2148916233 => "该微软账户没有 Xbox 档案，请先在 Xbox 官网创建一个档案",
        2148916235 => "Xbox 服务在你的地区不可用，请更换网络后重试",
        2148916236 or 2148916237 => "该账户所在地区需要完成年龄验证，请先在 Xbox 官网处理",
        2148916238 => "这是未成年账户，需要家长同意后才能登录 Minecraft",
        _ => "Xbox 授权失败，请确认账户状态后重试",
    };

    /// <summary>
    /// Only a non-empty `error` field counts; error_description is preferred over the fallback
    /// text.
    /// </summary>
    private static void ThrowIfError(JsonNode root, string fallback)
    {
        if (Str(root["error"]).Length == 0)
        {
            return;
        }
        string desc = Str(root["error_description"]);
        throw new AuthException(desc.Length > 0 ? desc : fallback);
    }

    private static string Str(JsonNode? node, string fallback = "")
    {
        // JSON null and a missing node both give the fallback.
        if (node == null || node.GetValueKind() == JsonValueKind.Null)
        {
            return fallback;
        }
        // A string value comes back without quotes, and numbers and booleans as their JSON text,
        // so a numeric "id" still reads as text.
        return node.ToString();
    }

    private static double Num(JsonNode? node, double fallback = 0)
    {
        try
        {
            // The explicit cast throws when the value is not a JSON number (for example "900" as a
            // string), and the catch then returns the fallback.
            return node == null || node.GetValueKind() == JsonValueKind.Null ? fallback : (double)node;
        }
        catch
        {
            return fallback;
        }
    }

    private static bool Bool(JsonNode? node)
    {
        try
        {
            // Missing, null or non-boolean values all give false, the last through the catch.
            return node != null && node.GetValueKind() != JsonValueKind.Null && (bool)node;
        }
        catch
        {
            return false;
        }
    }

    // 认证专用客户端（见 CreateHttpClient 的注释），不手动释放
    private static readonly HttpClient Http = CreateHttpClient();
    /// <summary>
    /// The path is computed once, when the type initializes, from DataPaths.LauncherRoot; Save
    /// writes its temporary file next to it.
    /// </summary>
    private static readonly string AuthFile = Path.Combine(DataPaths.LauncherRoot, "auth.json");
}
