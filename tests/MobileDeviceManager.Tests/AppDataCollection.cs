using System.Net;
using System.Net.Sockets;

namespace MobileDeviceManager.Tests;

/// <summary>
/// AppSettings.AppDataDir is the test's bin folder, so every test that writes settings.store,
/// devices.db or other files there belongs to this collection and never runs in parallel with another.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppDataCollection
{
    public const string Name = "AppDataDir";

    /// <summary>A loopback port that is free now, for the servers the tests start.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
