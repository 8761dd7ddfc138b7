using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GarvoLor.Services
{
    /// <summary>
    /// "Auto/smart" server-entry detection: compare the IPv6 entry vs the
    /// IPv4 entry with real TCP connects and pick the faster one.
    ///
    /// Selection rule: IPv6 is kept unless its latency is more than
    /// 20 % + 15 ms larger than IPv4's. If only one entry answers, that one
    /// is used.
    /// </summary>
    public static class EndpointSelector
    {
        // Fixed addresses.
        public const string Ipv6Address = "mc6.play.example:25565";
        public const string Ipv4Address = "relay.example:26122";

        private const string Ipv6Host = "mc6.play.example";
        private const int Ipv6Port = 25565;
        private const string Ipv4Host = "relay.example";
        private const int Ipv4Port = 26122;

        private const int TimeoutMs = 2500;
        /// <summary>
        /// Each attempt has its own 2500 ms timeout, so one unreachable endpoint can take about 5
        /// s, plus DNS time.
        /// </summary>
        private const int Attempts = 2;

        // Cache freshness: a valid choice is reused without re-probing for up
        // to this long.
        private static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(2);

        // Background-refresh cadence used by `WarmPeriodic`.
        private static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(60);

        // In-memory memo + on-disk snapshot. A snapshot from a previous
        // session is loaded as already stale, so it is used immediately and
        // re-probed in the background.
        private static readonly object CacheSync = new();
        private static Choice? _cached;
        private static DateTime _cachedAtUtc = DateTime.MinValue;
        /// <summary>
        /// Shares the first probe among concurrent callers while nothing is cached yet;
        /// RefreshAsync clears it when it finishes.
        /// </summary>
        private static Task<Choice?>? _inflight;
        private static bool _periodicStarted;
        private static readonly string CacheFile =
            System.IO.Path.Combine(DataPaths.Config, "endpoint-cache.json");

        static EndpointSelector()
        {
            try
            {
                if (System.IO.File.Exists(CacheFile))
                {
                    _cached = JsonSerializer.Deserialize<Choice>(
                        System.IO.File.ReadAllText(CacheFile));
                    if (_cached != null)
                    {
                        // Any elapsed time then exceeds FreshFor, so the first GetAsync returns
                        // this snapshot and starts a refresh. AtUtc keeps the value that was saved
                        // to disk.
                        _cachedAtUtc = DateTime.UtcNow - FreshFor;
                    }
                }
            }
            catch
            {
                // Only _cached is reset, because _cachedAtUtc was not yet changed when the read or
                // parse threw.
                _cached = null; // corrupt snapshot: just probe again
            }
        }

        public static bool IsAuto(string? address)
        {
            string value = (address ?? "").Trim();
            // Empty input and the public hostname, with or without the default port, all count as
            // automatic selection.
            if (value.Length == 0) return true;
            if (value.Equals("auto", StringComparison.OrdinalIgnoreCase)) return true;
            if (value.Equals("play.example", StringComparison.OrdinalIgnoreCase)) return true;
            if (value.Equals("play.example:25565", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public sealed class Choice
        {
            public string Address { get; init; } = null!;
            public string Kind { get; init; } = null!;   // "ipv6" | "ipv4"
            public int? Ipv6Ms { get; init; }
            public int? Ipv4Ms { get; init; }
            public DateTime AtUtc { get; set; } = DateTime.UtcNow;
        }

        /// <summary>
        /// The decision the launch hot path should use:
        /// <list type="bullet">
        ///   <item>fresh cached choice (memory, else the disk snapshot from a
        ///   previous session) → returned immediately;</item>
        ///   <item>cached but stale → returned immediately AND a background
        ///   refresh is kicked off;</item>
        ///   <item>nothing cached anywhere → one probe shared by concurrent
        ///   callers, then cached; null when neither endpoint answers.</item>
        /// </list>
        /// </summary>
        public static Task<Choice?> GetAsync()
        {
            lock (CacheSync)
            {
                if (_cached != null)
                {
                    // The stale path does not set _inflight, so each call made while the cache is
                    // stale starts its own refresh.
                    if (DateTime.UtcNow - _cachedAtUtc > FreshFor)
                    {
                        _ = RefreshAsync(); // fire-and-forget; TTL bookkeeping inside
                    }
                    return Task.FromResult<Choice?>(_cached);
                }
                // The assignment happens under the lock, so only the first caller starts a probe,
                // and later callers await the same task.
                return _inflight ?? (_inflight = RefreshAsync());
            }
        }

        /// <summary>
        /// Idempotent: starts (once) a background loop that re-probes every
        /// `RefreshEvery` and keeps the cached choice fresh. The loop runs
        /// until the process exits.
        /// </summary>
        public static void WarmPeriodic()
        {
            lock (CacheSync)
            {
                if (_periodicStarted) return;
                // Only the flag is set under the lock; the loop itself starts outside it.
                _periodicStarted = true;
            }
            _ = Task.Run(static async () =>
            {
                while (true)
                {
                    // The catch keeps the loop alive after a failed refresh; the delay runs after
                    // each probe, not on a fixed clock.
                    try { await RefreshAsync(); }
                    catch { }
                    await Task.Delay(RefreshEvery);
                }
            });
        }

        // Probes, updates the in-memory cache and, when the chosen address
        // changed, the on-disk snapshot.
        private static async Task<Choice?> RefreshAsync()
        {
            try
            {
                Choice? picked = await PickAsync();
                if (picked != null)
                {
                    // Detect a real flip of the chosen entry so the on-disk
                    // snapshot is only rewritten when the answer changes.
                    string? previous;
                    // The read of the previous address and the swap happen in one lock, so the
                    // flip check sees the same value that was replaced.
                    lock (CacheSync)
                    {
                        previous = _cached?.Address;
                        _cached = picked;
                        _cachedAtUtc = DateTime.UtcNow;
                        picked.AtUtc = _cachedAtUtc;
                    }
                    // When the probe returns null, nothing is written, so the snapshot keeps the
                    // last reachable choice.
                    if (!string.Equals(previous, picked.Address, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            System.IO.Directory.CreateDirectory(DataPaths.Config);
                            System.IO.File.WriteAllText(
                                CacheFile,
                                JsonSerializer.Serialize(picked));
                        }
                        catch { /* disk snapshot best-effort */ }
                    }
                }
                // With no probe result, the previous cached choice is returned unchanged, or null
                // when nothing was ever cached.
                return picked ?? _cached;
            }
            finally
            {
                // The finally block clears _inflight even when the probe throws, so a later
                // GetAsync can start a new probe.
                lock (CacheSync) _inflight = null;
            }
        }

        /// <summary>Raw probe + selection rule (no cache). Null when neither
        /// endpoint is reachable.</summary>
        public static async Task<Choice?> PickAsync()
        {
            // Probe concurrently — the two endpoints are independent and we
            // don't want to pay for one before starting the other.
            Task<int?> v6Task = ProbeAsync(Ipv6Host, Ipv6Port, AddressFamily.InterNetworkV6);
            Task<int?> v4Task = ProbeAsync(Ipv4Host, Ipv4Port, AddressFamily.InterNetwork);
            await Task.WhenAll(v6Task, v4Task);
            int? v6Connect = v6Task.Result;
            int? v4Connect = v4Task.Result;

            if (v6Connect != null && v4Connect != null)
            {
                // Keep IPv6 unless it's clearly slower
                // (more than 20% + 15 ms larger than IPv4).
                bool ipv6Wins = v6Connect.Value <= v4Connect.Value * 1.20 + 15;
                return ipv6Wins
                    ? new Choice
                    {
                        Address = Ipv6Address,
                        Kind = "ipv6",
                        Ipv6Ms = v6Connect,
                        Ipv4Ms = v4Connect
                    }
                    : new Choice
                    {
                        Address = Ipv4Address,
                        Kind = "ipv4",
                        Ipv6Ms = v6Connect,
                        Ipv4Ms = v4Connect
                    };
            }
            // With one side down, its latency field stays null in the Choice.
            if (v6Connect != null) return new Choice { Address = Ipv6Address, Kind = "ipv6", Ipv6Ms = v6Connect };
            if (v4Connect != null) return new Choice { Address = Ipv4Address, Kind = "ipv4", Ipv4Ms = v4Connect };
            return null;
        }

        /// <summary>Best TCP-connect time over <see cref="Attempts"/> tries.
        /// The address must actually belong to `family`: otherwise a host can
        /// resolve to AAAA even after requesting AF_INET, which would compare
        /// IPv6 against itself.</summary>
        private static async Task<int?> ProbeAsync(string host, int port, AddressFamily family)
        {
            IPAddress[] addresses;
            try { addresses = await Dns.GetHostAddressesAsync(host); }
            catch { return null; }
            // Only the first address of the requested family is probed; any others are ignored.
            IPAddress? target = addresses.FirstOrDefault(a => a.AddressFamily == family);
            if (target == null)
            {
                return null;
            }
            int best = int.MaxValue;
            for (int i = 0; i < Attempts; i++)
            {
                // The stopwatch starts after DNS resolution, so only the connect time is measured.
                var sw = Stopwatch.StartNew();
                try
                {
                    // A new client is used per attempt, because a connected TcpClient cannot
                    // connect again.
                    using var client = new TcpClient(family);
                    using var cts = new CancellationTokenSource(TimeoutMs);
                    await client.ConnectAsync(target, port, cts.Token);
                    sw.Stop();
                    int ms = (int)sw.ElapsedMilliseconds;
                    if (ms < best) best = ms;
                }
                catch { /* timed out / refused: leaves best unchanged */ }
            }
            // Null means every attempt failed or timed out; otherwise this is the fastest
            // successful attempt.
            return best == int.MaxValue ? null : best;
        }
    }
}
