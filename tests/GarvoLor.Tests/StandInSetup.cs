using System.Net;
using System.Runtime.CompilerServices;
using StandIns;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarvoLor.Tests;

/// <summary>
/// Runs before any test: the launcher's data folders start empty, and every HttpClient inside
/// GarvoLor.dll goes through the stand-in proxy.
/// </summary>
internal static class StandInSetup
{
    [ModuleInitializer]
    internal static void Start()
    {
        // DataPaths roots everything at the test output folder; clearing it first keeps runs
        // independent of each other.
        foreach (var dir in new[] { ".minecraft", "GarvoLor" })
        {
            var path = Path.Combine(AppContext.BaseDirectory, dir);
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        StandInProxy.Start();
        HttpClient.DefaultProxy = new WebProxy(StandInProxy.Address) { BypassProxyOnLocal = true };
    }
}
