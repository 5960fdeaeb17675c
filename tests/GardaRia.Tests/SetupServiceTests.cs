using System.Text.Json;
using GardaRia.Services;
using Xunit;

namespace GardaRia.Tests;

public sealed class SetupServiceTests
{
    [Fact]
    public void RunInstall_CopiesPayloadIntoGardaRiaFolder()
    {
        var payload = Path.Combine(AppContext.BaseDirectory, "payload");
        var target = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(payload);
        File.WriteAllText(Path.Combine(payload, "GardaRia.exe"), "launcher");
        File.WriteAllText(Path.Combine(payload, "GardaRia.dll"), "library");
        File.WriteAllText(Path.Combine(payload, "GardaRia.pdb"), "symbols");
        File.WriteAllText(Path.Combine(payload, "setup.mode"), "");
        try
        {
            var result = JsonSerializer.SerializeToElement(
                new SetupService().RunInstall(target, desktopShortcut: true, startMenuShortcut: true));

            var installDir = Path.Combine(target, "GardaRia");
            Assert.Equal("launcher", File.ReadAllText(Path.Combine(installDir, "GardaRia.exe")));
            Assert.Equal("library", File.ReadAllText(Path.Combine(installDir, "GardaRia.dll")));
            Assert.False(File.Exists(Path.Combine(installDir, "GardaRia.pdb")));
            Assert.False(File.Exists(Path.Combine(installDir, "setup.mode")));
            Assert.Contains(installDir, File.ReadAllText(Path.Combine(installDir, "uninstall.cmd")));
            // No shortcuts or registry here: each failure is a warning, not a throw.
            Assert.Equal(3, result.GetProperty("shortcuts").GetProperty("warnings").GetArrayLength());
        }
        finally
        {
            Directory.Delete(payload, true);
            Directory.Delete(target, true);
        }
    }
}
