/*
 * Tests the Microsoft sign-in in MicrosoftAuthService against a MicrosoftAccounts service, which
 * holds accounts and records every request it receives. A login requests a device code, approves
 * it on the service for an account, then waits on WaitForLoginAsync for the resulting AuthSession;
 * SignInAsync wraps those steps for tests that only need a session. EnsureValidAsync reads the
 * session saved in auth.json, so the refresh test seeds that file with WriteSaved and deletes it
 * at the end. TokenPolls counts requests to the token endpoint, which lets a test see how many
 * times the login polled.
 */
using System.Text.Json;
using GarvoLor.Services;
using StandIns;
using static GarvoLor.Services.MicrosoftAuthService;

namespace GarvoLor.Tests;

/// <summary>Microsoft sign-in: device code, the Xbox chain, entitlement, refresh of a saved session, capes.</summary>
public class MicrosoftAuthTests
{
    /// <summary>
    /// The file EnsureValidAsync loads the saved session from; WriteSaved writes it here.
    /// </summary>
    private static readonly string AuthFile = Path.Combine(DataPaths.LauncherRoot, "auth.json");
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own service and its
    /// own request log.
    /// </summary>
    private readonly MicrosoftAccounts _ms = MicrosoftAccounts.Serve();

    [Fact]
    public async Task Login_ApprovedCodeGivesSession_PendingThenExpiredCodeIsRefused()
    {
        // The service advertises a 1 s polling interval, which lets the test check that the prompt
        // raises it to 3 s.
        _ms.Interval = 1;
        var alice = _ms.CreateAccount("Alice");
        // Only the second skin is active, and the session's SkinUrl is expected to be that one,
        // not the first.
        alice.Skins.Add(new("https://textures.minecraft.net/texture/old", false));
        alice.Skins.Add(new("https://textures.minecraft.net/texture/now", true));
        alice.Capes.Add(new("cape-1", "Migrator", "https://textures.minecraft.net/texture/cape"));
        alice.ActiveCape = "cape-1";

        var prompt = await RequestDeviceCodeAsync();
        // The service asked for 1 s; the launcher never polls more often than every 3 s.
        Assert.Equal(3, prompt.Interval);
        _ms.Approve(prompt.UserCode, alice);
        var session = await WaitForLoginAsync(prompt, _ => { }, CancellationToken.None);

        Assert.Equal(("Alice", alice.Uuid, alice.Xuid), (session.Name, session.Uuid, session.Xuid));
        Assert.Same(alice, _ms.AccountFor(session.McAccessToken));
        // The Minecraft token is expected to last 86400 s from issue, so the seconds left at this
        // point fall between 86300 and 86400 as long as the login took under 100 s.
        Assert.InRange(session.McTokenExpiresAtUtc - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 86300, 86400);
        Assert.Equal("https://textures.minecraft.net/texture/now", session.SkinUrl);
        var cape = Assert.Single(session.Capes);
        Assert.Equal(("cape-1", "Migrator", true), (cape.Id, cape.Name, cape.Active));

        // A second code: the first poll is answered "pending", then the code expires.
        var late = await RequestDeviceCodeAsync();
        // Lowered after the prompt was built, so the login polls every second instead of at the 3
        // s minimum.
        late.Interval = 1;
        // Not awaited yet: the login keeps polling in the background while the loop below watches
        // the request count.
        var wait = WaitForLoginAsync(late, _ => { }, CancellationToken.None);
        var polls = TokenPolls();
        // Waits at most 200 × 25 ms = 5 s for the first token poll to reach the service.
        for (var i = 0; i < 200 && TokenPolls() == polls; i++)
            await Task.Delay(25);
        // Exactly one poll so far, and it was answered pending because this code was never
        // approved.
        Assert.Equal(polls + 1, TokenPolls());
        // Expiring the code only after that first poll makes the second poll the one that reports
        // expiry.
        _ms.Expire(late.UserCode);
        var ex = await Assert.ThrowsAsync<AuthException>(() => wait);
        Assert.Equal("登录代码已过期，请重新获取代码", ex.Message);
        // The login stops after the poll that saw the expiry; it makes no further request.
        Assert.Equal(polls + 2, TokenPolls());
    }

    [Fact]
    public async Task Login_AccountsThatCannotPlay_AreRefusedWithTheReason()
    {
        // The account signs in but does not own the game, so the entitlement check refuses it.
        var visitor = _ms.CreateAccount("Visitor", ownsGame: false);
        var ex = await Assert.ThrowsAsync<AuthException>(() => SignInAsync(visitor));
        Assert.Equal("该微软账户未拥有 Minecraft: Java Edition，无法使用正版启动", ex.Message);

        // The account has no Xbox profile, so the refusal comes from the Xbox part of the chain.
        var newcomer = _ms.CreateAccount("Newcomer", hasXboxProfile: false);
        ex = await Assert.ThrowsAsync<AuthException>(() => SignInAsync(newcomer));
        Assert.Equal("该微软账户没有 Xbox 档案，请先在 Xbox 官网创建一个档案", ex.Message);
    }

    [Fact]
    public async Task EnsureValid_KeepsValidSession_RefreshesOneAboutToExpire()
    {
        var bob = _ms.CreateAccount("Bob");
        var saved = await SignInAsync(bob);
        try
        {
            WriteSaved(saved);
            // A session with about 24 h left must be returned as it is, with no request to the
            // service.
            var requests = _ms.Requests.Count;
            Assert.Equal(saved.McAccessToken, (await EnsureValidAsync()).McAccessToken);
            Assert.Equal(requests, _ms.Requests.Count);

            // Four minutes of lifetime is close enough to expiry that EnsureValidAsync refreshes
            // the session.
            saved.McTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(4).ToUnixTimeSeconds();
            WriteSaved(saved);
            var fresh = await EnsureValidAsync();
            // The refreshed tokens are new, but they still belong to the same account.
            Assert.Same(bob, _ms.AccountFor(fresh.McAccessToken));
            Assert.NotEqual(saved.McAccessToken, fresh.McAccessToken);
            Assert.NotEqual(saved.RefreshToken, fresh.RefreshToken);
            Assert.Equal(("Bob", bob.Uuid, bob.Xuid), (fresh.Name, fresh.Uuid, fresh.Xuid));
            Assert.True(fresh.McTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddHours(23).ToUnixTimeSeconds());

            // A refresh token the service no longer honours sends the user back to sign in.
            saved.RefreshToken = "revoked";
            WriteSaved(saved);
            var ex = await Assert.ThrowsAsync<AuthException>(() => EnsureValidAsync());
            Assert.Equal("正版登录已过期，请到个人主页重新登录", ex.Message);
        }
        finally
        {
            // Removes the seeded session so later tests do not find a saved login.
            if (File.Exists(AuthFile))
                File.Delete(AuthFile);
        }
    }

    [Fact]
    public async Task Cape_SetThenHidden()
    {
        var carol = _ms.CreateAccount("Carol");
        carol.Capes.Add(new("cape-a", "Migrator", "https://textures.minecraft.net/texture/a"));
        carol.Capes.Add(new("cape-b", "Vanilla", "https://textures.minecraft.net/texture/b"));
        var session = await SignInAsync(carol);
        // Signing in when the account has no active cape leaves every cape in the session
        // inactive.
        Assert.DoesNotContain(session.Capes, c => c.Active);

        // SetCapeAsync changes the active cape both on the service's account and in session.Capes.
        await SetCapeAsync(session, "cape-b");
        Assert.Equal("cape-b", carol.ActiveCape);
        Assert.Equal(["cape-b"], session.Capes.Where(c => c.Active).Select(c => c.Id));

        // An empty id hides the cape: the account ends with no active cape, and both capes remain
        // listed as inactive.
        await SetCapeAsync(session, "");
        Assert.Null(carol.ActiveCape);
        Assert.Equal(2, session.Capes.Count);
        Assert.DoesNotContain(session.Capes, c => c.Active);
    }

    /// <summary>A completed login with one poll; the login test keeps the service's own interval.</summary>
    private async Task<AuthSession> SignInAsync(MicrosoftAccounts.Account account)
    {
        var prompt = await RequestDeviceCodeAsync();
        _ms.Approve(prompt.DeviceCode, account);
        // Set after the request so the approved code is picked up within a second rather than
        // after the 3 s minimum.
        prompt.Interval = 1;
        return await WaitForLoginAsync(prompt, _ => { }, CancellationToken.None);
    }

    /// <summary>
    /// Matches on the path suffix, so every token request made in the test is counted, from any
    /// login.
    /// </summary>
    private int TokenPolls() => _ms.Requests.Count(r => r.EndsWith("/oauth2/v2.0/token"));

    // Save refuses to write without DPAPI, so the saved session is seeded in the plain "BRAVELIO0:" envelope older versions wrote.
    private static void WriteSaved(AuthSession session)
    {
        // The launcher folder may not exist yet if nothing has saved to it in this run.
        Directory.CreateDirectory(DataPaths.LauncherRoot);
        File.WriteAllText(AuthFile, "BRAVELIO0:" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(session)));
    }
}
