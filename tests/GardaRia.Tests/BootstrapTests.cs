using GardaRia.Services;
using Xunit;

namespace GardaRia.Tests;

public sealed class BootstrapTests
{
    [Fact]
    public async Task Load_TakesTheFirstBootstrapThatAnswers_ElseFails()
    {
        using var launcher = await StandInLauncher.StartAsync();
        var live = launcher.Bootstrap.Settings.BootstrapUrls[0];
        var bootstrap = new BootstrapService();

        bootstrap.Settings.BootstrapUrls = [launcher.DeadBase + "bootstrap.json", live];
        await bootstrap.LoadAsync();
        Assert.Equal(["lanrerix-x50", "lanrerix-classic"], bootstrap.Games.Select(g => g.Id));
        Assert.True(bootstrap.Games[1].ComingSoon);

        bootstrap.Settings.BootstrapUrls = [launcher.DeadBase + "bootstrap.json"];
        await Assert.ThrowsAsync<InvalidOperationException>(bootstrap.LoadAsync);
    }

    [Fact]
    public async Task ClientRoot_IsRememberedAfterARestart_UntilCleared()
    {
        using var launcher = await StandInLauncher.StartAsync();
        var chosen = launcher.NewFolder();

        launcher.Bootstrap.SetClientRoot(launcher.Server, chosen);
        var restarted = new BootstrapService();
        Assert.Equal(chosen, restarted.GetClientRoot(launcher.Server));

        restarted.ClearClientRoot(launcher.Server);
        Assert.Equal(Path.Combine(restarted.InstallRoot, "L2 Lanrerix"), new BootstrapService().GetClientRoot(launcher.Server));
    }

    [Fact]
    public async Task SavedLanguage_ComesBackAsTheConfigLanguage()
    {
        using var launcher = await StandInLauncher.StartAsync();
        Directory.CreateDirectory(launcher.AppDataDir);
        File.WriteAllText(Path.Combine(launcher.AppDataDir, "language.txt"), "ru");

        await launcher.Bootstrap.LoadAsync();

        Assert.Equal("RU", launcher.Bootstrap.Current!.Config.Language);
    }
}
