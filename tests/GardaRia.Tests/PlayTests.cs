using Xunit;

namespace GardaRia.Tests;

public sealed class PlayTests
{
    [Fact]
    public async Task Play_StartsTheClientInItsOwnFolder_OnceTheGateLetsItThrough()
    {
        using var launcher = await StandInLauncher.StartAsync();
        var marker = PlaceClient(launcher);

        await launcher.Launch.LaunchAsync(launcher.Server);

        Assert.True(await AppearsAsync(marker));
    }

    [Fact]
    public async Task Play_GateRefusalStopsTheLaunchOnlyWhenRequired_AndAMissingClientThrows()
    {
        using var launcher = await StandInLauncher.StartAsync();
        var marker = PlaceClient(launcher);
        var config = launcher.Bootstrap.Current!.Config;
        config.LanrerixShieldGateToken = "wrong-token";

        await Assert.ThrowsAsync<InvalidOperationException>(() => launcher.Launch.LaunchAsync(launcher.Server));
        Assert.False(File.Exists(marker));

        config.LanrerixShieldGateRequired = false;
        await launcher.Launch.LaunchAsync(launcher.Server);
        Assert.True(await AppearsAsync(marker));

        launcher.Bootstrap.SetClientRoot(launcher.Server, launcher.NewFolder());
        await Assert.ThrowsAsync<InvalidOperationException>(() => launcher.Launch.LaunchAsync(launcher.Server));
    }

    /// <summary>Puts a script at system/L2.exe that writes a marker into its working folder.</summary>
    private static string PlaceClient(StandInLauncher launcher)
    {
        var clientRoot = launcher.NewFolder();
        var exe = Path.Combine(clientRoot, "system", "L2.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "#!/bin/sh\ntouch started\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        launcher.Bootstrap.SetClientRoot(launcher.Server, clientRoot);
        return Path.Combine(clientRoot, "system", "started");
    }

    private static async Task<bool> AppearsAsync(string path)
    {
        for (var i = 0; i < 100 && !File.Exists(path); i++)
            await Task.Delay(50);
        return File.Exists(path);
    }
}
