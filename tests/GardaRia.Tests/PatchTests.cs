using System.Reflection;
using System.Text.Json;
using GardaRia.Models;
using GardaRia.Services;
using Xunit;

namespace GardaRia.Tests;

public sealed class PatchTests
{
    [Fact]
    public async Task Install_DownloadsTheServedClient_ThenTracksItsVersion()
    {
        using var launcher = await StandInLauncher.StartAsync();
        var clientRoot = launcher.NewFolder();
        var percents = new List<int>();

        await launcher.InstallAsync(clientRoot, progress: new SyncProgress(p => percents.Add(p.Percent)));

        var served = Directory.EnumerateFiles(launcher.ServedClient, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(launcher.ServedClient, f)).Order().ToList();
        var installed = Directory.EnumerateFiles(clientRoot, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(clientRoot, f)).Order().ToList();
        Assert.Equal(served.Append(".lanrerix-version").Order(), installed);
        foreach (var rel in served)
            Assert.Equal(File.ReadAllBytes(Path.Combine(launcher.ServedClient, rel)), File.ReadAllBytes(Path.Combine(clientRoot, rel)));
        Assert.Equal(100, percents.Last());
        Assert.True(PatchEngine.IsClientInstalled(clientRoot, launcher.Server.Executable));
        Assert.False((await CheckVersionAsync(launcher, clientRoot)).NeedsUpdate);

        File.AppendAllText(Path.Combine(launcher.ServedClient, "readme.txt"), "patch 2");
        Assert.True((await CheckVersionAsync(launcher, clientRoot)).NeedsUpdate);
    }

    [Fact]
    public async Task Repair_FindsAFileChangedInPlace_AndRestoresIt()
    {
        using var launcher = await StandInLauncher.StartAsync();
        var clientRoot = launcher.NewFolder();
        await launcher.InstallAsync(clientRoot);
        var file = Path.Combine(clientRoot, "maps", "17_25.txt");
        var original = File.ReadAllBytes(file);
        File.WriteAllBytes(file, original.Select(b => (byte)(b ^ 0x20)).ToArray());

        var strict = await VerifyAsync(launcher, clientRoot, new IntegritySettings { IntegrityMode = "strict" });
        var balanced = await VerifyAsync(launcher, clientRoot, new IntegritySettings());
        Assert.True(strict.NeedsRepair);
        Assert.True(balanced.UpToDate);

        var (count, _) = await launcher.InstallAsync(clientRoot, repair: true);
        Assert.Equal(1, count);
        Assert.Equal(original, File.ReadAllBytes(file));

        // LauncherHost's verifyQuick command: with no startup check, an installed client is still reported installed.
        launcher.Bootstrap.SetClientRoot(launcher.Server, clientRoot);
        launcher.Bootstrap.Current!.Config.Integrity.CheckOnStartup = "none";
        var host = new LauncherHost(launcher.Bootstrap, launcher.Patch, launcher.Launch, new SelfUpdateService(launcher.Bootstrap));
        var verifyQuick = typeof(LauncherHost).GetMethod("VerifyQuickAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        using var message = JsonDocument.Parse(JsonSerializer.Serialize(new { serverId = launcher.Server.Id }));
        var answer = await (Task<object?>)verifyQuick.Invoke(host, [message.RootElement])!;
        Assert.False(JsonSerializer.SerializeToElement(answer).GetProperty("notInstalled").GetBoolean());
    }

    [Fact]
    public async Task Cdn_FallsBackToTheNextBase_AndRefusesWhatDoesNotMatchTheManifest()
    {
        using var launcher = await StandInLauncher.StartAsync();
        var clientRoot = launcher.NewFolder();
        var live = launcher.Server.CdnUrls[0];

        var (_, used) = await launcher.InstallAsync(clientRoot, [launcher.DeadBase, live]);
        Assert.Equal(live, used);
        Assert.True(PatchEngine.IsClientInstalled(clientRoot, launcher.Server.Executable));

        var allDead = await Assert.ThrowsAsync<InvalidOperationException>(() => launcher.InstallAsync(clientRoot, [launcher.DeadBase]));
        Assert.Contains("version.vn", allDead.Message);

        var readme = Path.Combine(clientRoot, "readme.txt");
        var before = File.ReadAllBytes(readme);
        var cdn = new HttpCdnClient(launcher.Bootstrap.Settings);
        await Assert.ThrowsAsync<InvalidOperationException>(() => cdn.DownloadFromBasesAsync(
            [live], "game-files/readme.txt", readme, "00000000", before.Length, null, (_, _) => { }, default));
        Assert.Equal(before, File.ReadAllBytes(readme));
        Assert.False(File.Exists(readme + ".part"));
    }

    [Fact]
    public async Task CancelInstall_StopsTheDownloadAtOnce()
    {
        using var launcher = await StandInLauncher.StartAsync();
        var clientRoot = launcher.NewFolder();
        using var cts = new CancellationTokenSource();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            launcher.InstallAsync(clientRoot, progress: new SyncProgress(_ => cts.Cancel()), ct: cts.Token));

        Assert.Empty(Directory.EnumerateFiles(clientRoot, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void PlanUpdates_SkipsRuntimeFiles_HashesTheUpdatesBucket_RejectsTraversal()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            void Write(string rel, string text)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, rel))!);
                File.WriteAllText(Path.Combine(root, rel), text);
            }

            Write("system/l2compiledshader.bin", "rewritten by the client");
            Write("system/user.ini", "rewritten by the client");
            Write("system/patchsettings.ini", "old");
            Write("system/game.u", "abc");
            Write("system/patch.u", "abc");
            using var manifest = JsonDocument.Parse("""
                {
                  "gameFiles": [
                    { "path": "system/l2compiledshader.bin", "size": 1, "hash": "x" },
                    { "path": "system/user.ini", "size": 1, "hash": "x" },
                    { "path": "system/patchsettings.ini", "size": 1, "hash": "x" },
                    { "path": "system/game.u", "size": 3, "hash": "x" },
                    { "path": "../outside.dll", "size": 1, "hash": "x" },
                    { "path": "system/../../outside.dll", "size": 1, "hash": "x" }
                  ],
                  "updates": [ { "path": "system/patch.u", "size": 3, "hash": "x" } ]
                }
                """);

            var tasks = PatchEngine.PlanUpdates(root, manifest.RootElement, verifyHash: false);

            Assert.Equal(["system/patch.u", "system/patchsettings.ini"], tasks.Select(t => t.Rel).Order());
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    private static Task<(bool NeedsUpdate, string Local, string Remote, string Base)> CheckVersionAsync(
        StandInLauncher launcher, string clientRoot) =>
        launcher.Patch.CheckVersionOnlyAsync(clientRoot, launcher.Server.CdnUrls, launcher.Bootstrap.ManifestKey);

    private static Task<IntegrityResult> VerifyAsync(StandInLauncher launcher, string clientRoot, IntegritySettings integrity) =>
        launcher.Patch.VerifyQuickAsync(clientRoot, launcher.Server.CdnUrls, launcher.Bootstrap.ManifestKey, integrity);
}
