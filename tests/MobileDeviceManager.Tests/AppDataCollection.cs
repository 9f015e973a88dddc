namespace MobileDeviceManager.Tests;

/// <summary>
/// AppSettings.AppDataDir is the test's bin folder, so every test that writes settings.store,
/// devices.db or other files there belongs to this collection and never runs in parallel with another.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppDataCollection
{
    public const string Name = "AppDataDir";
}
